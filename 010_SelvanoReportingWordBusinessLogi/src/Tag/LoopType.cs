namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Types of loop tags used in the tag for each tags.
    /// </summary>
    public enum LoopType
    {
        /// <summary>
        /// Custom query.
        /// </summary>
        CustomQuery,

        /// <summary>
        /// Child object hierarchy.
        /// </summary>
        ChildObjectHierarchy,

        /// <summary>
        /// Scorecard element hierarchy from top.
        /// </summary>
        ScoreCardElementHierarchyFromTop,

        /// <summary>
        /// Model objects.
        /// </summary>
        ProcessLevelsOfModel,

        /// <summary>
        /// SELVANO Users.
        /// </summary>
        AllUsers,

        /// <summary>
        /// SELVANO user Groups.
        /// </summary>
        AllGroups,

        /// <summary>
        /// Periods.
        /// </summary>
        Periods,

        /// <summary>
        /// Selected objects.
        /// </summary>
        SelectedObjects,

        /// <summary>
        /// Kinds of custom loops the loop editor reads from a tag and edits as a custom query.
        /// </summary>
        For,

        Foreach,

        While,

        Do_while,

        Repeat_until
    }
}
