// Stand-in for Syncfusion.Windows.Forms.Tools.ComboBoxAdv: a WinForms ComboBox with the style members the editors set.
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
    public class ComboBoxAdv : ComboBox, ISupportInitialize
    {
        public VisualStyle Style { get; set; }

        public Office2007Theme Office2007ColorTheme { get; set; }

        public Size BeforeTouchSize { get; set; }

        /// <summary>
        /// A null item in the list is a blank choice.
        /// </summary>
        public new object DataSource
        {
            get { return base.DataSource; }
            set
            {
                var list = value as IList;
                base.DataSource = list != null ? list.Cast<object>().Select(item => item ?? string.Empty).ToList() : value;
            }
        }

        /// <summary>
        /// False makes the box a pick list: text that is not an item can't be typed.
        /// </summary>
        public bool AllowNewText
        {
            get { return DropDownStyle != ComboBoxStyle.DropDownList; }
            set { DropDownStyle = value ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
