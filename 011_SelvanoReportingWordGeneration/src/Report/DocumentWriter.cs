using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;
using Syncfusion.DocToPDFConverter;

namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
	/// Output document writer
	/// </summary>
	public class DocumentWriter : IDocumentWriter
	{
		/// <summary>
		/// Temporary saved document locations
		/// </summary>
		private readonly Stack<DocumentLocation> documentLocations;

		/// <summary>
		/// Saved output file name
		/// </summary>
		private readonly string targetFileName;

		/// <summary>
		/// Output document
		/// </summary>
		private WordDocument document;

		/// <summary>
		/// The current section
		/// </summary>
		private WSection currentSection;

		/// <summary>
		/// The current paragraph
		/// </summary>
		private IWParagraph currentParagraph;

		/// <summary>
		/// The current table
		/// </summary>
		private IWTable currentTable;

		/// <summary>
		/// The current table row
		/// </summary>
		private WTableRow currentTableRow;

		/// <summary>
		/// The current table cell
		/// </summary>
		private WTableCell currentTableCell;

		/// <summary>
		/// The current paragraphs
		/// </summary>
		private IWParagraphCollection currentParagraphs;

		/// <summary>
		/// The current tables
		/// </summary>
		private IWTableCollection currentTables;

		/// <summary>
		/// Current cell inside row index
		/// </summary>
		private int currentCellIndex;

		/// <summary>
		/// The processing format
		/// </summary>
		private FormatType processingFormat;

		/// <summary>
		/// Gets the publish mode.
		/// </summary>
		public bool PublishMode { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether is next paragraph ignored when reference is removed from tag pattern.
		/// </summary>
		public bool IgnoreEmptyParagraphs { get; set; }

		/// <summary>
		/// Writer's constructor.
		/// </summary>
		/// <param name="includeTagsInDocument">if set to <c>true</c> [include tags in document].</param>
		/// <param name="fileName">The file name.</param>
		public DocumentWriter(bool includeTagsInDocument, string fileName)
		{
			// Publish mode is the opposite of keeping tag comments in the output.
			this.PublishMode = !includeTagsInDocument;
			this.targetFileName = fileName;
			this.documentLocations = new Stack<DocumentLocation>();
		}

		/// <summary>
		/// Initialize writer with source.
		/// </summary>
		/// <param name="sourceDocument">The source document.</param>
		/// <param name="format">Format type to used processing</param>
		public void Initialize(IWordDocument sourceDocument, FormatType format)
		{
			this.processingFormat = format;
			// The output starts as an empty document; only the title is carried over from the
			// source.
			this.document = new WordDocument();
			if (sourceDocument.BuiltinDocumentProperties.Title != null)
			{
                this.document.BuiltinDocumentProperties.Title = sourceDocument.BuiltinDocumentProperties.Title;
			}
		}

		/// <summary>
		/// Initialize document with one section.
		/// </summary>
		/// <param name="importSection">The import section.</param>
		public void InitSection(IWSection importSection)
		{
			// The section is imported with its content, which is then emptied so only its layout
			// and settings remain.
			this.document.ImportSection(importSection);

			// better to take the last copied section, Because Count doesn't decrease.
			WSection lastSection = this.document.Sections.LastItem as WSection;
			// Removing at index 0 until the count is zero empties the collection regardless of how
			// removal shifts items.
			while (lastSection.Paragraphs.Count > 0)
			{
				lastSection.Paragraphs.RemoveAt(0);
			}

			while (lastSection.Tables.Count > 0)
			{
				((WTableCollection)lastSection.Tables).RemoveAt(0);
			}

			// Calling ActivateSection to update Paragraphs and Tables references 
			this.ActivateSection(this.document.Sections.IndexOf(lastSection));
		}

		/// <summary>
		/// Save current document to file
		/// </summary>
		public void Save()
		{
			// The pending paragraph would be lost if it were not added before saving.
			this.SaveCurrentParagraph();
			this.document.Save(this.targetFileName, this.processingFormat);
		}

        public MemoryStream SaveToStream(ReportFormat outputFormat)
        {
            SaveCurrentParagraph();
            
            if (outputFormat == ReportFormat.Pdf)
            {
                // PDF output converts the in-memory document; the returned stream is rewound to
                // the start.
                PdfDocument outPdfDocument = new DocToPDFConverter().ConvertToPDF(document);
                MemoryStream memoryStream = new MemoryStream();
                outPdfDocument.Save(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
                return memoryStream;
            }

            MemoryStream outputMemoryStream = new MemoryStream();
            document.Save(outputMemoryStream, processingFormat);
            // The stream is rewound and left open, so the caller can read it from the start.
            outputMemoryStream.Seek(0, SeekOrigin.Begin);
            return outputMemoryStream;
        }

		/// <summary>
		/// Activate section by index
		/// </summary>
		/// <param name="sectionIndex">Index of the section.</param>
		public void ActivateSection(int sectionIndex)
		{
			if (this.document == null)
			{
				throw new System.InvalidOperationException("Writer is not initialized!");
			}

			// Valid indexes run from 0 to Sections.Count - 1.
			if (this.document.Sections.Count <= sectionIndex || sectionIndex < 0)
			{
				throw new System.ArgumentOutOfRangeException("sectionIndex");
			}

			this.currentSection = this.document.Sections[sectionIndex];
			this.currentParagraphs = this.currentSection.Paragraphs;
			this.currentTables = this.currentSection.Tables;
		}

		/// <summary>
		/// Adds new paragraph to current document
		/// </summary>
		/// <param name="paragraph">New paragraph</param>
		public void AddParagraph(IWParagraph paragraph)
		{
			// The previous paragraph is committed first, because only one paragraph is pending at
			// a time.
			this.SaveCurrentParagraph();
			// The clone keeps the template paragraph's formatting but starts without items and
			// with no spacing after it.
			WParagraph newParagraph = (WParagraph)paragraph.Clone();
			newParagraph.ParagraphFormat.AfterSpacing = 0;
			newParagraph.Items.Clear();
			this.currentParagraph = newParagraph;
		}

		/// <summary>
		/// Adds a paragraph item (text, picture or comment etc.).
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="createClone">if set to <c>true</c> [create clone].</param>
		public void AddParagraphItem(IParagraphItem item, bool createClone)
		{
			IEntity newItem = createClone ? item.Clone() : item;
			// Throws if no paragraph is pending, for example right after AddTableCell.
			this.currentParagraph.Items.Add(newItem);
		}

		/// <summary>
		/// Add one table to current output document.
		/// </summary>
		/// <param name="table">Table to add</param>
		public void PushTable(IWTable table)
		{
			// Pending text must be committed before the table so document order matches the
			// template.
			this.SaveCurrentParagraph();

			// Create new table, copy removes all rows because rows are processed separately
			IWTable newTable = (IWTable)table.Clone();
			// Rows are removed because AddTableRow and AddTableCell rebuild them one by one.
			newTable.Rows.Clear();

			// The table is added before its format is copied, so the copied values are set on the
			// added instance.
			this.currentTables.Add(newTable);
			newTable.IndentFromLeft = table.IndentFromLeft;
			newTable.TableFormat.BackColor = table.TableFormat.BackColor;
			newTable.TableFormat.Bidi = table.TableFormat.Bidi;
			newTable.TableFormat.CellSpacing = table.TableFormat.CellSpacing;
			newTable.TableFormat.HorizontalAlignment = table.TableFormat.HorizontalAlignment;
			newTable.TableFormat.IsAutoResized = table.TableFormat.IsAutoResized;
			newTable.TableFormat.IsBreakAcrossPages = table.TableFormat.IsBreakAcrossPages;
			newTable.TableFormat.LeftIndent = table.TableFormat.LeftIndent;

			// Save current document location
			DocumentLocation loc = new DocumentLocation { CellIndex = this.currentCellIndex, Cell = this.currentTableCell, Row = this.currentTableRow, Table = this.currentTable, Paragraphs = this.currentParagraphs, Tables = this.currentTables };
			// Locations nest like a stack, so tables within cells restore the outer cell on
			// PopTable.
			this.documentLocations.Push(loc);

			// Clear current locations.
			this.currentTable = newTable;
			this.currentTableRow = null;
			this.currentTableCell = null;
		}

		/// <summary>
		/// Restore preview location saved to stack by PushTable
		/// </summary>
		public void PopTable()
		{
			this.SaveCurrentParagraph();

			// Clear table location
			this.currentTableCell = null;
			this.currentTableRow = null;
			this.currentTable = null;

			// With nothing pushed, the writer stays outside any table.
			if (this.documentLocations.Count <= 0)
			{
				return;
			}

			// Restore values to processing variables
			DocumentLocation loc = this.documentLocations.Pop();
			this.currentTable = loc.Table;
			this.currentTables = loc.Tables;
			this.currentParagraphs = loc.Paragraphs;
			this.currentTable = loc.Table;
			this.currentTableRow = loc.Row;
			this.currentTableCell = loc.Cell;
			this.currentCellIndex = loc.CellIndex;
		}

		/// <summary>
		/// Add row to current output table.
		/// </summary>
		/// <param name="row">Row to add</param>
		public void AddTableRow(WTableRow row)
		{
			// Reset cell index
			this.currentCellIndex = 0;

			// Add new table row and copy properties
			this.currentTableRow = this.currentTable.AddRow();
			// Cells are cleared so AddTableCell adds them with the template widths and formatting.
			this.currentTableRow.Cells.Clear();
			this.currentTableRow.IsHeader = row.IsHeader;
			this.currentTableRow.HeightType = row.HeightType;
			this.currentTableRow.Height = row.Height;
			this.currentTableRow.RowFormat.BackColor = row.RowFormat.BackColor;
			this.currentTableRow.RowFormat.Bidi = row.RowFormat.Bidi;
			this.currentTableRow.RowFormat.CellSpacing = row.RowFormat.CellSpacing;
			this.currentTableRow.RowFormat.HorizontalAlignment = row.RowFormat.HorizontalAlignment;
			this.currentTableRow.RowFormat.IsAutoResized = row.RowFormat.IsAutoResized;
			this.currentTableRow.RowFormat.IsBreakAcrossPages = row.RowFormat.IsBreakAcrossPages;
			this.currentTableRow.RowFormat.LeftIndent = row.RowFormat.LeftIndent;
		}

		/// <summary>
		/// Add cell to current table row
		/// </summary>
		/// <param name="cell">Cell to add</param>
		/// <param name="merge">Horizontal merge operation (none, start or continue)</param>
		public void AddTableCell(WTableCell cell, CellMerge merge)
		{
			this.SaveCurrentParagraph();

			// There is no processing paragraph
			this.currentParagraph = null;

			// If cell index is estimated by number of cells inside row then this is takes regardless of the horizontal merge operation done
			this.currentTableCell = this.currentCellIndex >= this.currentTableRow.Cells.Count ? this.currentTableRow.AddCell(true) : this.currentTableRow.Cells[this.currentCellIndex];
			this.currentCellIndex++;

			// Do not change target location when horizontal merge is continued
			if (merge != CellMerge.Continue)
			{
				this.currentTables = this.currentTableCell.Tables;
				this.currentParagraphs = this.currentTableCell.Paragraphs;
			}

			this.currentTableCell.Width = cell.Width;
			this.currentTableCell.CellFormat.BackColor = cell.CellFormat.BackColor;
			this.currentTableCell.CellFormat.FitText = cell.CellFormat.FitText;
			// The merge value comes from the parameter, not from the source cell.
			this.currentTableCell.CellFormat.HorizontalMerge = merge;
			this.currentTableCell.CellFormat.SamePaddingsAsTable = cell.CellFormat.SamePaddingsAsTable;
			this.currentTableCell.CellFormat.TextDirection = cell.CellFormat.TextDirection;
			this.currentTableCell.CellFormat.TextWrap = cell.CellFormat.TextWrap;
			this.currentTableCell.CellFormat.VerticalAlignment = cell.CellFormat.VerticalAlignment;
			this.currentTableCell.CellFormat.VerticalMerge = cell.CellFormat.VerticalMerge;
			CopyBorders(this.currentTableCell.CellFormat.Borders, cell.CellFormat.Borders);
		}

		/// <summary>
		/// Inserts the processing result to tag location.
		/// </summary>
		/// <param name="currentScope">The current scope.</param>
		/// <param name="tagResult">Processing result</param>
		/// <param name="tagInfo">The document tag info.</param>
		/// <param name="currentItem">Current paragraph Item in place where comment tag item is added</param>
		/// <param name="parameters">Processed parameters</param>
		public void HandleValueResult(IExecutionScope currentScope, ITagResult tagResult, DocumentTagInfo tagInfo, IParagraphItem currentItem, List<ParameterData> parameters)
		{
			// Copy original comment tag to output file
			WComment tagComment = (WComment)tagInfo.OriginalComment.Clone();

			// Outside publish mode the comment text becomes the tag definition with variables
			// filled in.
			if (!PublishMode && tagComment.TextBody.LastParagraph != null)
			{
				string tagDefinitionText = tagInfo.Tag.TagDefinition;
				// A leading vertical tab character (\x000B) is dropped before the text is written
				// back.
				if (tagDefinitionText.StartsWith("\x000B"))
					tagDefinitionText = tagDefinitionText.Remove(0, 1);
				//Save original tag to comment.
				tagComment.TextBody.LastParagraph.Text = TagParser.ReplaceVariableReferenceWithValue(tagDefinitionText, currentScope, parameters);
			}

			// Process result
			switch (tagResult.ResultType)
			{
				case TagResultValueType.Text:

					// Text is written to document after target comment tag
					if (!PublishMode)
					{
						// Take comment first
						this.AddParagraphItem(tagComment, false);
					}

					// Insert processing result
					this.InsertTextTagValue(tagResult, tagComment, tagInfo.TextFormat);
					break;

				case TagResultValueType.Image:
					{
						// Take comment and inserted picture first
						IWPicture pic = InsertImageTagValue(tagResult, currentItem);
						// Null here means no image, or that the picture was already appended
						// directly.
						if (pic != null)
						{
							this.AddParagraphItem(pic, false);
						}

						if (!PublishMode)
						{
							this.AddParagraphItem(tagComment, false);
						}
					}

					break;

				case TagResultValueType.TabularData:
					{
						// Tables are inserted with no comment, in both modes.
						this.InsertTable(tagResult);
					}

					break;
			}
		}

		/// <summary>
		/// Copies the borders from source object to target.
		/// </summary>
		/// <param name="targetBorders">The target borders.</param>
		/// <param name="sourceBorders">The source borders.</param>
		private static void CopyBorders(Borders targetBorders, Borders sourceBorders)
		{
			CopyBorderProperties(targetBorders.Bottom, sourceBorders.Bottom);
			CopyBorderProperties(targetBorders.Left, sourceBorders.Left);
			CopyBorderProperties(targetBorders.Right, sourceBorders.Right);
			CopyBorderProperties(targetBorders.Top, sourceBorders.Top);
		}

		/// <summary>
		/// Copies the border properties.
		/// </summary>
		/// <param name="targetBorder">The target border.</param>
		/// <param name="sourceBorder">The source border.</param>
		private static void CopyBorderProperties(Border targetBorder, Border sourceBorder)
		{
			targetBorder.BorderType = sourceBorder.BorderType;
			targetBorder.LineWidth = sourceBorder.LineWidth;
			targetBorder.Space = sourceBorder.Space;
			targetBorder.Shadow = sourceBorder.Shadow;
		}

		/// <summary>
		/// Inserts the image tag value.
		/// </summary>
		/// <param name="tagResult">The tag result.</param>
		/// <param name="currentParagraphItem">The tag to insert result into.</param>
		/// <returns>Inserted picture</returns>
		private IWPicture InsertImageTagValue(ITagResult tagResult, IEntity currentParagraphItem)
		{
			if (tagResult == null || tagResult.ResultImage == null)
			{
				return null;
			}

			// New image size should be relative to actual image size. Widths are always in 100% scale value.
			WPicture scaledWidthPicture = currentParagraphItem as WPicture ?? currentParagraphItem.NextSibling as WPicture;

			// If tag source picture is found then its width must be taken
			IWPicture newPicture;
			if (scaledWidthPicture != null)
			{
				// Clone object to do not modify original picture
				newPicture = (WPicture)scaledWidthPicture.Clone();
				// Displayed size is the raw size times the percentage scale; for example, width
				// 200 at scale 50 gives 100.
				float originalWidth = scaledWidthPicture.Width * scaledWidthPicture.WidthScale / 100f;
				float originalHeight = scaledWidthPicture.Height * scaledWidthPicture.HeightScale / 100f;
				newPicture.LoadImage(tagResult.ResultImage);

				// Calculate size limits
				float scaleWidth = System.Math.Min(originalWidth / newPicture.Width, 1); // when relative scale is greater than one then value must be truncated to 1 (100%)
				float scaleHeight = System.Math.Min(originalHeight / newPicture.Height, 1); // when relative scale is greater than one then value must be truncated to 1 (100%)
				// The smaller ratio keeps the aspect ratio and never enlarges: a 100x50 box and a
				// 400x100 image give min(0.25, 0.5) = 25%.
				float scale = System.Math.Min(scaleWidth, scaleHeight) * 100;

				// Set new scale values
				newPicture.WidthScale = scale;
				newPicture.HeightScale = scale;
			}
			else
			{
				// New picture is just appended to paragraph
				this.currentParagraph.AppendPicture(tagResult.ResultImage);
				newPicture = null;
			}

			return newPicture;
		}

		/// <summary>
		/// Inserts an table.
		/// </summary>
		/// <param name="tagResult">The tag result.</param>
		private void InsertTable(ITagResult tagResult)
		{
			// Get result and check tableData
			ITableData tableData = tagResult.ResultTableData;
			if (tableData == null)
			{
				// no way to add empty table
				return;
			}

			// Create new table
			IWTable newTable;
			double maxWidth;
			// Inside a cell the width limit is the cell width; otherwise it is the page's usable
			// width.
			if (this.currentTableCell != null)
			{
				newTable = this.currentTableCell.AddTable();
				maxWidth = this.currentTableCell.Width;
			}
			else
			{
				newTable = this.currentSection.AddTable();
				maxWidth = (double)this.currentSection.PageSetup.ClientWidth;
			}

			WTableRow headerRow = newTable.AddRow();
			headerRow.IsHeader = true;
			// Widths are floored to whole units; for example, 500 / 3 gives 166 per column. A
			// ColumnCount of 0 divides by zero and gives infinity.
			double columnWidth = System.Math.Floor(maxWidth / tableData.ColumnCount);
			// Add header cells
			foreach (string cap in tableData.ColumnCaptions)
			{
				// The header gets one cell for each caption, which can differ from ColumnCount.
				WTableCell cell = headerRow.AddCell();

				// Left indent is usually to big when used inside table
				IWParagraph par = cell.AddParagraph();
				par.ParagraphFormat.LeftIndent = 0;

				// Set captions to header row
				par.AppendText(cap);
				cell.Width = (float)columnWidth;
			}

			// Add data rows
			for (int row = 0; row < tableData.RowCount; row++)
			{
				WTableRow newRow = newTable.AddRow();
				for (int col = 0; col < tableData.ColumnCount; col++)
				{
					// Left indent is usually to big when used inside table
					IWParagraph par = newRow.Cells[col].AddParagraph();
                    par.ParagraphFormat.LeftIndent = 0;
					// Null cell data is written as empty text.
					par.AppendText(tableData.GetTableCellData(row, col) ?? string.Empty);
				}
			}
		}

		/// <summary>
		/// Inserts the text tag value.
		/// </summary>
		/// <param name="tagResult">The tag result.</param>
		/// <param name="comment">The comment.</param>
		/// <param name="textFormat">The text format.</param>
		private void InsertTextTagValue(ITagResult tagResult, WComment comment, WCharacterFormat textFormat)
		{
			// Get processing result. Use empty string when result is not set. This shows that processing is somehow failed
			string toInsert = PublishMode ? string.Empty : "-";
			if (!string.IsNullOrEmpty(tagResult.ResultText))
			{
				DateTime dateToInsert;
                if (DateTime.TryParseExact(tagResult.ResultText, "o", null, System.Globalization.DateTimeStyles.RoundtripKind, out dateToInsert) 
					|| DateTime.TryParseExact(tagResult.ResultText + ".0000000", "o", null, System.Globalization.DateTimeStyles.RoundtripKind, out dateToInsert)) // SELVANO-33652: for backward compatibility, if length of milliseconds value less than 7
				{
					toInsert = dateToInsert.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
				}
				else
				{
					toInsert = tagResult.ResultText;
				}
			}

			if (PublishMode)
			{
				// In publish mode text is added to end of current paragraph. Also formatting is applied if it has been defined to text tag
				IWTextRange appendedText = this.currentParagraph.AppendText(toInsert);
				if (textFormat != null)
				{
					appendedText.ApplyCharacterFormat(textFormat);
				}
			}
			else
			{
				// In Debug mode current comment content is replaced with generated result text
				comment.ReplaceCommentedItems(toInsert);
			}
		}

		/// <summary>
		/// Saves the current paragraph.
		/// </summary>
		public void SaveCurrentParagraph()
		{
			if (this.currentParagraph != null)
			{
				// An empty paragraph is dropped only while IgnoreEmptyParagraphs is set.
				if (this.currentParagraph.Items.Count > 0 || !this.IgnoreEmptyParagraphs)
				{
					this.currentParagraphs.Add(this.currentParagraph);
					this.currentParagraph = null;
					return;
				}
			}

			// Reset ignore empty paragraph value
			if (this.IgnoreEmptyParagraphs)
			{
				// The flag applies only once: it is reset when an empty paragraph is dropped, or
				// when there is no pending paragraph.
				this.IgnoreEmptyParagraphs = false;
			}

			this.currentParagraph = null;
		}

		/// <summary>
		/// Temporary information for saved document locations
		/// </summary>
		private class DocumentLocation
		{
			/// <summary>
			/// Gets or sets the tables.
			/// </summary>
			/// <value>The tables.</value>
			internal IWTableCollection Tables { get; set; }

			/// <summary>
			/// Gets or sets the paragraphs.
			/// </summary>
			/// <value>The paragraphs.</value>
			internal IWParagraphCollection Paragraphs { get; set; }

			/// <summary>
			/// Gets or sets the table.
			/// </summary>
			/// <value>The table.</value>
			internal IWTable Table { get; set; }

			/// <summary>
			/// Gets or sets the row.
			/// </summary>
			/// <value>The row.</value>
			internal WTableRow Row { get; set; }

			/// <summary>
			/// Gets or sets the cell.
			/// </summary>
			/// <value>The cell.</value>
			internal WTableCell Cell { get; set; }

			/// <summary>
			/// Gets or sets the index of the cell.
			/// </summary>
			/// <value>The index of the cell.</value>
			internal int CellIndex { get; set; }
		}
	}
}
