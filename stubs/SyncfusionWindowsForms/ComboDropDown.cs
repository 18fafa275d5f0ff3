// Stand-in for Syncfusion.Windows.Forms.Tools.ComboDropDown: a text box with a drop button that pops up any control (PopupControl).
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
    public class ComboDropDown : Control, ISupportInitialize
    {
        private readonly TextBox textBox;
        private readonly Button dropButton;
        private Control popupControl;

        public ComboDropDown()
        {
            textBox = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = SystemColors.Window };
            dropButton = new Button { Dock = DockStyle.Right, Width = 18, Text = "▼", FlatStyle = FlatStyle.Flat };
            dropButton.Click += (s, e) => TogglePopup();
            textBox.Click += (s, e) => TogglePopup();
            Controls.Add(textBox);
            Controls.Add(dropButton);
            PopupContainer = new PopupControlContainer(this);
            Size = new Size(121, 21);
        }

        /// <summary>
        /// Style, Office2007ColorTheme and BeforeTouchSize are only stored in this stub and change
        /// nothing on screen, unlike Syncfusion's ComboDropDown, which draws itself by its visual
        /// style.
        /// </summary>
        public VisualStyle Style { get; set; }

        public Office2007Theme Office2007ColorTheme { get; set; }

        public Size BeforeTouchSize { get; set; }

        public ComboBoxStyle DropDownStyle
        {
            get { return textBox.ReadOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown; }
            set { textBox.ReadOnly = value == ComboBoxStyle.DropDownList; }
        }

        /// <summary>
        /// The control shown below the box when it drops down (a tree of choices).
        /// </summary>
        public Control PopupControl
        {
            get { return popupControl; }
            set
            {
                popupControl = value;
                PopupContainer.SetContent(value);
            }
        }

        public PopupControlContainer PopupContainer { get; private set; }

        public override string Text
        {
            get { return textBox.Text; }
            set
            {
                textBox.Text = value;
                base.Text = value;
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private void TogglePopup()
        {
            if (PopupContainer.IsShowing)
            {
                PopupContainer.HidePopup(PopupCloseType.Canceled);
            }
            else
            {
                PopupContainer.ShowPopup();
            }
        }
    }

    /// <summary>
    /// The drop-down window that holds a ComboDropDown's popup control.
    /// </summary>
    public class PopupControlContainer
    {
        private readonly ComboDropDown owner;
        private readonly ToolStripDropDown dropDown = new ToolStripDropDown { AutoClose = true, Padding = Padding.Empty };
        private ToolStripControlHost host;

        internal PopupControlContainer(ComboDropDown owner)
        {
            this.owner = owner;
        }

        public bool IsShowing
        {
            get { return dropDown.Visible; }
        }

        internal void SetContent(Control content)
        {
            dropDown.Items.Clear();
            host = null;
            if (content == null)
            {
                return;
            }
            content.Visible = true;
            host = new ToolStripControlHost(content) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
            dropDown.Items.Add(host);
        }

        internal void ShowPopup()
        {
            if (host == null)
            {
                return;
            }
            host.Size = new Size(Math.Max(owner.Width, host.Control.Width), Math.Max(host.Control.Height, 150));
            dropDown.Show(owner, new Point(0, owner.Height));
        }

        public void HidePopup(PopupCloseType closeType)
        {
            dropDown.Close(closeType == PopupCloseType.Done ? ToolStripDropDownCloseReason.ItemClicked : ToolStripDropDownCloseReason.CloseCalled);
        }
    }
}
