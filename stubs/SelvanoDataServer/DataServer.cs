// Stand-in for the SELVANO data server (015 IService): sessions, queries and object operations over an ObjectStore; CheckLicense always answers no.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Constant;
using Selvano.WebServices.BaseInterface.Objects;
using static Selvano.Utils.RemoteAuthenticationTypes;

namespace Selvano.DataServer
{
    /// <summary>
    /// Answers the operations the Word reporting parts call from the objects of a store. A query is
    /// object ids in brackets (comma separated) followed by reference attributes to follow, e.g.
    /// "[UM].Users", "[UM.5,UM.6]" or "[SC.1.1].PeriodLevel.Period(date=...)", or a script of such
    /// paths: "@A = path; @B = path; @A -= @B; @A". Criteria take the form attribute = "value",
    /// "value" = attribute, attribute or NOT attribute (an attribute holding 1 or true); a sort key
    /// with a leading "-" sorts descending. Other operations are not served.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DataServer : IService
    {
        private static readonly Regex QueryPattern = new Regex(@"^\[(?<root>[^\]]+)\](?<steps>(?:\.\w+(?:\([^)]*\))?)*)$");
        private static readonly Regex StepPattern = new Regex(@"\.(?<attribute>\w+)(?:\((?<arguments>[^)]*)\))?");
        private static readonly Regex AssignmentPattern = new Regex(@"^(?<variable>@\w+)\s*(?<operator>-?=)\s*(?<value>.+)$");
        private static readonly Regex RecursivePattern = new Regex("\\bRecursive\\s*=\\s*\"?1", RegexOptions.IgnoreCase);
        private static readonly Regex RecursionCountPattern = new Regex("\\bRecursionCount\\s*=\\s*\"?(?<count>\\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex KeepOriginalsPattern = new Regex("\\bKeepOriginals\\s*=\\s*\"?1", RegexOptions.IgnoreCase);
        private static readonly Regex DateArgumentPattern = new Regex("\\bdate\\s*=\\s*\"(?<date>[^\"]*)\"", RegexOptions.IgnoreCase);
        private static readonly Regex CriteriaPattern = new Regex(
            "^\\s*(?:(?<attribute>[\\w.]+)\\s*=\\s*\"(?<value>[^\"]*)\"|\"(?<value>[^\"]*)\"\\s*=\\s*(?<attribute>[\\w.]+)|(?<not>NOT\\s+)?(?<flag>[\\w.]+))\\s*$",
            RegexOptions.IgnoreCase);

        private readonly ObjectStore store;
        private readonly HashSet<string> sessions = new HashSet<string>();
        private int createdObjects;

        public DataServer(ObjectStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Serves this instance over SOAP (basic HTTP) at the given address.
        /// </summary>
        public ServiceHost Open(Uri address)
        {
            var host = new ServiceHost(this, address);
            host.AddServiceEndpoint(typeof(IService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, string.Empty);
            host.Open();
            return host;
        }

        public string Authenticate(string logOnName, string password)
        {
            string storedPassword;
            if (logOnName == null || !store.Users.TryGetValue(logOnName, out storedPassword) || storedPassword != password)
            {
                throw Fault(ExceptionSeverity.Warning, "Invalid user name or password.");
            }

            var sessionId = Guid.NewGuid().ToString();
            sessions.Add(sessionId);
            return sessionId;
        }

        public string AuthenticateAndCheckLicense(string logOnName, string password, int productBitIndex)
        {
            throw Fault(ExceptionSeverity.Warning, "Product is not licensed.");
        }

        public bool CheckLicense(FeatureLicense productIndex)
        {
            return false;
        }

        public void LogOff(string sessionId)
        {
            sessions.Remove(sessionId ?? string.Empty);
        }

        public ResultSet QueryObjects(string sessionId, string query, string criteria, string sortBy, string attributes, string options)
        {
            CheckSession(sessionId);
            var variables = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
            IList<string> ids = new List<string>();
            foreach (var statement in (query ?? string.Empty).Split(';').Select(part => part.Trim()).Where(part => part.Length > 0))
            {
                var assignment = AssignmentPattern.Match(statement);
                if (!assignment.Success)
                {
                    ids = Ids(statement, variables, query);
                }
                else if (assignment.Groups["operator"].Value == "=")
                {
                    variables[assignment.Groups["variable"].Value] = Ids(assignment.Groups["value"].Value, variables, query);
                }
                else
                {
                    var removed = Ids(assignment.Groups["value"].Value, variables, query);
                    variables[assignment.Groups["variable"].Value] = Ids(assignment.Groups["variable"].Value, variables, query).Except(removed, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }

            var objects = ids.Select(Find).Where(o => o != null);
            if (!string.IsNullOrWhiteSpace(criteria))
            {
                var condition = CriteriaPattern.Match(criteria);
                if (!condition.Success)
                {
                    throw Fault(ExceptionSeverity.UserError, "Criteria not supported: " + criteria);
                }

                if (condition.Groups["flag"].Success)
                {
                    var value = !condition.Groups["not"].Success;
                    objects = objects.Where(o => new[] { "1", "true" }.Contains(Value(o, condition.Groups["flag"].Value) ?? string.Empty, StringComparer.OrdinalIgnoreCase) == value);
                }
                else
                {
                    objects = objects.Where(o => string.Equals(Value(o, condition.Groups["attribute"].Value), condition.Groups["value"].Value, StringComparison.OrdinalIgnoreCase));
                }
            }

            foreach (var key in SplitIds(sortBy ?? string.Empty).Reverse())
            {
                var attribute = key.TrimStart('-');
                objects = key.StartsWith("-") ? objects.OrderByDescending(o => Value(o, attribute), StringComparer.OrdinalIgnoreCase)
                                              : objects.OrderBy(o => Value(o, attribute), StringComparer.OrdinalIgnoreCase);
            }

            var requested = SplitIds(attributes ?? string.Empty);
            var rows = objects.Select(o => (GenericElement)new ResultObject
                {
                    Id = o.Id,
                    ChildElements = requested.Where(a => Value(o, a) != null)
                                             .Select(a => (GenericElement)new Property { Name = a, Value = Value(o, a) }).ToList()
                }).ToList();
            return new ResultSet { TotalResultsReturned = rows.Count, ChildElements = rows };
        }

        public string GetAttributeAsString(string sessionId, string objectId, string attribute, string options)
        {
            CheckSession(sessionId);
            var value = Value(Get(objectId), attribute);
            if (value == null)
            {
                throw Fault(ExceptionSeverity.UserError, "Unknown attribute " + attribute + " of " + objectId + ".");
            }

            return value;
        }

        public BinaryData GetGraph(string sessionId, string objectId, string options)
        {
            return GetBinaryData(sessionId, objectId, "Graph", options);
        }

        /// <summary>
        /// With no attribute named, the object's first binary attribute is given.
        /// </summary>
        public BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options)
        {
            CheckSession(sessionId);
            var stored = Get(objectId);
            BinaryData data;
            if (string.IsNullOrEmpty(attribute))
            {
                return stored.BinaryAttributes.Values.FirstOrDefault();
            }

            return stored.BinaryAttributes.TryGetValue(attribute, out data) ? data : null;
        }

        /// <summary>
        /// The new object's id is the namespace followed by ".0." and a running number; its parents
        /// are kept in the ParentObjects attribute.
        /// </summary>
        public string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options)
        {
            CheckSession(sessionId);
            string id;
            do
            {
                id = namespaceId + ".0." + ++createdObjects;
            }
            while (store.Objects.ContainsKey(id));

            var created = store.Add(id).Set("TypeName", objectTypeName).Set("Name", name).Set("ParentObjects", parentIds);
            foreach (var pair in attributes ?? new string[0][])
            {
                created.Set(pair[0], pair[1]);
            }

            return id;
        }

        public void SetAttribute(string sessionId, string objectIds, string attribute, string value, string options)
        {
            CheckSession(sessionId);
            foreach (var id in SplitIds(objectIds))
            {
                Get(id).Set(attribute, value);
            }
        }

        public void SetBinaryData(string sessionId, string objectIds, string attribute, BinaryData value, string options)
        {
            CheckSession(sessionId);
            foreach (var id in SplitIds(objectIds))
            {
                Get(id).BinaryAttributes[attribute] = value;
            }
        }

        public void DeleteObject(string sessionId, string objectIds, string options)
        {
            CheckSession(sessionId);
            foreach (var id in SplitIds(objectIds))
            {
                store.Objects.Remove(id);
            }
        }

        private static FaultException<SelvanoException> Fault(ExceptionSeverity severity, string message)
        {
            return new FaultException<SelvanoException>(new SelvanoException { Severity = severity }, message);
        }

        private static IEnumerable<string> SplitIds(string ids)
        {
            return ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).Where(id => id.Length > 0).ToList();
        }

        private static string Value(StoredObject stored, string attribute)
        {
            string value;
            if ("id".Equals(attribute, StringComparison.OrdinalIgnoreCase) || "fullid".Equals(attribute, StringComparison.OrdinalIgnoreCase))
            {
                return stored.Id;
            }

            return stored.Attributes.TryGetValue(attribute, out value) ? value : null;
        }

        /// <summary>
        /// The ids a script variable holds, or that a path gives: its root ids, then for each step the ids its
        /// attribute lists; with Recursive=1 the step is followed again (at most RecursionCount times) from what it
        /// reached, with KeepOriginals=1 the ids it started from stay, with date=... only periods holding that day stay.
        /// </summary>
        private IList<string> Ids(string path, IDictionary<string, IList<string>> variables, string query)
        {
            IList<string> ids;
            if (variables.TryGetValue(path, out ids))
            {
                return ids;
            }

            var match = QueryPattern.Match(path);
            if (!match.Success)
            {
                throw Fault(ExceptionSeverity.UserError, "Query not supported: " + query);
            }

            ids = SplitIds(match.Groups["root"].Value).ToList();
            foreach (Match step in StepPattern.Matches(match.Groups["steps"].Value))
            {
                var attribute = step.Groups["attribute"].Value;
                var arguments = step.Groups["arguments"].Value;
                var count = RecursionCountPattern.Match(arguments);
                var steps = !RecursivePattern.IsMatch(arguments) ? 1 : count.Success ? int.Parse(count.Groups["count"].Value, CultureInfo.InvariantCulture) : int.MaxValue;
                var reached = new List<string>();
                for (IList<string> current = ids; steps-- > 0 && current.Count > 0; reached.AddRange(current))
                {
                    current = current.Select(Find).Where(o => o != null && o.Attributes.ContainsKey(attribute)).SelectMany(o => SplitIds(o.Attributes[attribute]))
                                     .Distinct(StringComparer.OrdinalIgnoreCase).Except(reached, StringComparer.OrdinalIgnoreCase).ToList();
                }

                ids = (KeepOriginalsPattern.IsMatch(arguments) ? ids.Concat(reached) : reached).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var date = DateArgumentPattern.Match(arguments);
                if (date.Success)
                {
                    var day = DateTime.Parse(date.Groups["date"].Value, CultureInfo.InvariantCulture).Date;
                    ids = ids.Select(Find).Where(o => o != null && Date(o, "StartDate") <= day && day <= Date(o, "EndDate")).Select(o => o.Id).ToList();
                }
            }

            return ids;
        }

        /// <summary>
        /// The day a date attribute holds; an object without it holds no day.
        /// </summary>
        private static DateTime? Date(StoredObject stored, string attribute)
        {
            DateTime value;
            return DateTime.TryParse(Value(stored, attribute), CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value.Date : (DateTime?)null;
        }

        private void CheckSession(string sessionId)
        {
            if (sessionId == null || !sessions.Contains(sessionId))
            {
                throw Fault(ExceptionSeverity.Warning, "Invalid session.");
            }
        }

        private StoredObject Find(string id)
        {
            StoredObject stored;
            return store.Objects.TryGetValue(id, out stored) ? stored : null;
        }

        private StoredObject Get(string id)
        {
            var stored = Find(id ?? string.Empty);
            if (stored == null)
            {
                throw Fault(ExceptionSeverity.UserError, "Object " + id + " not found.");
            }

            return stored;
        }

        #region Not served by the stand-in

        public string QueryObjectsAsXml(string sessionId, string query, string criteria, string sortBy, string attributes, string options) { throw new NotSupportedException(); }
        public IEnumerable<string> QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options) { throw new NotSupportedException(); }
        public string PerformObjectOperation(string sessionId, string objectId, string operation, string options) { throw new NotSupportedException(); }
        public IEnumerable<KeyValuePair<string, string>> GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options) { throw new NotSupportedException(); }
        public string GetPortalUrl(string sessionId, string objectId, string viewName, string options) { throw new NotSupportedException(); }
        public string CreateCopy(string sessionId, string objectIds, string parentIds, string[][] attributes, string options) { throw new NotSupportedException(); }
        public string CreateWorkflowTicket(string sessionId, string targetId, string workflowId, string options) { throw new NotSupportedException(); }
        public void AddReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options) { throw new NotSupportedException(); }
        public void RemoveReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options) { throw new NotSupportedException(); }
        public void SetAttributes(string sessionId, string objectIds, string[][] attributes, string options) { throw new NotSupportedException(); }
        public void SetSCMeasureValuesForModel(string sessionId, string model, string[][] values, string options) { throw new NotSupportedException(); }
        public void SetSCMeasureValuesForMeasure(string sessionId, string measureId, string[][] values, string options) { throw new NotSupportedException(); }
        public void SetAccessLevel(string sessionId, string objectIds, string userIds, AccessLevel accessLevel, bool removeAccess, string options) { throw new NotSupportedException(); }
        public string SetBinaryDataAsStream(Stream stream) { throw new NotSupportedException(); }
        public Stream GetBinaryDataAsStream(string sessionId, string objectId, string attribute, string options) { throw new NotSupportedException(); }
        public Stream GetGraphAsStream(string sessionId, string objectId, string options) { throw new NotSupportedException(); }
        public string[] PowerPointGetObjectIds(string sessionId) { throw new NotSupportedException(); }
        public void PowerPointAddSlides(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options) { throw new NotSupportedException(); }
        public Stream PowerPointGetSlideshowAsStream(string sessionId, string slideshowId, string cultureInfo) { throw new NotSupportedException(); }
        public bool PowerPointIsBinaryValidFile(string sessionId, string slideshowId) { throw new NotSupportedException(); }
        public int PowerPointGetSlideAmount(string sessionId, string slideshowId) { throw new NotSupportedException(); }
        public Stream PowerPointGetPreviewImageAsStream(string sessionId, string slideshowId, int slideIndex) { throw new NotSupportedException(); }
        public void PowerPointEmptySlideshow(string sessionId, string slideshowId) { throw new NotSupportedException(); }
        public void PowerPointRemoveSlides(string sessionId, string slideshowId, int[] slideList) { throw new NotSupportedException(); }
        public void PowerPointMoveSlides(string sessionId, string slideshowId, int[] slideList, int targetIdx) { throw new NotSupportedException(); }
        public void PowerPointAppendSlideshows(string sessionId, string toSlideshowId, string fromSlideshowId) { throw new NotSupportedException(); }
        public void GenerateWordReport(string sessionId, string templateId, int reportingFileType) { throw new NotSupportedException(); }
        public string LocalizeText(string sessionId, string text, string cultureInfo) { throw new NotSupportedException(); }
        public SessionAuthenticationResult AuthenticateSession(string sessionId, string remoteAddr) { throw new NotSupportedException(); }
        public SessionStatusResult GetSessionStatus(string sessionId, string ipAddress) { throw new NotSupportedException(); }

        #endregion
    }
}
