using System.Collections.Generic;
using System.Text;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    /// <summary>
    /// Criteria for searching from model.
    /// </summary>
    public class SearchCriteria
    {
        public SearchCriteria()
        {
            TypeNames = new List<string>();
            SearchRoots = new List<string>();
        }

        public string ModelId { get; set; }
        public string Text { get; set; }
        public IList<string> TypeNames { get; private set; }
        public IList<string> SearchRoots { get; private set; }
        /// <summary>
        /// Builds the type list for the query Include filter, or an empty string when no type names
        /// are set.
        /// </summary>
        public string TypeCriteria
        {
            get
            {
                if (TypeNames.Count == 0)
                {
                    return string.Empty;
                }

                var sb = new StringBuilder();

                foreach (var typeName in TypeNames)
                {
                    // Each name is wrapped in backslash-escaped quotes, e.g. A"B becomes
                    // \"A\"\"B\"; inner quotes are doubled inside the escaped form.
                    sb.Append(@"\""");
                    sb.Append(typeName.Replace("\"", "\\\"\\\""));
                    sb.Append(@"\""");
                    sb.Append(", ");
                }

                // Remove last delimeter and space chars.
                sb.Remove(sb.Length - 2, 2);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Indicates search criteria should search from searched  subtypes and from all their references too.
        /// </summary>
        public bool IncludeReferences { get; set; }
    }
}
