/*
 * Walks a Word template item by item, copying ordinary content into an IDocumentWriter and
 * handling tag comments with an ITagEvaluator. EvaluateTemplate sets the writer and evaluator,
 * sizes the progress total, initializes the writer, evaluates the sections and saves the result.
 * Loops work by rewinding: ScopeOpen pushes its position onto storedLocations, NextIteration jumps
 * back there and ScopeClose pops it. The section is passed by reference because traversal can
 * cross into later sections or jump back to a loop's section. Progress reaches the listener
 * through one shared status object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    public class TemplateReader : ITemplateReader
    {
        /// <summary>
        /// Writer and evaluator are set only by EvaluateTemplate, so the private methods depend on
        /// it having been called first.
        /// </summary>
        public TemplateReader( IReportProcessListener listener, FormatType templateFormat, ReportFormat outputFormat )
        {
            storedLocations = new Stack<SectionParagraphPair>();
            this.templateFormat = templateFormat;
            this.outputFormat = outputFormat;
            processListener = listener;
            status = new ReportGenerationStatus();
            logger = SingletonKernel.Instance.Components.Get<ILoggerFactory>().GetLogger( GetType() );
        }

        public MemoryStream EvaluateTemplate( WordDocument templateFile, IDocumentWriter documentWriter, ITagEvaluator tagEvaluator )
        {
            writer = documentWriter;
            evaluator = tagEvaluator;
            // The total is 1 plus each section's paragraph and table counts. For sections with 3
            // paragraphs and 1 table, then 2 paragraphs, it is 1 + 4 + 2 = 7.
            status.CompleteProcessMaximum = 1;
            foreach ( IWSection section in templateFile.Sections )
            {
                status.CompleteProcessMaximum += section.Paragraphs.Count + section.Tables.Count;
            }
            processListener.ProcessUpdated( status );

            // The writer is initialized from the template before any section is sent to it.
            documentWriter.Initialize( templateFile, templateFormat );
            EvaluateSections( templateFile );
            return documentWriter.SaveToStream( outputFormat );
        }

        /// <summary>
        /// Same steps as the stream overload, but the template is opened read-only from a file and
        /// the writer saves to its own target.
        /// </summary>
        public void EvaluateTemplate( string templateFileName, IDocumentWriter documentWriter, ITagEvaluator tagEvaluator )
        {
            writer = documentWriter;
            evaluator = tagEvaluator;

            WordDocument templateFile = new WordDocument();
            templateFile.OpenReadOnly( templateFileName, templateFormat );

            status.CompleteProcessMaximum = 1;
            foreach ( IWSection section in templateFile.Sections )
            {
                status.CompleteProcessMaximum += section.Paragraphs.Count + section.Tables.Count;
            }
            processListener.ProcessUpdated( status );
            documentWriter.Initialize( templateFile, templateFormat );
            EvaluateSections( templateFile );
            documentWriter.Save();
        }

        /// <summary>
        /// Returns the next sibling that is a paragraph, skipping tables and other entities.
        /// Returns null at the end of the body, so it never leaves the current body.
        /// </summary>
        private static WParagraph GetNextParagraph( WParagraph startParagraph )
        {
            WParagraph p = null;
            IEntity next = startParagraph.NextSibling;
            while ( next != null )
            {
                p = next as WParagraph;
                if ( p != null )
                {
                    break;
                }
                next = next.NextSibling;
            }
            return p;
        }

        /// <summary>
        /// Runs after EvaluateParagraph's switch has already changed loopNestingCount. That is why
        /// the outermost ScopeOpen is seen at 1 and its ScopeClose at 0.
        /// </summary>
        private void UpdateTagProgress( ITagResult tagResult )
        {
            if ( tagResult == null )
            {
                return;
            }

            // Only the outermost loop drives loop progress: ScopeClose counts when nesting has already
            // dropped back to 0, and ScopeOpen or NextIteration count at nesting 1. Inner loops are
            // ignored.
            bool updateCurrent = loopNestingCount == 0 && tagResult.ExecutionResult == TagExecutionResult.ScopeClose;

            if ( !( ( loopNestingCount == 1 && ( tagResult.ExecutionResult == TagExecutionResult.ScopeOpen || tagResult.ExecutionResult == TagExecutionResult.NextIteration ) ) ||
                  updateCurrent ) )
            {
                return;
            }

            // Example: IterationsLeft 3 gives a maximum of 5 and a status of 1. Three
            // NextIteration results and the ScopeClose would then raise the status to 5.
            if ( tagResult.ExecutionResult == TagExecutionResult.ScopeOpen )
            {
                int iterations = evaluator.TagExecutionEngine.IterationsLeft;
                status.CurrentLoopMaximum = iterations + 2;
                status.CurrentLoopStatus = 1;
            }
            else if ( tagResult.ExecutionResult == TagExecutionResult.ScopeClose || tagResult.ExecutionResult == TagExecutionResult.NextIteration )
            {
                // Capped at the maximum, so extra NextIteration or ScopeClose results cannot push progress
                // past 100%.
                status.CurrentLoopStatus = Math.Min( status.CurrentLoopStatus + 1, status.CurrentLoopMaximum );
            }
        }

        /// <summary>
        /// Sections with an empty body are skipped. The next section comes from currentSection
        /// rather than templateSection, because evaluation may have moved currentSection forward
        /// while crossing sections. Sections consumed that way are not evaluated twice.
        /// </summary>
        private void EvaluateSections( WordDocument templateDocument )
        {
            IEntity templateSection = templateDocument.Sections.FirstItem;
            while ( templateSection != null )
            {
                IWSection currentSection = templateSection as IWSection;

                if ( currentSection.Body != null && currentSection.Body.ChildEntities != null && currentSection.Body.ChildEntities.Count >= 1 )
                {
                    // The previous section's pending paragraph stays in that section.
                    this.writer.SaveCurrentParagraph();
                    this.writer.InitSection( currentSection );
                    this.EvaluateEntities( currentSection.Body.ChildEntities, true, ref currentSection );
                }

                templateSection = currentSection.NextSibling;
            }
        }

        /// <summary>
        /// Tables are evaluated whole and the walk continues after them. For a paragraph,
        /// EvaluateParagraph returns where to continue: the next sibling when the paragraph is
        /// empty, otherwise null. Null is returned because its item loop already runs on through
        /// the following paragraphs and tables, and through sections when checkNextSection is true.
        /// Bookmark starts and other entity types are skipped and not sent to the writer.
        /// </summary>
        private void EvaluateEntities( IEntityCollectionBase entities, bool checkNextSection, ref IWSection currentSection )
        {
            IEntity entity = entities[0];

            while ( entity != null )
            {
                if ( entity.EntityType == EntityType.Table )
                {
                    this.EvaluateTable( entity as IWTable, ref currentSection );
                    entity = entity.NextSibling;
                }
                else if ( entity.EntityType == EntityType.Paragraph )
                {
                    entity = this.EvaluateParagraph( entity as IWParagraph, checkNextSection, ref currentSection );
                }
                else if ( entity.EntityType == EntityType.BookmarkStart )
                {
                    entity = entity.NextSibling;
                }
                else
                {
                    entity = entity.NextSibling;
                }
            }
        }

        /// <summary>
        /// Sends the paragraph to the writer, then walks items from its first one onward.
        /// GetNextParagraphItem carries the walk into later paragraphs, tables and, when allowed,
        /// sections, updating currentSection. The loop stops when items run out or the listener
        /// reports a pending cancel.
        /// </summary>
        private IEntity EvaluateParagraph( IWParagraph paragraph, bool checkNextSection, ref IWSection currentSection )
        {
            writer.AddParagraph( paragraph );

            if ( paragraph.Items == null || paragraph.Items.Count <= 0 )
            {
                return paragraph.NextSibling;
            }

            for ( IParagraphItem currentItem = paragraph.Items[0]; currentItem != null && !processListener.IsCancelPending;
                  currentItem = GetNextParagraphItem( currentItem, checkNextSection, ref currentSection ) )
            {   
                UpdateProcess( currentSection, currentItem );
                
                DocumentTagInfo tagInfo;
                ITagResult tagResult = evaluator.Evaluate( currentItem, out tagInfo );
                
                // Items without a tag are copied unchanged and progress is reported.
                if ( tagInfo == null || tagResult == null )
                {
                    writer.AddParagraphItem( currentItem, true );
                    processListener.ProcessUpdated( status );
                    continue;
                }

                // Every control result suppresses empty paragraphs. Only Value and Failed keep
                // them, so the paragraphs that held loop tags leave no blank lines behind.
                writer.IgnoreEmptyParagraphs = tagResult.ExecutionResult == TagExecutionResult.ScopeOpen ||
                                               tagResult.ExecutionResult == TagExecutionResult.ScopeClose ||
                                               tagResult.ExecutionResult == TagExecutionResult.Parameter ||
                                               tagResult.ExecutionResult == TagExecutionResult.NextIteration ||
                                               tagResult.ExecutionResult == TagExecutionResult.EmptyResult;

                // Most cases set currentItem to the tag's comment, so the next step resumes after
                // the comment and the items of the commented range are not copied. For Value, the
                // writer first emits the tag's result in their place.
                switch ( tagResult.ExecutionResult )
                {
                    case TagExecutionResult.Value:
                        writer.HandleValueResult( evaluator.TagExecutionEngine.CurrentScope, tagResult, tagInfo, currentItem, evaluator.TagExecutionEngine.Parameters );
                        currentItem = tagInfo.OriginalComment;
                        break;

                    case TagExecutionResult.Parameter:
                        currentItem = tagInfo.OriginalComment;
                        break;

                    case TagExecutionResult.ScopeOpen:
                        // The loop start is pushed with its section. NextIteration peeks at it to
                        // jump back, and ScopeClose pops it.
                        storedLocations.Push( new SectionParagraphPair( tagInfo.OriginalComment, currentSection ) );
                        currentItem = tagInfo.OriginalComment;
                        loopNestingCount++;
                        break;

                    case TagExecutionResult.ScopeClose:
                        storedLocations.Pop();
                        currentItem = tagInfo.OriginalComment;
                        loopNestingCount--;
                        break;

                    // Requires a prior ScopeOpen, since Peek on an empty stack throws. Jumping to
                    // the stored ForEach comment makes the next step continue with the first item
                    // after it. When the loop began in another section, the writer is switched to
                    // that section first.
                    case TagExecutionResult.NextIteration:
                        var loopStart = storedLocations.Peek();

                        if ( currentSection != loopStart.Section )
                        {
                            writer.InitSection( loopStart.Section );
                        }
                        currentItem = loopStart.ParagraphItem;
                        currentSection = loopStart.Section;
                        break;
  
                    // An empty loop is skipped to its matching ForEachEnd comment, leaving the
                    // nesting count and the stack unchanged, and evaluation resumes after it. With
                    // no matching end, returning null stops this walk.
                    case TagExecutionResult.EmptyResult:
                        currentItem = FindLoopClosingTag( tagInfo.OriginalComment );
                        if ( currentItem == null )
                        {
                            return null;
                        }
                        break;

                    // Failed tags are logged at Warn level and then skipped like other tags.
                    case TagExecutionResult.Failed:
                        logger.Warn( "Tag generation failed, tag defintion: {0}.", tagInfo.Tag.TagDefinition );
                        currentItem = tagInfo.OriginalComment;
                        break;
                }

                UpdateTagProgress( tagResult );
                processListener.ProcessUpdated( status );
            }

            return null;
        }

        /// <summary>
        /// Bracketing with PushTable and PopTable lets the writer build the output table from the
        /// rows and cells sent between the two calls. Each cell is evaluated with checkNextSection
        /// false, so the walk stays inside the cell.
        /// </summary>
        private void EvaluateTable( IWTable table, ref IWSection currentSection )
        {
            if ( table == null )
            {
                return;
            }

            writer.PushTable( table );
            foreach ( WTableRow tableRow in table.Rows )
            {
                writer.AddTableRow( tableRow );
                foreach ( WTableCell tableCell in tableRow.Cells )
                {
                    writer.AddTableCell( tableCell, tableCell.CellFormat.HorizontalMerge );
                    EvaluateEntities( tableCell.ChildEntities, false, ref currentSection );
                }
            }

            writer.PopTable();
        }

        /// <summary>
        /// Keeps the highest paragraph index and table index reached, and sets overall progress to
        /// their sum capped at CompleteProcessMaximum. For example, paragraph index 4 and table
        /// index 1 give 5. Items in a cell count by their table's index, and other items by their
        /// paragraph's index.
        /// </summary>
        private void UpdateProcess( IWSection section, IParagraphItem currentItem )
        {
            if ( currentItem.OwnerParagraph.IsInCell )
            {
                WTableCell cell = currentItem.OwnerParagraph.Owner as WTableCell;
                if ( cell == null )
                {
                    throw new InvalidOperationException( "Cell item's owner is not a cell" );
                }

                IWTable ownerTable = cell.OwnerRow.Owner as IWTable;

                int tableIndex = section.Tables.IndexOf( ownerTable );
                maxReachedTableIndex = Math.Max( tableIndex, maxReachedTableIndex );
            }
            else
            {
                int paragraphIndex = section.Paragraphs.IndexOf( currentItem.OwnerParagraph );
                maxReachedParagraphIndex = Math.Max( paragraphIndex, maxReachedParagraphIndex );
            }

            status.CompleteProcessStatus = Math.Min( maxReachedTableIndex + maxReachedParagraphIndex, status.CompleteProcessMaximum );
        }

        /// <summary>
        /// Finds the ForEachEnd comment that closes the loop opened by commentItem. It scans items
        /// from just after that comment, then through the following paragraphs of the same body,
        /// skipping tables. Example: an inner ForEach raises depth, its ForEachEnd lowers it back,
        /// and the next ForEachEnd takes depth below 0 and is returned. Returns null when the body
        /// ends first.
        /// </summary>
        private IParagraphItem FindLoopClosingTag( IParagraphItem commentItem )
        {
            if ( commentItem == null )
            {
                throw new ArgumentNullException( "commentItem" );
            }

            IParagraphItem currentItem = commentItem.NextSibling as IParagraphItem;
            WParagraph currentParagraph = commentItem.OwnerParagraph;

            if ( currentItem == null )
            {
                currentParagraph = GetNextParagraph( currentParagraph );
            }

            int depth = 0;

            while ( currentParagraph != null )
            {
                if ( currentItem == null && ( currentParagraph.Items != null && currentParagraph.Items.Count > 0 ) )
                {
                    currentItem = currentParagraph.Items[0];
                }

                while ( currentItem != null )
                {
                    DocumentTagInfo tagInfo;
                    if ( evaluator.TryGetSelvanoTag( currentItem, out tagInfo ) )
                    {
                        switch ( tagInfo.Tag.TagType )
                        {
                            case TagType.ForEach:
                                {
                                    depth++;
                                    break;
                                }

                            case TagType.ForEachEnd:
                                {
                                    depth--;
                                    if ( depth < 0 )
                                    {
                                        return tagInfo.OriginalComment;
                                    }
                                    break;
                                }
                        }
                    }
                    currentItem = currentItem.NextSibling as IParagraphItem;
                }

                currentParagraph = GetNextParagraph( currentParagraph );
            }

            return currentItem;
        }

        /// <summary>
        /// Sends the paragraph to the writer even when it has no items, so empty paragraphs still
        /// reach the writer. Null tells the caller to keep scanning.
        /// </summary>
        private IParagraphItem GetFirstParagraphItem( IWParagraph paragraph )
        {
            if ( paragraph == null )
            {
                return null;
            }

            this.writer.AddParagraph( paragraph );

            if ( paragraph.Items != null && paragraph.Items.Count > 0 )
            {
                return paragraph.Items[0];
            }
            return null;
        }

        /// <summary>
        /// Returns the next item: the next sibling in the paragraph, or else the first item of a
        /// later paragraph in the same body, evaluating any tables passed on the way. Only when the
        /// body is used up and checkNextSection is true does it move into later sections and update
        /// currentSection. Null ends the walk.
        /// </summary>
        private IParagraphItem GetNextParagraphItem( IParagraphItem currentItem, bool checkNextSection, ref IWSection currentSection )
        {
            IParagraphItem paragraphItem = currentItem.NextSibling as IParagraphItem;
            if ( paragraphItem != null )
            {
                return paragraphItem;
            }

            IEntity entity = currentItem.OwnerParagraph.NextSibling;
            while ( entity != null )
            {
                if ( entity.EntityType == EntityType.Table )
                {
                    this.EvaluateTable( entity as IWTable, ref currentSection );
                }
                else if ( entity.EntityType == EntityType.Paragraph )
                {
                    paragraphItem = GetFirstParagraphItem( entity as IWParagraph );
                    if ( paragraphItem != null )
                    {
                        return paragraphItem;
                    }
                }
                entity = entity.NextSibling;
            }

            if ( checkNextSection )
            {
                // Sections whose bodies give no item are passed through, with their tables still
                // evaluated, until a section gives an item or none remain.
                entity = currentSection.NextSibling;
                while ( entity != null )
                {
                    if ( entity.EntityType == EntityType.Section )
                    {
                        currentSection = entity as IWSection;
                        // The previous section's pending paragraph is added to that section, then
                        // the writer section is started before any table or paragraph of this
                        // section is sent, so their content lands in this section.
                        this.writer.SaveCurrentParagraph();
                        this.writer.InitSection( currentSection );
                        for ( IEntity nextEntity = currentSection.Body.ChildEntities[0]; nextEntity != null; nextEntity = nextEntity.NextSibling )
                        {
                            if ( nextEntity.EntityType == EntityType.Table )
                            {
                                this.EvaluateTable( nextEntity as IWTable, ref currentSection );
                            }
                            else if ( nextEntity.EntityType == EntityType.Paragraph )
                            {
                                paragraphItem = GetFirstParagraphItem( nextEntity as IWParagraph );
                                if ( paragraphItem != null )
                                {
                                    return paragraphItem;
                                }
                            }
                        }
                    }
                    entity = currentSection.NextSibling;
                }
            }
            return null;
        }

        private readonly IReportProcessListener processListener;
        private readonly ReportGenerationStatus status;
        /// <summary>
        /// Holds one entry per open loop; entries are pushed and popped together with the changes
        /// to loopNestingCount.
        /// </summary>
        private readonly Stack<SectionParagraphPair> storedLocations;
        private readonly FormatType templateFormat;
        private readonly ReportFormat outputFormat;

        private ITagEvaluator evaluator;
        private int loopNestingCount;
        /// <summary>
        /// Highest indexes reached so far, starting at 0; they only grow.
        /// </summary>
        private int maxReachedParagraphIndex;
        private int maxReachedTableIndex;
        private IDocumentWriter writer;
        private readonly ILogger logger;
    }
}
