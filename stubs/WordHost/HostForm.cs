// The stand-in host's document window: the add-in's ribbon on top, the document text with its comments, task panes on the right.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    internal class HostForm : Form
    {
        private readonly Word.Application application;
        private readonly Word.Document document;
        private readonly Word.Window window;
        private readonly RichTextBox textBox = new RichTextBox { Dock = DockStyle.Fill, HideSelection = false, Font = new Font(FontFamily.GenericSerif, 11f) };
        private readonly ListBox commentList = new ListBox { Dock = DockStyle.Right, Width = 280, HorizontalScrollbar = true };
        private readonly FlowLayoutPanel ribbonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 104, WrapContents = false, BackColor = SystemColors.ControlLight };
        private readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
        private readonly Dictionary<CustomTaskPane, Control> paneFrames = new Dictionary<CustomTaskPane, Control>();
        private readonly Panel documentArea;
        private string shownText = string.Empty;
        private bool rendering;

        public HostForm(Word.Application application, Word.Document document, IEnumerable<RibbonBase> ribbons)
        {
            this.application = application;
            this.document = document;
            window = new Word.Window(document, this);
            Size = new Size(1280, 860);

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("New", null, (s, e) => application.Documents.Add());
            file.DropDownItems.Add("Open...", null, (s, e) => OpenFile());
            file.DropDownItems.Add("Save", null, (s, e) => Run(() => document.Save()));
            file.DropDownItems.Add("Save As...", null, (s, e) => SaveAs());
            file.DropDownItems.Add("Close", null, (s, e) => Close());
            menu.Items.Add(file);

            var status = new StatusStrip();
            status.Items.Add(statusLabel);
            documentArea = new Panel { Dock = DockStyle.Fill };
            documentArea.Controls.Add(textBox);
            documentArea.Controls.Add(commentList);
            Controls.Add(documentArea);
            Controls.Add(ribbonPanel);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;

            // The ribbons are drawn when the window first shows: Word creates them after the add-in started.
            Load += (s, e) =>
            {
                // Only the add-ins' ribbon tabs are drawn, each as a label and a row of group
                // boxes holding plain buttons. Word's built-in tabs are not shown. Group
                // visibility is read once here, so a group hidden at load stays out.
                foreach (var tab in ribbons.SelectMany(r => r.Tabs))
                {
                    AddTab(tab);
                }
            };

            document.Changed += (s, e) => Render();
            application.StatusBarChanged += (s, e) => statusLabel.Text = application.StatusBar;
            textBox.SelectionChanged += (s, e) =>
            {
                if (!rendering)
                {
                    window.Selection.MoveTo(textBox.SelectionStart, textBox.SelectionStart + textBox.SelectionLength);
                }
            };
            textBox.TextChanged += (s, e) => TextEdited();
            commentList.SelectedIndexChanged += (s, e) => SelectComment();
            Activated += (s, e) => application.ActiveWindow = window;
            FormClosed += (s, e) => application.Documents.Close(document);
            Render();
        }

        public Word.Window Window
        {
            get { return window; }
        }

        /// <summary>
        /// Shows or hides a task pane at the window's right edge.
        /// </summary>
        public void ShowTaskPane(CustomTaskPane pane, bool visible)
        {
            Control frame;
            if (!visible)
            {
                if (paneFrames.TryGetValue(pane, out frame))
                {
                    paneFrames.Remove(pane);
                    documentArea.Controls.Remove(frame);
                    frame.Controls.Clear();
                    frame.Dispose();
                }
                return;
            }
            if (paneFrames.ContainsKey(pane))
            {
                return;
            }
            // A pane always docks at the right edge with the width it had when shown. Unlike
            // Word's task panes, it can't be dragged to resize it or to move it.
            frame = new Panel { Dock = DockStyle.Right, Width = Math.Max(pane.Width, pane.Control.Width) + SystemInformation.VerticalScrollBarWidth, BorderStyle = BorderStyle.FixedSingle };
            var header = new Panel { Dock = DockStyle.Top, Height = 24 };
            var close = new Button { Text = "x", Dock = DockStyle.Right, Width = 24, FlatStyle = FlatStyle.Flat };
            close.Click += (s, e) => pane.Visible = false;
            header.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) });
            header.Controls.Add(close);
            // As in Word, the pane's control fills the pane; a pane smaller than the control's own size scrolls.
            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AutoScrollMinSize = pane.Control.Size };
            pane.Control.Dock = DockStyle.Fill;
            body.Controls.Add(pane.Control);
            frame.Controls.Add(body);
            frame.Controls.Add(header);
            paneFrames.Add(pane, frame);
            documentArea.Controls.Add(frame);
        }

        private void AddTab(RibbonTab tab)
        {
            ribbonPanel.Controls.Add(new Label { Text = tab.Label, AutoSize = false, Width = 70, Height = 96, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font, FontStyle.Bold) });
            foreach (var group in tab.Groups.Where(g => g.Visible))
            {
                var box = new GroupBox { Text = group.Label, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 96 };
                var items = new FlowLayoutPanel { Location = new Point(3, 16), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
                foreach (var item in group.Items)
                {
                    items.Controls.Add(CreateButton(item));
                }
                box.Controls.Add(items);
                ribbonPanel.Controls.Add(box);
            }
        }

        private Button CreateButton(RibbonControl control)
        {
            // The image is read once, when the button is made. Only the label and the enabled and
            // visible state follow the control's Changed event, while Word can refresh a control's
            // image too.
            var button = new Button { Size = new Size(84, 66), TextImageRelation = TextImageRelation.ImageAboveText, Image = control.ShowImage ? control.Image : null };
            Action refresh = () =>
            {
                button.Text = control.Label + (control is RibbonGallery ? " ▾" : string.Empty);
                button.Enabled = control.Enabled;
                button.Visible = control.Visible;
            };
            refresh();
            control.Changed += (s, e) => refresh();

            var gallery = control as RibbonGallery;
            if (gallery == null)
            {
                button.Click += (s, e) => Run(((RibbonButton)control).PerformClick);
                return button;
            }
            // A gallery opens as a plain context menu built once when the tab is drawn. Later
            // changes to the gallery's items, or to their labels, enabled or visible state, are
            // not shown.
            var menu = new ContextMenuStrip();
            foreach (var galleryButton in gallery.Buttons)
            {
                var choice = galleryButton;
                menu.Items.Add(new ToolStripMenuItem(choice.Label, null, (s, e) => Run(() => gallery.PerformButtonClick(choice))) { Enabled = choice.Enabled, Visible = choice.Visible });
            }
            button.Click += (s, e) => menu.Show(button, new Point(0, button.Height));
            return button;
        }

        /// <summary>
        /// Runs an add-in handler; what it throws is shown the way Word shows an add-in's unhandled error.
        /// </summary>
        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                MessageBox.Show(ex.Message, "Microsoft Word - add-in error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Render()
        {
            rendering = true;
            try
            {
                Text = document.Name + (document.Saved ? string.Empty : " *") + " - Word (stand-in)";
                var text = document.Text.ToString();
                if (text != shownText)
                {
                    textBox.Text = shownText = text;
                }
                textBox.SelectAll();
                textBox.SelectionBackColor = textBox.BackColor;
                commentList.Items.Clear();
                foreach (var comment in document.Comments)
                {
                    textBox.Select(comment.Scope.Start, comment.Scope.End - comment.Scope.Start);
                    textBox.SelectionBackColor = Color.Khaki;
                    // Comments are listed in a side list box, numbered in document order after the
                    // author's initials, instead of Word's balloons in the margin.
                    commentList.Items.Add("[" + comment.Initial + (commentList.Items.Count + 1) + "] " + comment.Range.Text);
                }
                textBox.Select(window.Selection.Start, window.Selection.End - window.Selection.Start);
            }
            finally
            {
                rendering = false;
            }
        }

        /// <summary>
        /// Applies what the user typed to the document as one replacement.
        /// </summary>
        private void TextEdited()
        {
            if (rendering)
            {
                return;
            }
            var newText = textBox.Text;
            var prefix = 0;
            while (prefix < newText.Length && prefix < shownText.Length && newText[prefix] == shownText[prefix])
            {
                prefix++;
            }
            var suffix = 0;
            while (suffix < newText.Length - prefix && suffix < shownText.Length - prefix && newText[newText.Length - 1 - suffix] == shownText[shownText.Length - 1 - suffix])
            {
                suffix++;
            }
            var oldText = shownText;
            shownText = newText;
            var start = textBox.SelectionStart;
            document.Replace(prefix, oldText.Length - suffix, newText.Substring(prefix, newText.Length - suffix - prefix));
            window.Selection.MoveTo(start, start);
            Render();
        }

        private void SelectComment()
        {
            if (rendering || commentList.SelectedIndex < 0)
            {
                return;
            }
            var scope = document.Comments[commentList.SelectedIndex + 1].Scope;
            window.Selection.MoveTo(scope.Start, scope.End);
            Render();
        }

        private void OpenFile()
        {
            // Only .docx files can be picked, unlike Word's Open dialog, which also offers .doc
            // and other formats.
            using (var dialog = new OpenFileDialog { Filter = "Word Documents|*.docx" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    object fileName = dialog.FileName, missing = Type.Missing, readOnly = false;
                    Run(() => application.Documents.Open(ref fileName, ref missing, ref readOnly, ref missing, ref missing, ref missing, ref missing, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing));
                }
            }
        }

        private void SaveAs()
        {
            using (var dialog = new SaveFileDialog { Filter = "Word Documents|*.docx", DefaultExt = "docx", FileName = document.Name })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Run(() => document.SaveAs(dialog.FileName));
                }
            }
        }
    }
}
