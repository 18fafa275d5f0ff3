using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Globalization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.ProcessAnalyzer.Common.IdeaFeed;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;

namespace Selvano.ProcessAnalyzer.Common.Analysis {
    #region Idea feed analysis
    /// <summary>
    /// Stores objects and parameters of a idea feed analysis
    /// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/ns/")]
	public class IdeaFeedAnalysis : GenericAnalysis {
        /// <summary>
        /// The ideas
        /// </summary>
        [DataMember]
        public IEnumerable<Idea> Ideas { get; private set; }
        /// <summary>
        /// Users that created or last modified any of the ideas, and the objects related to them
        /// </summary>
        [DataMember]
        public IEnumerable<User> Users { get; private set; }

        /// <summary>
        /// Access to settings in a typed manner
        /// </summary>
        public new IdeaFeedAnalysisSettings Settings { get { return Parameters as IdeaFeedAnalysisSettings; } }

        /// <summary>
        /// Creates an instance of a IdeaFeedAnalysis
        /// </summary>
        /// <param name="core">the core interface</param>
        /// <param name="operation">the SQL database operation</param>
        /// <param name="translator">The translator to use</param>
        /// <param name="id">id of the analysis to create, if applicable (greater than 0)</param>
        /// <param name="parameters">the parameters used</param>
        public IdeaFeedAnalysis(ICoreInterface core, SqlDatabaseOperation operation, Translator translator, long id, IDictionary<string, string> parameters)
            : base(core, translator, AnalysisType.IdeaFeed, null, CreateParameterContainer(parameters), null) {

            // A null id list asks for whole feeds; a single id is used only when feeds are not
            // queried and id is non-zero, so id 0 also queries feeds.
            long[] ids = Settings.QueryFeeds || id == 0 ? null : new long[] { id };
            var sqlCore = (Selvano.ProcessAnalyzer.Common.Core.SqlCore)core;
            Ideas = sqlCore.IdeaFeed.GetIdeas(ids, Parameters, operation);
            // Creator, last modifier and related object creator of every idea are gathered, nulls
            // dropped and duplicates removed, so each user's public data is fetched once; two
            // ideas made by user 7 and changed by user 9 give { 7, 9 }.
            int[] allRelatedUserIds =
                Ideas.SelectMany(item => new int?[] { item.CreatedByUserId, item.LastModifiedByUserId, item.RelatedToObjectCreatedByUserId }).
                    Where(item => item != null).Distinct().Cast<int>().ToArray();
            Users = sqlCore.GetUserPublicData(operation, allRelatedUserIds);
        }

        /// <summary>
        /// Creates an instance of a IdeaFeedAnalysis
        /// </summary>
        /// <param name="core">the core interface</param>
        /// <param name="translator">The translator to use</param>
        /// <param name="parameters">the parameters used in the analysis</param>
        /// <param name="childAnalyses">child analyses, if applicable</param>
        public IdeaFeedAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters = null, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.IdeaFeed, null, CreateParameterContainer(parameters), childAnalyses) { }

        /// <summary>
        /// Creates an instance of a IdeaFeedAnalysis from a service client object
        /// </summary>
        /// <param name="core">the core interface</param>
        /// <param name="analysis">the service client analysis to copy from</param>
        public IdeaFeedAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis) : base(core, analysis) {
            // The cast throws InvalidCastException when the service object is another analysis
            // type.
            ServiceReference.IdeaFeedAnalysis feedAnalysis = (ServiceReference.IdeaFeedAnalysis)analysis;

            // Missing collections are left unset rather than replaced with empty lists.
            if (feedAnalysis.Ideas != null) {
                this.Ideas = feedAnalysis.Ideas.Select(Idea.CreateFromServiceObject).ToList();
            }
            if (feedAnalysis.Users != null) {
                this.Users = feedAnalysis.Users.Select(User.CreateFromServiceObject).ToList();
            }
            // Rebuilding the parameters as IdeaFeedAnalysisSettings keeps Settings non-null, since
            // it is a plain "as" cast of Parameters.
            this.Parameters = CreateParameterContainer(analysis.Parameters);
        }

        /// <summary>
        /// Both branches return IdeaFeedAnalysisSettings so that Settings can always read the typed
        /// values; without input only defaults and the default translator are used.
        /// </summary>
        private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null) {
            if (copyFrom != null) {
                return new IdeaFeedAnalysisSettings(copyFrom);
            } else {
                return new IdeaFeedAnalysisSettings(Translator.GetDefaultTranslator());
            }
        }

        /// <summary>
        /// Makes a shallow copy of this analysis
        /// </summary>
        /// <returns>the made shallow copied analysis</returns>
        public override GenericAnalysis MakeShallowCopy() {
            // The constructor that loads nothing from the database is used, since the data is
            // copied over right after.
            IdeaFeedAnalysis copy = new IdeaFeedAnalysis(Core, Translator, Parameters);
            copy.ShallowCopyFrom(this);
            return copy;
        }

        /// <summary>
        /// Shallow copies user data from some other analysis
        /// </summary>
        /// <param name="other">Source to copy from</param>
        protected override void ShallowCopyFrom(GenericAnalysis other) {
            base.ShallowCopyFrom(other);

            IdeaFeedAnalysis item = (IdeaFeedAnalysis)other;
            // The idea and user collections are shared with the source, not copied, while the
            // parameters get a new settings object so changing one copy's settings leaves the
            // other's alone.
            this.Ideas = item.Ideas;
            this.Users = item.Users;
            this.Parameters = new IdeaFeedAnalysisSettings(item.Parameters);
        }
	}
    #endregion
    #region Idea feed analysis settings
    /// <summary>
    /// Settings for a idea feed analysis
    /// </summary>
    [Serializable]
    public class IdeaFeedAnalysisSettings : AnalysisSettings {

        /// <summary>
        /// Should feeds be queried?
        /// </summary>
        public bool QueryFeeds {
            // QueryFeeds defaults to true when the key is missing.
            get { return Functions.GetParameterValue(this, "QueryFeeds", true, true); }
            // Stored with the invariant culture so the text reads back the same on any locale.
            private set { this["QueryFeeds"] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The ID parameter by which to query feeds
        /// </summary>
        public IdParameterTypes FeedType {
            get {
                int type = Functions.GetParameterValue<int>(this, "FeedType", -1, true);
                // A missing or -1 FeedType falls back to the older IdType key, and then to IdeaId
                // when neither is set; an explicit FeedType always wins.
                if (type == -1) {
                    return (IdParameterTypes)Functions.GetParameterValue<int>(this, "IdType", (int)IdParameterTypes.IdeaId, true);
                }
                return (IdParameterTypes)type;
            }
            set { this["FeedType"] = ((int)value).ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public IdeaFeedAnalysisSettings() {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Creates an instance of Settings with the given translator
        /// </summary>
        /// <param name="translator">The translator</param>
        public IdeaFeedAnalysisSettings(Translator translator)
            : base(translator) {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="queryFeeds">Should feeds be queried?</param>
        public IdeaFeedAnalysisSettings(bool queryFeeds)
            : base() {
            InitializeDefaultValues();
            // QueryFeeds has to be set before the analysis specific step, which picks IdeaType or
            // IdType by it.
            QueryFeeds = queryFeeds;
            AnalysisSpecificInitializeParameters(null);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <param name="forDefaultSettings">Whether the settings are for default settings</param>
        public IdeaFeedAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
            : base() {
            InitializeDefaultValues();
            AnalysisSpecificInitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info">Serialization Info</param>
        /// <param name="context">Streaming Context</param>
        protected IdeaFeedAnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context) {
            /* Nothing to do here */
        }

        /// <summary>
        /// Sets default values for parameters
        /// </summary>
        protected sealed override void InitializeDefaultValues() {
            base.InitializeDefaultValues();
        }

        /// <summary>
        /// Sets up parameters so that if the user later overrides analysis specific parameters, they have an effect.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        protected void AnalysisSpecificInitializeParameters(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false) {
            // Incoming parameters must be applied first, because QueryFeeds is read from them just
            // below.
            InitializeParameters(parameters, forDefaultSettings);
            if (QueryFeeds) {
                // Feed queries always cover ideas, bug reports and questions, stored as a
                // comma-separated list of the enum's integer values, and this overwrites any
                // IdeaType passed in the parameters.
                this["IdeaType"] = ((int)Idea.IdeaType.Idea).ToString(CultureInfo.InvariantCulture) + "," + ((int)Idea.IdeaType.BugReport).ToString(CultureInfo.InvariantCulture) + "," + ((int)Idea.IdeaType.Question).ToString(CultureInfo.InvariantCulture);
            } else {
                // An existing IdType is kept, so it is only defaulted when the caller gave none.
                if (!ContainsKey("IdType")) {
                    this["IdType"] = ((int)IdParameterTypes.IdeaId).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// The default analysis type of this settings object, if any.
        /// </summary>
        /// <returns>the default analysis type</returns>
        protected override AnalysisType GetDefaultAnalysisType() {
            return AnalysisType.IdeaFeed;
        }

        /// <summary>
        /// Gets the analysis name
        /// </summary>
        /// <returns>the analysis name</returns>
        protected override string GetAnalysisName() {
            return "Idea Feed";
        }

        /// <summary>
        /// Creates an empty analysis object for these settings
        /// </summary>
        /// <returns>an empty analysis object</returns>
        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null) {
            return new IdeaFeedAnalysis(core, Translator, this, childAnalyses);
        }
    }
    #endregion
}
