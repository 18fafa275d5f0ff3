/*
 * Kinds of report visibility; Creator is the enum's zero default.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public enum VisibilityType
    {
        Creator,

        Unknown,

        SelectedUsers,

        Everyone,
    }
}
