// Stand-in for Microsoft.Office.Interop.Word: application, documents, windows, selection, ranges and comments, over a plain text model saved as .docx.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using WordHost;

namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
        private string statusBar = string.Empty;

        internal Application()
        {
            Documents = new Documents(this);
            UserName = Environment.UserName;
            // UserName is the login name, and the initials are its first letter in upper case.
            // Word takes both from the user's Office settings.
            UserInitials = UserName.Length > 0 ? UserName.Substring(0, 1).ToUpperInvariant() : string.Empty;
        }

        public Documents Documents { get; private set; }

        public Window ActiveWindow { get; internal set; }

        public Document ActiveDocument
        {
            get { return ActiveWindow != null ? ActiveWindow.Document : null; }
        }

        public Selection Selection
        {
            get { return ActiveWindow != null ? ActiveWindow.Selection : null; }
        }

        public string UserName { get; set; }

        public string UserInitials { get; set; }

        public string StatusBar
        {
            get { return statusBar; }
            set
            {
                statusBar = value ?? string.Empty;
                StatusBarChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal event EventHandler StatusBarChanged;

        /// <summary>
        /// Opens a window for the document (HostForm); set by the host.
        /// </summary>
        internal Func<Document, Window> OpenWindow { get; set; }
    }

    public class Documents : IEnumerable<Document>
    {
        private readonly Application application;
        private readonly List<Document> documents = new List<Document>();

        internal Documents(Application application)
        {
            this.application = application;
        }

        public int Count
        {
            get { return documents.Count; }
        }

        /// <summary>
        /// A new, unsaved document named DocumentN.
        /// </summary>
        public Document Add()
        {
            // N is the number of open documents plus one, so a name can come back after a document
            // is closed. Word keeps its own running count for new document names.
            var document = new Document(application, "Document" + (documents.Count + 1), null);
            documents.Add(document);
            application.OpenWindow(document);
            return document;
        }

        /// <summary>
        /// Opens a .docx file in a new window; only FileName and ReadOnly are read.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            var path = Path.GetFullPath((string)FileName);
            var document = new Document(application, Path.GetFileName(path), path);
            DocxFile.Load(path, document);
            document.ReadOnly = ReadOnly is bool && (bool)ReadOnly;
            document.Saved = true;
            documents.Add(document);
            application.OpenWindow(document);
            return document;
        }

        internal void Close(Document document)
        {
            documents.Remove(document);
        }

        public IEnumerator<Document> GetEnumerator()
        {
            return documents.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Document
    {
        internal readonly StringBuilder Text = new StringBuilder();
        internal readonly List<Comment> CommentList = new List<Comment>();

        internal Document(Application application, string name, string fullName)
        {
            Application = application;
            Name = name;
            FullName = fullName ?? name;
            Comments = new Comments(this);
            Saved = true;
        }

        public Application Application { get; private set; }

        public string Name { get; private set; }

        public string FullName { get; private set; }

        public bool Saved { get; set; }

        public bool ReadOnly { get; internal set; }

        public Comments Comments { get; private set; }

        public Window ActiveWindow { get; internal set; }

        public Range Content
        {
            // The range ends at the text's length, with no closing paragraph mark unless the text
            // holds one. Word's Content always ends with a paragraph mark.
            get { return new Range(this, 0, Text.Length); }
        }

        /// <summary>
        /// Raised after any change of the text or the comments.
        /// </summary>
        internal event EventHandler Changed;

        public Range Range(int start, int end)
        {
            return new Range(this, start, end);
        }

        /// <summary>
        /// Saves to FullName; a document never saved asks for a name, and a cancelled dialog throws as Word does.
        /// </summary>
        public void Save()
        {
            if (!File.Exists(FullName) && !Path.IsPathRooted(FullName))
            {
                using (var dialog = new SaveFileDialog { Filter = "Word Documents|*.docx", DefaultExt = "docx", FileName = Name })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        throw new COMException("Command failed: the save was cancelled.");
                    }
                    SaveAs(dialog.FileName);
                    return;
                }
            }
            DocxFile.Save(this, FullName);
            Saved = true;
            OnChanged(false);
        }

        public void SaveAs(string fileName)
        {
            FullName = Path.GetFullPath(fileName);
            Name = Path.GetFileName(FullName);
            DocxFile.Save(this, FullName);
            Saved = true;
            OnChanged(false);
        }

        /// <summary>
        /// Hands the saved file to the desktop's mail program as an attachment.
        /// </summary>
        public void SendMail()
        {
            Process.Start("xdg-email", "--subject \"" + Name + "\" --attach \"" + FullName + "\"");
        }

        /// <summary>
        /// Replaces the text from start to end and moves the comment anchors with it; a comment whose whole anchor is removed goes too.
        /// </summary>
        internal void Replace(int start, int end, string newText)
        {
            newText = newText ?? string.Empty;
            int delta = newText.Length - (end - start);
            Text.Remove(start, end - start).Insert(start, newText);
            foreach (var comment in CommentList.ToList())
            {
                int s = comment.ScopeStart, e = comment.ScopeEnd;
                if (end > start && s >= start && e <= end)
                {
                    CommentList.Remove(comment);
                    continue;
                }
                comment.ScopeStart = s < start ? s : s >= end ? s + delta : start;
                comment.ScopeEnd = e <= start ? e : e >= end ? e + delta : start + newText.Length;
            }
            if (ActiveWindow != null)
            {
                var selection = ActiveWindow.Selection;
                selection.Start = selection.Start < start ? selection.Start : selection.Start >= end ? selection.Start + delta : start;
                selection.End = selection.End < start ? selection.End : selection.End >= end ? selection.End + delta : start + newText.Length;
            }
            OnChanged(true);
        }

        internal void OnChanged(bool edited)
        {
            if (edited)
            {
                Saved = false;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Window
    {
        internal Window(Document document, HostForm frame)
        {
            Document = document;
            Frame = frame;
            Selection = new Selection(document);
            document.ActiveWindow = this;
        }

        public Document Document { get; private set; }

        public Selection Selection { get; private set; }

        public string Caption
        {
            get { return Frame.Text; }
        }

        internal HostForm Frame { get; private set; }
    }

    public class Range
    {
        private readonly Comment owner;

        internal Range(Document document, int start, int end)
        {
            Document = document;
            Start = start;
            End = end;
        }

        /// <summary>
        /// A comment's range keeps Start and End at 0 and reads and writes only the comment's own
        /// text. In Word it is a range with its own positions in the comments story.
        /// </summary>
        internal Range(Comment owner)
        {
            this.owner = owner;
            Document = owner.Document;
        }

        public Document Document { get; private set; }

        /// <summary>
        /// Setting Start past End leaves End where it was here, while Word moves End up to the new
        /// Start.
        /// </summary>
        public int Start { get; set; }

        public int End { get; set; }

        /// <summary>
        /// The text in the range; a comment's range is the comment's own text.
        /// </summary>
        public string Text
        {
            get { return owner != null ? owner.CommentText : Document.Text.ToString(Start, End - Start); }
            set
            {
                if (owner != null)
                {
                    owner.CommentText = value ?? string.Empty;
                    Document.OnChanged(true);
                    return;
                }
                Document.Replace(Start, End, value);
                End = Start + (value ?? string.Empty).Length;
            }
        }

        public void Delete()
        {
            Text = string.Empty;
        }
    }

    public class Selection
    {
        internal Selection(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }

        public int Start { get; set; }

        public int End { get; set; }

        public Range Range
        {
            get { return new Range(Document, Start, End); }
        }

        public string Text
        {
            get { return Range.Text; }
        }

        /// <summary>
        /// Types over the selection and leaves the cursor after the typed text.
        /// </summary>
        public void TypeText(string text)
        {
            // The selection is always typed over here. Word replaces it only while its
            // ReplaceSelection option is on and otherwise inserts the text before the selection.
            var start = Start;
            Document.Replace(start, End, text);
            Start = End = start + text.Length;
            Document.OnChanged(false);
        }

        public void Collapse()
        {
            // This always collapses to the end and takes no direction. Word's Collapse takes a
            // Direction argument that defaults to the start.
            Start = End;
        }

        internal void MoveTo(int start, int end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// The document's comments in document order; indexes start at 1 as in Word.
    /// </summary>
    public class Comments : IEnumerable<Comment>
    {
        private readonly Document document;

        internal Comments(Document document)
        {
            this.document = document;
        }

        public int Count
        {
            get { return document.CommentList.Count; }
        }

        public Comment this[int index]
        {
            get { return Ordered()[index - 1]; }
        }

        public Comment Add(Range range, string text)
        {
            var comment = new Comment(document, range.Start, range.End, text)
            {
                Author = document.Application.UserName,
                Initial = document.Application.UserInitials
            };
            document.CommentList.Add(comment);
            document.OnChanged(true);
            return comment;
        }

        public IEnumerator<Comment> GetEnumerator()
        {
            return Ordered().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<Comment> Ordered()
        {
            return document.CommentList.OrderBy(c => c.ScopeStart).ToList();
        }
    }

    public class Comment
    {
        internal Comment(Document document, int scopeStart, int scopeEnd, string text)
        {
            Document = document;
            ScopeStart = scopeStart;
            ScopeEnd = scopeEnd;
            CommentText = text ?? string.Empty;
        }

        private string author;
        private string initial;

        public string Author
        {
            get { return author; }
            set { author = value; Document.OnChanged(true); }
        }

        public string Initial
        {
            get { return initial; }
            set { initial = value; Document.OnChanged(true); }
        }

        /// <summary>
        /// The comment's own text.
        /// </summary>
        public Range Range
        {
            get { return new Range(this); }
        }

        /// <summary>
        /// The document text the comment is anchored to.
        /// </summary>
        public Range Scope
        {
            get { return new Range(Document, ScopeStart, ScopeEnd); }
        }

        internal Document Document { get; private set; }

        internal int ScopeStart { get; set; }

        internal int ScopeEnd { get; set; }

        internal string CommentText { get; set; }

        public void Delete()
        {
            Document.CommentList.Remove(this);
            Document.OnChanged(true);
        }
    }
}
