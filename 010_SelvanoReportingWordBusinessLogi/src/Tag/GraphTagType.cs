namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Enum defining all known graph tag types.
    /// </summary>
    public enum GraphTagType
    {
        /// <summary>
        /// Members have no set values, so their numbers follow declaration order; adding or
        /// reordering members changes any stored number.
        /// </summary>
        ScoreCard,

        StrategyMap,

        ElementGraph,

        Flowchart,

        TrendIcon,

        RangeColor

    }
}
