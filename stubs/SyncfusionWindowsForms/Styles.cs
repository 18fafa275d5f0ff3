// Stand-in for Syncfusion.Windows.Forms enums the editors set: visual style, Office 2007 theme, popup close type.
namespace Syncfusion.Windows.Forms
{
    public enum VisualStyle
    {
        Office2003,
        Office2007
    }

    public enum Office2007Theme
    {
        Blue,
        Silver,
        Black
    }

    public enum PopupCloseType
    {
        Done,
        Canceled,
        Deactivated
    }
}
