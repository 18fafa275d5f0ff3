/*
 * Keeps path-analysis options as string entries in the inherited settings dictionary, parsing them
 * into typed values on each read and writing them back on each set. The root event type is read
 * from "RootEventType" or the older "SelectedActivities" key, with 0 meaning none and -1 meaning
 * the absolute root. The expansion state of the path tree is a comma-separated list of
 * "levels:path" entries, which Expand and Collapse rebuild through the nested ExpandedPath class.
 * CopyTo, ApplyIdMapping and ValidateFor export, remap or prune these values. CreateEmptyAnalysis
 * builds a PathAnalysis, converted to a tabular result unless a graph result is forced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Settings for a PathAnalysis -object
    /// </summary>
    [Serializable()]
    public class PathAnalysisSettings : GraphAnalysisSettings
    {
        public long RootEventTypeId
        {
            get
            {
                // PROC-1022 / Custom: Allow 'multiple' root events, but take only the 
                // first root event for the analysis
                string rootEventIds = Functions.GetParameterValue<string>(this, "RootEventType", "");
                if (string.IsNullOrEmpty(rootEventIds))
                {
                    // Allow older clients to specify a single root events
                    rootEventIds = Functions.GetParameterValue<string>(this, "SelectedActivities", "");
                }

                if (!string.IsNullOrEmpty(rootEventIds))
                {
                    // Return the first root event from the string and hope for the best
                    return rootEventIds.Split(',').Select(long.Parse).FirstOrDefault();
                }
                
                // Zero is the "no root" value, also returned when both keys are empty.
                return 0;
            }
            set
            {
                // Zero removes the key instead of storing "0". The "SelectedActivities" key is
                // removed as well, so the getter has no old value to fall back to.
                if (value != 0)
                {
                    this["RootEventType"] = value.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    Remove("RootEventType");
                    Remove("SelectedActivities");
                }
            }
        }

        public PathAnalysisDirectionType Direction
        {
            get
            {
                // A missing entry reads as 0 cast to the enum; InitializeDefaultValues stores
                // Successors explicitly.
                return (PathAnalysisDirectionType)Functions.GetParameterValue<int>(this, "Direction", 0);
            }
            set
            {
                this["Direction"] = ((int)value).ToString();
            }
        }

        public PathAnalysisPathType PathType
        {
            get
            {
                return (PathAnalysisPathType)Functions.GetParameterValue<int>(this, "PathType", 0);
            }
            set
            {
                this["PathType"] = ((int)value).ToString();
            }
        }

        public int DefaultTreeExpansionDepth
        {
            get
            {
                // The fallback of 5 applies only when the entry is absent; InitializeDefaultValues
                // stores -1, which turns MaxTreeDepthEnabled off.
                return Functions.GetParameterValue<int>(this, "TreeExpansionDepth", 5);
            }
            set
            {
                this["TreeExpansionDepth"] = value.ToString();
            }
        }

        public int MaxChildNodeCount
        {
            get
            {
                // The fallback of 1 is likewise shadowed by the 0 stored in
                // InitializeDefaultValues, which leaves MaxChildNodeCountEnabled false.
                return Functions.GetParameterValue<int>(this, "MaxChildNodeCount", 1);
            }
            set
            {
                this["MaxChildNodeCount"] = value.ToString();
            }
        }

        public IEnumerable<ExpandedPath> ExpandedPaths
        {
            get
            {
                string expandedPathString = Functions.GetParameterValue<string>(this, "ExpandedPaths", "");

                if (!string.IsNullOrEmpty(expandedPathString))
                {
                    // The query is lazy, so every enumeration of the property parses the string
                    // again and yields new ExpandedPath objects; changes to them persist only when
                    // the collection is assigned back.
                    return from item in expandedPathString.Split(',') select new ExpandedPath(item);
                }

                return Enumerable.Empty<ExpandedPath>();
            }
            set
            {
                // An empty collection stores an empty string, which the getter reads as no
                // expanded paths. Entries are joined with commas, so a path must not contain ','
                // or ':' to parse back.
                this["ExpandedPaths"] = string.Join(",", (from item in value select item.ToString()));
            }
        }

        public bool AbsoluteRoot
        {
            get
            {
                // -1 is the sentinel for the absolute root, which makes
                // GetAnalysisRootEventTypeIds return null.
                return RootEventTypeId == -1;
            }
        }
        
        public bool MinFlowVolumeEnabled
        {
            get
            {
                return Functions.GetParameterValue<bool>(this, "EnableMinimumFlowVolume", true);
            }

            set
            {
                this["EnableMinimumFlowVolume"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public bool MaxChildNodeCountEnabled
        {
            get
            {
                // Zero or a negative count disables the child node limit.
                return MaxChildNodeCount > 0;
            }
        }

        public bool MaxTreeDepthEnabled
        {
            get
            {
                return DefaultTreeExpansionDepth >= 0;
            }
        }
        
        public bool RightToLeft
        {
            get
            {
                // Predecessor paths are laid out right to left; this flag feeds the "d" shape
                // parameter.
                return Direction == PathAnalysisDirectionType.Predecessors;
            }
        }
        
        public PathAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        public PathAnalysisSettings(Translator translator) : base(translator)
        {
            InitializeDefaultValues();
        }

        public PathAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false, bool clearExpansionState = false)
        {
            InitializeDefaultValues();

            InitializeParameters(parameters, forDefaultSettings);

            // Runs after the parameters are applied, so any "ExpandedPaths" they carried is
            // replaced by an empty string.
            if (clearExpansionState)
            {
                ExpandedPaths = Enumerable.Empty<ExpandedPath>();
            }
        }

        public PathAnalysisSettings(PathAnalysisSettings copyFrom)
            : base(copyFrom)
        {
            // These setters store the source values again after the base copy; a root of 0 removes
            // both root keys.
            RootEventTypeId = copyFrom.RootEventTypeId;
            Direction = copyFrom.Direction;
            PathType = copyFrom.PathType;
            DefaultTreeExpansionDepth = copyFrom.DefaultTreeExpansionDepth;
            MaxChildNodeCount = copyFrom.MaxChildNodeCount;
        }
        
        protected PathAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();

            // Zero goes through the setter, which removes both root keys rather than storing "0".
            RootEventTypeId = 0;
            Direction = PathAnalysisDirectionType.Successors;
            PathType = PathAnalysisPathType.FirstOnly;
            DefaultTreeExpansionDepth = -1;
            IncludeDurations = true;
            MaxChildNodeCount = 0;
            MinTransitionPercentage = 0.1;
            BenchmarkCaseAttributesShowAll = false;
            BenchmarkCaseAttributeMaximumCount = 5;
            BenchmarkIncludeTotals = false;
        }


        /// <summary>
        /// Expands the given selected paths one level deeper
        /// </summary>
        public void Expand(ObjectSelection selection)
        {
            // An empty selection returns early, leaving the stored string untouched.
            if (!selection.ActivityPaths.Any())
                return;
   
            // Each path string must be unique in the stored list, since ToDictionary throws on a
            // duplicate key.
            var dict = ExpandedPaths.ToDictionary(item => item.PathString, item => item);

            foreach (var path in selection.ActivityPaths)
            {
                ExpandedPath item;
                if (dict.TryGetValue(path, out item))
                {
                    // Example: stored "2:5;7" with selected paths "5;7" and "9" becomes "3:5;7"
                    // plus a new "1:9".
                    item.Levels = item.Levels + 1;   // Increment expanded depth
                }
                else
                {
                    dict.Add(path, new ExpandedPath(1, path));
                }
            }

            // Assigning back serializes the updated objects; without it the changes would be lost,
            // because the getter parses fresh copies.
            ExpandedPaths = dict.Values;
        }

        /// <summary>
        /// Collapses the given selected paths to one level less deep
        /// </summary>
        public void Collapse(ObjectSelection selection)
        {
            if (!selection.ActivityPaths.Any())
                return;
   
            var dict = ExpandedPaths.ToDictionary(item => item.PathString, item => item);

            foreach (var path in selection.ActivityPaths)
            {
                ExpandedPath item;
                if (dict.TryGetValue(path, out item))
                {
                    item.Levels = item.Levels - 1;  // Decrement expanded depth
                }
                else   // 'nothing expanded' would mean collapsed children, first level
                {
                    // An unknown path is recorded at level 0, so a later Expand of it lands on 1.
                    dict.Add(path, new ExpandedPath(0, path));
                }
            }

            // As in Expand, the result persists only through this assignment.
            ExpandedPaths = dict.Values;
        }

        public override void CopyTo(IDictionary<string, string> to)
        {
            base.CopyTo(to);
            // The root id is exported under the older "SelectedActivities" key, and a missing root
            // is written as "0" here, whereas the setter would remove the key.
            to["SelectedActivities"] = RootEventTypeId.ToString();
            to["Direction"] = ((int)Direction).ToString();
            to["PathType"] = ((int)PathType).ToString();
            to["TreeExpansionDepth"] = DefaultTreeExpansionDepth.ToString();
            to["ExpandedPaths"] = string.Join(",", (from item in ExpandedPaths select item.ToString()));
            // Booleans use the invariant culture, giving "True" or "False".
            to["AbsolutePath"] = AbsoluteRoot.ToString(CultureInfo.InvariantCulture);
            to["MaxChildNodeCount"] = MaxChildNodeCount.ToString();

            // Additional values for benchmarking
            to["CaseAttributeMaximumCount"] = BenchmarkCaseAttributeMaximumCount.ToString();
            to["IncludeTotals"] = BenchmarkIncludeTotals.ToString(CultureInfo.InvariantCulture);
        }

        public override string AddViewSpecificShapeParameters(string parameters)
        {
            var baseAdded = base.AddViewSpecificShapeParameters(parameters);

            // Produces "d=1" for the predecessor direction and "d=0" otherwise; with base output
            // "x=2" the result is "x=2;d=1".
            var added = string.Format("{0}{1}{2}", "d", '=', RightToLeft ? 1 : 0);

            return baseAdded + ";" + added;
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Path;
        }

        protected override string GetAnalysisName()
        {
            return "Path Analysis";
        }
        
        public override int GetDefaultMaximumCount()
        {
            return 1000;
        }

        public override void ApplyIdMapping(IdMapper idMapper)
        {
            base.ApplyIdMapping(idMapper);

            if (ExpandedPaths != null)
            {
                // Each path string is split into event type ids, every id is mapped to its target,
                // and the string is rebuilt; an id with no mapping becomes 0. ToArray runs this
                // once before the mutated objects are stored.
                var items = ExpandedPaths.Select(path =>
                 {
                     var varArray = VariationCore.VariationPathStringToArray(path.PathString);
                     var ids = varArray.Select(item => idMapper.GetTargetEventType(item).GetValueOrDefault());
                     path.PathString = VariationCore.VariationArrayToPathString(ids);

                     return path;
                 }).ToArray();           
           
                ExpandedPaths = items;
            }

            // The 0 and -1 sentinels are kept as they are; any other id is mapped, and an unmapped
            // one becomes 0, which removes the root keys.
            RootEventTypeId = (RootEventTypeId == 0 || RootEventTypeId == -1) ? RootEventTypeId :
                idMapper.GetTargetEventType(RootEventTypeId).GetValueOrDefault();
        }

        public override IEnumerable<long> GetAnalysisRootEventTypeIds()
        {
            // Returns null for the absolute root, otherwise a single id, which may be 0 when no
            // root is set.
            return AbsoluteRoot ? null : new long[] { RootEventTypeId };
        }
        
        protected override GenericAnalysis CreateEmptyAnalysis(Core.ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            // Only a forced graph result keeps the PathAnalysis object; every other result type is
            // converted to a tabular result.
            if (ForceAnalysisResultType == AnalysisResultType.Graph)
            {
                return new PathAnalysis(core, Translator, this, childAnalyses);
            }

            return (new PathAnalysis(core, Translator, this, childAnalyses)).ConvertToTabularResult();
        }

        public override void ValidateFor(Model model, ModelViewId ids, ObjectCache cache)
        {
            base.ValidateFor(model, ids, cache);

            // A concrete root id not found among the activity names of the given view is cleared
            // to 0; the 0 and -1 sentinels pass unchanged.
            if (RootEventTypeId != 0 && RootEventTypeId != -1 && !ObjectCache.Instance.GetActivityNames(ids).Keys.ToArray().Contains(RootEventTypeId))
            {
                RootEventTypeId = 0;
            }
        }


        /// <summary>
        /// Utility class for keeping track of expanded paths
        /// </summary>
        public class ExpandedPath
        {
            /// <summary>
            /// Get or set the number of levels currently expanded
            /// </summary>
            public int Levels { get; internal set; }

            /// <summary>
            /// Get or set the path represented by this ExpandedPath instance
            /// </summary>
            public string PathString { get; set; }

            /// <summary>
            /// Initialize a new ExpandedPath instance with the given level and path
            /// </summary>
            /// <param name="levels">The number of levels expanded</param>
            /// <param name="path">The path delimited by semicolon</param>
            public ExpandedPath(int levels, string path)
            {
                this.Levels = levels;
                this.PathString = path;
            }

            /// <summary>
            /// Initialize a new ExpandedPath instance from the given string in the format "LevelCount:Path1;Path2;..."
            /// </summary>
            /// <param name="levelAndPath">The string representation of this ExpandedPath instance</param>
            public ExpandedPath(string levelAndPath)
            {
                // Parses "levels:path", so "2:5;7" gives Levels 2 and PathString "5;7"; text after
                // a second colon is dropped, and a missing colon throws.
                var parts = levelAndPath.Split(':');
                this.Levels = int.Parse(parts[0]);
                this.PathString = parts[1];
            }

            /// <summary>
            /// Get the string representation of this ExpandedPath instance
            /// </summary>
            /// <returns>A string representing the level and path of this instance</returns>
            public override string ToString()
            {
                // Inverse of the string constructor, producing the same "levels:path" form.
                return string.Format("{0}:{1}", this.Levels, this.PathString);
            }
        }
    }
}
