/*
 * Edits the query and sort order of a custom-query loop. The tag constructor fills both boxes from
 * the tag's parameters. Any text change raises TagEdited, and reading LoopProperties builds a
 * fresh CustomQuery result from the current text.
 */
using System;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Tag;

#pragma warning disable SF0003 // Missing resource for translatable string.
namespace Selvano.Reporting.Word.UI.Controls
{
    [CLSCompliant(false)]
    public partial class CustomLoopEditor : UserControl, ILoopPropertiesProvider
    {
        public CustomLoopEditor()
        {
            this.InitializeComponent();
        }

        public CustomLoopEditor(ITag tag) : this()
        {
            // A null tag leaves both boxes empty.
            if (tag == null)
                return;

            // Filling the boxes raises TextChanged, but no caller can have subscribed to TagEdited
            // yet.
            this.queryText.Text = tag.GetParameterValue(TagDefinitionOptionType.Query);
            this.sortOrderText.Text = tag.GetParameterValue(TagDefinitionOptionType.SortBy);
        }

        public event EventHandler TagEdited;

        /// <summary>
        /// This is rebuilt on every read, so it reflects the latest edits.
        /// </summary>
        public LoopProperties LoopProperties => this.GetLoopProperties();

        protected virtual void OnTagEdited(EventArgs e)
        {
            this.TagEdited?.Invoke(this, e);
        }

        private LoopProperties GetLoopProperties()
        {
            return new LoopProperties
            {
                LoopType = LoopType.CustomQuery,
                Query = this.queryText.Text,
                SortBy = this.sortOrderText.Text,
            };
        }

        /// <summary>
        /// Both text boxes share this handler, so each edit in either one raises TagEdited.
        /// </summary>
        private void Tag_Changed(object sender, EventArgs e)
        {
            this.OnTagEdited(e);
        }
    }
}
#pragma warning restore SF0003 // Missing resource for translatable string.
