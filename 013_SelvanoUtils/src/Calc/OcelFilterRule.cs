namespace Selvano.Utils.Calc
{
    /// <summary>
    /// The object types, event types and recursion limits of an object-centric (OCEL)
    /// perspective.
    /// </summary>
    public interface IOcelPerspective
    {
        string ObjectType { get; set; }
        List<string> EventTypes { get; set; }
        int? RecursionDepth { get; set; }
        List<string> MasterDataObjectTypes { get; set; }
        List<string> EventSourceObjectTypes { get; set; }
    }

    /// <summary>
    /// A filter rule of an OCEL log: a case-centric perspective whose matches are kept or removed
    /// as its FilterTarget tells.
    /// </summary>
    public class OcelFilterRule : CaseCentricItemForOcel
    {
        /// <summary>
        /// What a rule does with the cases its chain selection matched.
        /// </summary>
        public enum FilterTargetType
        {
            KeepPerspectiveOnly,
            IncludeEvents,
            ExcludeEvents,
            IncludeCases,
            ExcludeCases,
        }
    }
}
