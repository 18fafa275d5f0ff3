using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// <para>Used for flowchart graph drawing on a non-GUI canvas so that the drawn shapes can be 
    /// be later represented via web visualizations or <see cref="Layout"/> instances.</para>
    /// </summary>
    /// <remarks>
    /// <para>Gets flowchart drawing instructions without the use of a GUI.</para>
    /// </remarks>
    public class LayoutDrawContext : GenericDrawContext, IDrawContext, IDisposable
    {
        /// <summary>
        /// Must stay equal to the margins in Layout. ActivityBoxPadding* is the grid pitch: grid
        /// step x → x * 200 horizontally, y → y * 120 vertically.
        /// </summary>
        const int ExtraFlowchartMarginX = 75, ExtraFlowchartMarginY = 75, // the work-around used in the old Flash UI
            ActivityBoxWidth = 100, ActivityBoxHeight = 60,
            ActivityBoxPaddingWidth = ActivityBoxWidth * 2, ActivityBoxPaddingHeight = ActivityBoxHeight * 2;

        /// <summary>
        /// Keyed by activity Id. AddActivityBox uses Dictionary.Add, so drawing the same activity
        /// twice throws.
        /// </summary>
        private readonly Dictionary<long, Layout.ActivityBox> activityBoxes;

        /// <summary>
        /// Set to false on every box added. It is recomputed on the next ValidateExtents, AddNodes
        /// or GetGraphCoordinateExtents call.
        /// </summary>
        private bool extentsValid; // can't do extents checks while activity boxes are being added, so we made this a lazy functionality

        /// <summary>
        /// Contains the generated layout after drawing operations.
        /// </summary>
        public Layout GeneratedLayout { get; private set; }

        /// <summary>
        /// Reads the current value, which can be out of date while extentsValid is false.
        /// </summary>
        private RectangleF Extents { get { return GeneratedLayout.Extents; } }

        public LayoutDrawContext()
        {
            GeneratedLayout = new Layout();
            activityBoxes = new Dictionary<long, Layout.ActivityBox>();
        }

        private void AddShape(Layout.LayoutShape shape)
        {
            GeneratedLayout.AddShape(shape);
        }

        /// <inheritdoc/>
        public void SetHeaderDetailsText(IEnumerable<string> details = null, bool benchmarkAnalysis = true)
        {
            // header lines are not supported for a layout
        }

        private void AddActivityBox(
            GraphAnalysisSettings settings,
            Activity activity,
            string name,
            float left,
            float top,
            float width,
            float height)
        {
            // Null attribute statistics count as zero variants.
            int numOfAttributeVariants = (activity.AttributeStatistics != null) ? activity.AttributeStatistics.Count : 0;
            // The value 0 or 1 is handed to the ActivityBox constructor, where it becomes the
            // text's vertical alignment. Boxes without attribute variants, or with attributes
            // hidden, get 1.
            long transparency = (numOfAttributeVariants > 0) ? 0 : 1;

            if (!settings.DontShowAttributes)
            {
                // Boxes with attributes are 25% wider, so 100 becomes 125. They also grow 10 units
                // per variant beyond two: 5 variants make the height 60 + 30 = 90.
                width = (numOfAttributeVariants > 0) ? 1.25f * width : width;
                height += (numOfAttributeVariants > 2 ? numOfAttributeVariants - 2 : 0) * 10;
            }
            else
            {
                transparency = 1;
            }

            var activityBox = new Layout.ActivityBox(
                activity.Id,
                name,
                left,
                top,
                width,
                height,
                transparency,
                GetActivityColor(activity, settings.TransitionType));
            // Must be reset before the box is registered, so that later extents reads recompute
            // and include it.
            extentsValid = false;

            // HandledActivities and activityBoxes must stay in step. A duplicate Id throws at the
            // dictionary Add after HandledActivities has already been updated.
            HandledActivities.Add(activity.Id);
            activityBoxes.Add(activity.Id, activityBox);
            AddShape(activityBox);
        }

        /// <remarks>
        /// The extents are calculated using <see cref="Layout.ActivityBox"/> instances.
        /// </remarks>
        private void ValidateExtents()
        {
            // Extents are computed at most once until another box is added.
            if (extentsValid)
                return;

            // With no activity boxes the extents stay at (0, 0, 0, 0).
            GeneratedLayout.Extents = new RectangleF(0, 0, 0, 0);
            bool first = true;

            foreach (var activityBox in activityBoxes.Values)
            {
                // initializes the extents to the first value available
                if (first)
                {
                    // Seeds the bounds with the first box. Dictionary order does not matter,
                    // because the result is the union rectangle.
                    GeneratedLayout.Extents = new RectangleF(activityBox.Left, activityBox.Top, activityBox.Width, activityBox.Height);
                    first = false;
                    continue;
                }

                // Grow right and down first, relative to the current left and top edges.
                if (activityBox.Left + activityBox.Width > Extents.Left + Extents.Width)
                    GeneratedLayout.Extents.Width = (activityBox.Left + activityBox.Width) - Extents.Left;

                if (activityBox.Top + activityBox.Height > Extents.Top + Extents.Height)
                    GeneratedLayout.Extents.Height = (activityBox.Top + activityBox.Height) - Extents.Top;

                // Extending left adds the difference to the width, so the right edge stays put.
                // Example: extents at X = 275, W = 100 and a box at X = 75 give X = 75, W = 300.
                if (activityBox.Left < Extents.Left)
                {
                    GeneratedLayout.Extents.Width += Extents.Left - activityBox.Left;
                    GeneratedLayout.Extents.X = activityBox.Left;
                }

                // Same rule applied vertically.
                if (activityBox.Top < GeneratedLayout.Extents.Top)
                {
                    GeneratedLayout.Extents.Height += GeneratedLayout.Extents.Top - activityBox.Top;
                    GeneratedLayout.Extents.Y = activityBox.Top;
                }
            }

            extentsValid = true;
        }

        ///<summary>
        /// Add a straight connector to layout.
        ///</summary>
        ///<param name="pathIdentifier">A unique path identifier.</param>
        ///<param name="fromId">A unique identifier of the activity where the connector is drawn from.</param>
        ///<param name="toId">A unique identifier of the activity where the connector is drawn to.</param>
        ///<param name="fromX">Coordinate X where connection is made from.</param>
        ///<param name="fromY">Coordinate Y where connection is made from.</param>
        ///<param name="toX">Coordinate X where connection ends.</param>
        ///<param name="toY">Coordinate Y where connection ends.</param>
        ///<param name="foreColor">Color of the connector.</param>
        ///<param name="transparency">Transparency of the connector.</param>
        ///<param name="lineWeight">Width of the line.</param>
        ///<param name="textBoxProperties">Text box which is drawn on top of the connector.</param>
        public void AddStraightConnector(string pathIdentifier, long fromId, long toId, float fromX, float fromY, float toX, float toY, int foreColor, float transparency, float lineWeight, TextBoxProperties textBoxProperties)
        {
            // Coordinates are in flowchart space. The connector and its label get the margin
            // inside Layout. The path identifier is not used.
            var connector = new Layout.StraightConnector(fromId, toId, fromX, fromY, toX, toY, foreColor, transparency, lineWeight);
            AddShape(connector);
            AddTextbox(connector, textBoxProperties);
        }

        ///<summary>
        /// Adds a curved connector to the flowchart layout.
        ///</summary>
        ///<param name="pathIdentifier">A unique path identifier.</param>
        ///<param name="fromId">A unique identifier of the flowchart node from which the connector is generated.</param>
        ///<param name="fromConnectionSite">Defines which side of the box the connector starts from.</param>
        ///<param name="toId">A unique identifier of the flowchart node where the connector ends.</param>
        ///<param name="toConnectionSite">Defines which side of the box the connector ends to.</param>
        ///<param name="adjustments">These are the intermediate positions of the curve. They are customly user added positions.</param>
        ///<param name="foreColor">Color of the connector.</param>
        ///<param name="transparency">The transparency of the connector.</param>
        ///<param name="lineWeight">Width of the line.</param>
        ///<param name="textBoxProperties">Textbox which is drawn on top of the connector.</param>
        public void AddConnectorCurve(string pathIdentifier, long fromId, int fromConnectionSite, long toId, int toConnectionSite, double[] adjustments, int foreColor, float transparency, float lineWeight, TextBoxProperties textBoxProperties)
        {
            Layout.ActivityBox fromActivityBox, toActivityBox;

            // Connectors whose ends are not both boxes drawn in this context are dropped silently.
            // AddNodes must therefore run before this.
            if (!activityBoxes.TryGetValue(fromId, out fromActivityBox) || !activityBoxes.TryGetValue(toId, out toActivityBox))
                return;

            // 4 points for 1 section: start, two control points and end

            var points = new PointF[(1 * 3) + 1];

            // Point order for one cubic Bezier segment: start, start control, end control, end.
            // The target box fills points[3] and its control point points[2], so the ends of the
            // call are reversed compared with the source box.
            fromActivityBox.GetConnectionSiteCoordinate(fromConnectionSite, ref points[0], ref points[1]);
            toActivityBox.GetConnectionSiteCoordinate(toConnectionSite, ref points[3], ref points[2]);
            var connector = new Layout.CurvedConnector(fromId, toId, points, foreColor, transparency, lineWeight);
            AddShape(connector);
            AddTextbox(connector, textBoxProperties);
        }

        /// <summary>
        /// Expects an N×k array whose columns 0 and 1 are x and y. Any further columns are ignored.
        /// Adds the margin to every point, so (10, 20) becomes (85, 95).
        /// </summary>
        private static PointF[] GeneratePointsArray(float[,] orig)
        {
            int pointCount = orig.GetLength(0);
            var points = new PointF[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                points[i].X = orig[i, 0] + ExtraFlowchartMarginX;
                points[i].Y = orig[i, 1] + ExtraFlowchartMarginY;
            }

            return points;
        }

        ///<summary>
        ///Adds a curve to the flowchart layout.
        ///</summary>
        ///<param name="pathIdentifier">A unique path identifier.</param>
        ///<param name="fromId">A unique identifier of the flowchart node from which the connection is generated.</param>
        ///<param name="toId">A unique identifier of the flowchart node where the connection ends.</param>
        ///<param name="arrayOfPoints">Containing for three coordinates. x, y, and pressure.</param>
        ///<param name="foreColor">Color of the connector.</param>
        ///<param name="transparency">The transparency of the connector.</param>
        ///<param name="lineWeight">Width of the line.</param>
        ///<param name="textBoxProperties">Text box which is drawn on top of the connector.</param>
        public void AddCurve(string pathIdentifier, long fromId, long toId, float[,] arrayOfPoints, int foreColor, float transparency, float lineWeight, TextBoxProperties textBoxProperties)
        {
            var connector = new Layout.CurvedConnector(fromId, toId, GeneratePointsArray(arrayOfPoints), foreColor, transparency, lineWeight);
            AddShape(connector);
            AddTextbox(connector, textBoxProperties);
        }

        /// <summary>
        /// Label textboxes always use vertical alignment 1 and an empty background.
        /// </summary>
        public void AddTextbox(Layout.LayoutShape parentShape, TextBoxProperties properties)
        {
            AddTextbox(
                parentShape,
                properties.Left,
                properties.Top,
                properties.Width,
                properties.Height,
                properties.Text,
                properties.Alignment,
                1,
                properties.FontSize,
                properties.ForegroundColor);
        }

        /// <summary>
        /// Default label style: 10-point black text.
        /// </summary>
        public void AddTextbox(Layout.LayoutShape parentShape, float left, float top, float width, float height, string text, StringAlignment alignment, long vAlignment)
        {
            AddTextbox(parentShape, left, top, width, height, text, alignment, vAlignment, 10, System.Drawing.Color.FromArgb(0, 0, 0).ToArgb());
        }

        /// <summary>
        /// The constructor links the textbox into parentShape.ChildShapes, so the object needs no
        /// other reference. With a null parent it is lost.
        /// </summary>
        public void AddTextbox(Layout.LayoutShape parentShape, float left, float top, float width, float height, string text, StringAlignment alignment, long vAlignment, float fontSize, int foreColor)
        {
            new Layout.TextBox(
                parentShape,
                left, top, width, height,
                text,
                alignment,
                vAlignment,
                fontSize,
                System.Drawing.Color.FromArgb(foreColor),
                System.Drawing.Color.Empty);
        }

        /// <summary>
        /// Example: a 100×60 box gives an amount label 12 units above the bottom edge and a cost
        /// label 7 units below the top, both inset by 2 on each side.
        /// </summary>
        private void SetProcessAnalysisProperties(Activity activity, Layout.ActivityBox shape, long totalCount, GraphAnalysisSettings settings)
        {
            shape.ForegroundColor = System.Drawing.Color.FromArgb(0, 0, 0);
            shape.LineWeight = 0.5f;

            string value;
            RectangleF rect;
            // rect is in flowchart coordinates without the margin, which TextBox then adds back.
            // If the box is missing, rect is empty and the labels land at the margin origin.
            GetNodeRectangle(activity.Id, out rect);

            if (settings.ShowAmountForEventType)
            {
                value = GetAmountForEventTypeText(activity, totalCount, settings);
                AddTextbox(shape, rect.Left + 2, rect.Top + rect.Height - 12, rect.Width - 4, 10, value,
                    StringAlignment.Far, 1);
            }
            if (settings.ShowCostForEventType)
            {
                value = GetCostForEventTypeText(activity, totalCount, settings);
                AddTextbox(shape, rect.Left + 2, rect.Top + 7, rect.Width - 4, 10, value,
                    StringAlignment.Far, 1);
            }

            // Without attribute statistics, or with no shown case attributes, only the amount and
            // cost labels are added.
            if (activity.AttributeStatistics == null || settings.ShownCaseAttributes == null)
                return;

            // With attributes hidden, the text is still added but with zero width and a height of
            // 0.
            float width = settings.DontShowAttributes ? 0 : rect.Width - 3;
            int lines = settings.DontShowAttributes ? 0 : 8;


            value = GetAttributeStatisticsForEventTypeText(activity, totalCount, settings);
            if (!string.IsNullOrEmpty(value))
            {
                AddTextbox(shape, rect.Left, rect.Top + 21, width, lines, value,
                    StringAlignment.Near, 0);
            }
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void FinalizeDraw()
        {
            /* Do nothing */
        }

        /// <inheritdoc/>
        public void AddNodes(IEnumerable<FlowchartNode> nodes, GraphAnalysis analysis, GraphAnalysisSettings settings, Dictionary<long, long> attributeStatisticsCounts)
        {
            long[] offsets;
            // offsets[i] is the total extra attribute lines, beyond 7 per row, over rows 0..i-1.
            // The dictionary is indexed by row number 0..Count-1, and a missing key throws. Counts
            // {0: 9, 1: 3, 2: 10} give offsets {0, 2, 2}.
            if (attributeStatisticsCounts != null && attributeStatisticsCounts.Count > 0)
            {
                offsets = new long[attributeStatisticsCounts.Count];
                offsets[0] = 0;
                for (int i = 1; i < attributeStatisticsCounts.Count; i++)
                {
                    offsets[i] = ((attributeStatisticsCounts[i - 1] > 7) ? (attributeStatisticsCounts[i - 1] - 7) : 0) + offsets[i - 1];
                }
            }
            else
                offsets = new long[0];

            // The shapes must start immediately from the left margin if the position is calculated from the right side of the 
            // diagram, since otherwise the right to left direction when joined might have a larger horizontal distance between 
            // the shapes, so that it might run out of the possible space if the connector shapes are added before the activity 
            // boxes are at the right locations.

            if (RightToLeft)
            {
                // Mirrors x across the widest column, so the rightmost node lands at x = 0. The
                // row offsets for attribute lines are not applied in this branch. nodes.Max throws
                // on an empty sequence.
                int maxWidth = nodes.Max(node => node.Position.X * ActivityBoxPaddingWidth);
                foreach (var node in nodes)
                    AddActivityBox(
                        settings,
                        node.Activity,
                        node.Activity.Name,
                        maxWidth - (node.Position.X * ActivityBoxPaddingWidth),
                        node.Position.Y * ActivityBoxPaddingHeight,
                        ActivityBoxWidth,
                        ActivityBoxHeight);
            }
            else
            {
                foreach (var node in nodes)
                {
                    // Rows beyond the offsets array get no shift. Each extra line moves the row
                    // down 10 units: an offset of 2 gives +20.
                    long offset = (((offsets.Length > node.Position.Y) ? offsets[node.Position.Y] : 0)) * 10;
                    AddActivityBox(
                        settings,
                        node.Activity,
                        node.Activity.Name,
                        node.Position.X * ActivityBoxPaddingWidth,
                        (node.Position.Y * ActivityBoxPaddingHeight + offset),
                        ActivityBoxWidth,
                        ActivityBoxHeight);
                }
            }

            // Must run before the attribute labels are added, because those read box rectangles
            // and the labels are not part of the extents.
            ValidateExtents();

            // nodes is enumerated three times, so it must give the same items each time.
            foreach (var node in nodes)
            {
                // attr values can only be added after the layout Extents have been determined
                SetProcessAnalysisProperties(node.Activity, activityBoxes[node.Activity.Id], analysis.VisibleNumberOfCases, settings);
            }


        }

        ///<summary>
        ///Gets the boundaries of the given node in flowchart layout coordinates.
        ///</summary>
        ///<param name="nodeId">Flowchart node id.</param>
        ///<param name="rectangle">Boundaries of the node. In pixels, relative to the top left corner of the flowchart.</param>
        public bool GetNodeRectangle(long nodeId, out RectangleF rectangle)
        {
            Layout.ActivityBox activityBox;

            if (!activityBoxes.TryGetValue(nodeId, out activityBox))
            {
                rectangle = new RectangleF();
                return false;
            }

            // Removes the margin again, so callers get flowchart coordinates. A box stored at
            // (275, 195) is reported at (200, 120).
            rectangle = new RectangleF(activityBox.Left - ExtraFlowchartMarginX, activityBox.Top - ExtraFlowchartMarginY, activityBox.Width, activityBox.Height);
            return true;
        }

        public void GetGraphCoordinateExtents(out float maxX, out float maxY)
        {
            ValidateExtents();
            // Converts the far extents edge back to grid units, minus one box and the margin.
            // Boxes reaching (475, 315) give maxX = (475 - 100 - 75) / 200 = 1.5 and maxY = (315 -
            // 60 - 75) / 120 = 1.5.
            maxX = (Extents.Left + Extents.Width - ActivityBoxWidth - ExtraFlowchartMarginX) / ActivityBoxPaddingWidth;
            maxY = (Extents.Top + Extents.Height - ActivityBoxHeight - ExtraFlowchartMarginY) / ActivityBoxPaddingHeight;
        }

        public PointF ConvertFlowchartCoordinateToGraphCoordinate(PointF flowchartCoordinate)
        {
            // Reverse the margin and padding applied to the node positions.
            return new PointF((flowchartCoordinate.X - ExtraFlowchartMarginX) / ActivityBoxPaddingWidth, (flowchartCoordinate.Y - ExtraFlowchartMarginY) / ActivityBoxPaddingHeight);
        }
    }
}
