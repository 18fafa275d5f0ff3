/*
 * Keys for the options a tag definition can carry, from target and element to margin and colours.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public enum TagDefinitionOptionType
    {
        Target,

        Element,

        Model,

        Hierarchy,

        Format,

        Series,

        PeriodLevel,

        Period,

        TagScope,

        TrendMethod,

        Margin,

        BackColor,

        ForeColor

    }
}
