/*
 * Shows the document's parameter tags in an upper grid and, for the chosen tag, the objects its
 * query returns in a lower grid where the user picks values. The constructor reads the tags, makes
 * the first one the edited tag, fills the upper grid and loads that tag's values. Clicking an
 * upper row switches the edited tag and reloads the values. Clicking the selection column below
 * toggles a value, rebuilds both grids, writes the selection back through the writer and raises
 * TagEdited. SelectParameter must fill the shared value list and header map before the lower grid
 * is built or the tag rewritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.UI.Controls
{
    public partial class ParametersPreviewControl : UserControl, ITagWritingControl
    {

        /// <summary>
        /// Header key sorted on by default, but only when at least one loaded object has a property
        /// by that name.
        /// </summary>
        const string DefaultSortByAttribute = "name";
        readonly BusinessLogic.Tag.ITagReader tagReader;
        readonly BusinessLogic.Tag.ITagWriter tagWriter;
        

        ParameterTag currentEditedTag;
        List<ParameterTag> parametersTagsList;
        /// <summary>
        /// Every object the edited tag's query returned, with its IsSelected flag; it is rebuilt
        /// each time SelectParameter runs.
        /// </summary>
        private List<GenericObject> currentTagValuesSpace;
        /// <summary>
        /// Column-property headers in their insertion order, which is also the order of the lower
        /// grid's columns from index 2 on. A value becomes true once any loaded object has that
        /// property, which makes its column visible.
        /// </summary>
        private Dictionary<string, bool> parameterHeadersVisibility;

        public ParametersPreviewControl()
        {
            InitializeComponent();           
        }

        public ParametersPreviewControl(BusinessLogic.Tag.ITagWriter writer, BusinessLogic.Tag.ITagReader reader) : this()
        {
            this.tagReader = reader;
            this.tagWriter = writer;

            // If the reader yields no tags, the edited tag stays null. SelectParameter then
            // returns at once and the lower grid is never built.
            this.parametersTagsList = tagReader.GetTagsOfType<ParameterTag>();
            if (parametersTagsList != null && parametersTagsList.Count > 0)
            {
                this.currentEditedTag = parametersTagsList[0];
            }
            else
            {
                this.currentEditedTag = null;
            }

            PopulateDataGridView();
            SelectParameter();
        }

        public void GenerateTags(ITagWriter tagWriter)
        {
        }

        public void UpdateTag(int tagIndex, ITagWriter tagWriter)
        {
            // The selection is saved as the ObjectIds of the selected values, comma-joined in the
            // value list's order. The other fields are copied unchanged from the edited tag. Both
            // the edited tag and the value list must already be set, and the multi-select option
            // must parse as a bool.
            tagWriter.RewriteParameterDefinition(tagIndex,
                currentEditedTag.Parameters[TagDefinitionOptionType.ParameterName].ToString(),
                currentEditedTag.Parameters[TagDefinitionOptionType.Description].ToString(),
                currentEditedTag.Parameters[TagDefinitionOptionType.Query].ToString(),
                currentEditedTag.Parameters[TagDefinitionOptionType.ColumnProperties].ToString(),
                string.Join(",", currentTagValuesSpace.Where(valueInSpace => valueInSpace.IsSelected).Select(selectedValue => selectedValue.ObjectId).ToArray()),
                bool.Parse(currentEditedTag.Parameters[TagDefinitionOptionType.MultiSelectableParameter].ToString()));
            // The list is read again so the upper grid, rebuilt next by the click handler, shows
            // the values just written.
            parametersTagsList = tagReader.GetTagsOfType<ParameterTag>();
        }


        public event EventHandler TagEdited;
        protected virtual void OnTagEdited(EventArgs e)
        {
            if (TagEdited != null)
            {
                TagEdited(this, e);
            }
        }


        /// <summary>
        /// Builds the upper grid's display text. For ids "a1,b2" and columns "title,date", only
        /// "title" is used, and each id is looked up through the controller. The results are
        /// comma-joined in id order, and an empty id list gives an empty string.
        /// </summary>
        private static string GetSelectedParameterValue(string list, string property)
        {
            string propertyName = "";
            if (property.Contains(","))
            {
                propertyName = property.Substring(0, property.IndexOf(","));
            }
            else
            {
                propertyName = property;
            }

            ParametersController controller = new ParametersController();
            List<string> attributes = new List<string>();
            foreach (string id in list.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                attributes.Add(controller.GetObjectsProperty(id, propertyName));
            }
            return String.Join(",", attributes.ToArray());
        }

        private void GvParameterValues_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {  
            // Only single-select tags get radio buttons. Multi-select tags fall through to the
            // default check box painting, and the header row (index -1) is skipped.
            if(!bool.Parse(currentEditedTag.GetParameterValue(TagDefinitionOptionType.MultiSelectableParameter)) && e.ColumnIndex == 1 && e.RowIndex >= 0)
            {
                e.PaintBackground(e.ClipBounds, true);
                // A 14×14 glyph is centred in the cell. For a 40×22 cell at (0,0), it lands at
                // (13,4).
                Rectangle radioButtonRec = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - 14) / 2,
                    e.CellBounds.Y + (e.CellBounds.Height - 14) / 2, 14, 14);
                if (e.Value == null || e.Value.ToString() == String.Empty || e.Value.ToString() == "False")
                {
                    ControlPaint.DrawRadioButton(e.Graphics, radioButtonRec, ButtonState.Normal);
                }
                else
                {
                    ControlPaint.DrawRadioButton(e.Graphics, radioButtonRec, ButtonState.Checked);
                }
                // After the background and glyph, only the focus rectangle is painted, and Handled
                // stops the default check box from drawing over them.
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Focus);
                e.Handled = true;
            }
        }

        private void GvParameterValues_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            if(e.ColumnIndex == 1)
            {
                // Column 0 is the hidden column holding the row's ObjectId. It maps the clicked
                // row back to its object whatever order the grid is sorted in.
                string id = gvParameterValues.Rows[e.RowIndex].Cells[0].Value.ToString();
                for (int i = 0; i < currentTagValuesSpace.Count; i++)
                {
                    if (currentTagValuesSpace[i].ObjectId.ToString() != id)
                    {
                        // For a single-select tag, every other value is cleared, so at most one
                        // stays selected. The clicked value itself is still toggled, so clicking
                        // the selected value leaves none selected.
                        if (!bool.Parse(currentEditedTag.GetParameterValue(TagDefinitionOptionType.MultiSelectableParameter)))
                        {
                            currentTagValuesSpace[i].IsSelected = false;
                        }
                    }
                    else
                    {
                        currentTagValuesSpace[i].IsSelected = !currentTagValuesSpace[i].IsSelected;
                    }
                }

                // The grid is rebuilt first so the new check states show, keeping the user's sort.
                // The tag is written next, then the upper grid is refreshed from the re-read tags,
                // and listeners are told last.
                PopulateDataGridValuesView(gvParameterValues.SortedColumn, gvParameterValues.SortOrder);
                UpdateTag(currentEditedTag.TagIndex, tagWriter);
                PopulateDataGridView();
                OnTagEdited(e);
            }
        }

        private void PopulateDataGridValuesView(DataGridViewColumn sortedColumn, SortOrder sortedOrder = SortOrder.Ascending)
        {
            // The index is taken before Columns.Clear removes the old column. The rebuilt layout
            // puts the same header at the same index.
            int sortedColumnIndex = sortedColumn != null ? sortedColumn.Index : -1;
            gvParameterValues.Columns.Clear();

            if (currentTagValuesSpace.Count() > 0)
            {
                // The fixed layout is column 0 (hidden id) and column 1 (selection check box),
                // followed by one column per header. The sort and click code all rely on this
                // offset of 2.
                gvParameterValues.Columns.Add(string.Empty, string.Empty);
                gvParameterValues.Columns[0].Visible = false;
                DataGridViewCheckBoxColumn radioButton = new DataGridViewCheckBoxColumn();
                radioButton.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                gvParameterValues.Columns.Add(radioButton);

                foreach (KeyValuePair<string, bool> header in parameterHeadersVisibility)
                {
                    gvParameterValues.Columns.Add(header.Key, header.Key);
                }
                foreach (GenericObject genericObject in currentTagValuesSpace)
                {
                    // The row cells come from this dictionary's values. Adding the id, the
                    // selected flag and then each header in order keeps them aligned with the
                    // columns. Headers an object lacks stay as empty strings.
                    Dictionary<string, string> rowDic = new Dictionary<string, string>();

                    rowDic.Add("tableRowId", genericObject.ObjectId);
                    rowDic.Add("isRowSelected", genericObject.IsSelected.ToString());
                    foreach (KeyValuePair<string, bool> header in parameterHeadersVisibility)
                    {
                        rowDic.Add(header.Key, string.Empty);
                    }
                    // Only properties named by a header are copied. Any object having one switches
                    // that column to visible for the whole grid.
                    foreach (KeyValuePair<string, WebServices.BaseInterface.Objects.Property> property in genericObject.CustomProperties.Where(property => rowDic.ContainsKey(property.Key)))
                    {
                        rowDic[property.Key] = genericObject.CustomProperties[property.Key].Value;
                        parameterHeadersVisibility[property.Key] = true;
                    }                              

                    gvParameterValues.Rows.Add(rowDic.Values.ToArray());
                }
            }

            int offset = 2;
            // The filter skips every header when no columns exist, which happens when the value
            // list is empty.
            foreach (KeyValuePair<string, bool> header in parameterHeadersVisibility.Where(header => gvParameterValues.Columns.Count != 0))
            {
                gvParameterValues.Columns[offset].Visible = header.Value;
                offset++;
            }

            // A sort the user picked is reapplied by column index and order. The default sort
            // below is used only when there was none.
            if (sortedColumn != null)
            {
                gvParameterValues.Sort(gvParameterValues.Columns[sortedColumnIndex], sortedOrder == SortOrder.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending);
                return;
            }

            if(parameterHeadersVisibility.Count(a => a.Value == true) != 0)
            {
                int index;
                if (parameterHeadersVisibility.ContainsKey(DefaultSortByAttribute) && parameterHeadersVisibility[DefaultSortByAttribute])
                {
                    // Counts the headers before "name" to get its position. For {code, name,
                    // date}, the index is 1, so it sorts column 3.
                    index = parameterHeadersVisibility.TakeWhile(vv => !vv.Key.Equals(DefaultSortByAttribute)).Count();
                }
                else
                {
                    // Without a visible "name", the first visible header is used. For {code:false,
                    // desc:true}, the index is 1, so it sorts column 3.
                    index = parameterHeadersVisibility.TakeWhile(vv => vv.Value == false).Count();
                }
                // Adds 2 to skip the hidden id and check box columns. SortOrder.None is treated as
                // ascending.
                gvParameterValues.Sort(gvParameterValues.Columns[index + 2], sortedOrder == SortOrder.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending);
            }
            
        }       

        private void PopulateDataGridView()
        {
            // The sort state is read before the rows are cleared so it can be reapplied to the new
            // rows.
            DataGridViewColumn sortedColumn = this.gvParameters.SortedColumn;
            SortOrder sortOrder = this.gvParameters.SortOrder;

            gvParameters.Rows.Clear();
            int selectRow = 0;
            if (parametersTagsList == null || parametersTagsList.Count == 0)
            {
                return;
            }

            foreach (ParameterTag tag in parametersTagsList)
            {
                gvParameters.Rows.Add(new string[]
                {
                    tag.TagIndex.ToString(),
                    tag.Parameters[TagDefinitionOptionType.ParameterName].ToString(),
                    GetSelectedParameterValue(tag.Parameters[TagDefinitionOptionType.SelectedParametersList].ToString(), tag.Parameters[TagDefinitionOptionType.ColumnProperties].ToString())
                });
               // Records where the edited tag's row was added. A later sort moves it, so it is
               // looked up again by id.
               if(tag.TagIndex == currentEditedTag.TagIndex)
                {
                    selectRow = gvParameters.Rows.Count - 1;
                }
            }

            if (sortedColumn != null)
            {
                gvParameters.Sort(gvParameters.Columns[sortedColumn.Index], (sortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                foreach (DataGridViewRow row in gvParameters.Rows)
                {
                    if (row.Cells[0].Value.ToString() == currentEditedTag.TagIndex.ToString())
                    {
                        selectRow = row.Index;
                    }
                }
            }
            
            // Highlights the edited tag's row. It falls back to row 0 if no row matched the edited
            // tag's index.
            gvParameters.Rows[selectRow].Selected = true;
        }

        private void SelectParameter()
        {
            if (currentEditedTag == null)
            {
                return;
            }
            ParametersController controller = new ParametersController();
            currentTagValuesSpace = new List<GenericObject>();
            parameterHeadersVisibility = new Dictionary<string, bool>();
            

            // Header names are trimmed and duplicates merged, so "name, name ,id" gives two
            // headers. All start out hidden until objects show those properties.
            foreach (var head in currentEditedTag.Parameters[TagDefinitionOptionType.ColumnProperties].ToString().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).GroupBy(p => p.Trim()))
            {
                parameterHeadersVisibility.Add(head.Key, false);
            }

            // A dependent tag's query also receives the tags whose name matches the one it depends
            // on. If DependsOn returns null, the value list stays empty.
            if (!currentEditedTag.IsDependent)
            {
                currentTagValuesSpace.AddRange(controller.GetQueriedObjects(currentEditedTag.Parameters[TagDefinitionOptionType.Query].ToString(), currentEditedTag.Parameters[TagDefinitionOptionType.ColumnProperties].ToString()));
            }
            else
            {
                string dependentParameterName = currentEditedTag.DependsOn();
                if (dependentParameterName != null)
                {
                    IEnumerable<ParameterTag> possibleParam = parametersTagsList.Where(param => param.Parameters[TagDefinitionOptionType.ParameterName].ToString() == dependentParameterName);
                    currentTagValuesSpace.AddRange(controller.GetQueriedObjects(currentEditedTag.Parameters[TagDefinitionOptionType.Query].ToString(), currentEditedTag.Parameters[TagDefinitionOptionType.ColumnProperties].ToString(), possibleParam.ToList()));
                }
            }

            // Saved ids are trimmed before being compared with each ObjectId. With no saved list,
            // each object keeps the IsSelected value the controller returned.
            if (!string.IsNullOrEmpty(currentEditedTag.Parameters[TagDefinitionOptionType.SelectedParametersList].ToString()))
            {
                foreach (GenericObject genericObject in currentTagValuesSpace)
                {
                    genericObject.IsSelected = currentEditedTag.Parameters[TagDefinitionOptionType.SelectedParametersList].ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Contains(genericObject.ObjectId);
                }
            }            

            lblDescription.Text = currentEditedTag.Parameters[TagDefinitionOptionType.Description].ToString();

            // Passing no sorted column makes the lower grid use the default sort after switching
            // tags.
            PopulateDataGridValuesView(null, System.Windows.Forms.SortOrder.Ascending);
        }


        private void GvParameters_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            // Matches the clicked row through its hidden id cell. If no tag matches, the previous
            // tag stays edited but its values are still reloaded.
            foreach (ParameterTag parameterTag in parametersTagsList)
            {
                if (gvParameters.Rows[e.RowIndex].Cells[0].Value.ToString() == parameterTag.TagIndex.ToString())
                {
                    this.currentEditedTag = parameterTag;
                    break;
                }
            }

            SelectParameter();
        }

       

        private void gvParameterValues_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            // Cells are compared as strings with String.Compare, so numbers sort as text, for
            // example "10" before "9".
            e.SortResult = String.Compare(e.CellValue1.ToString(), e.CellValue2.ToString());
            if (e.SortResult == 0)
            {
                // Equal cells are ordered by their hidden ObjectId strings, so rows with the same
                // value keep a steady order between rebuilds.
                e.SortResult = String.Compare(gvParameterValues.Rows[e.RowIndex1].Cells[0].Value.ToString(), gvParameterValues.Rows[e.RowIndex2].Cells[0].Value.ToString());
            }
            e.Handled = true;
        }
    }
}
