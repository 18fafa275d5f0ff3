/*
 * Drawing surface for a flowchart. Callers add nodes, straight connectors and curves, set the
 * header text, then call FinalizeDraw. They can also query node rectangles, the graph's extents
 * and coordinate conversion, and RightToLeft sets the layout direction. It is disposable, so
 * whoever creates it releases it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Selvano.ProcessAnalyzer.Common.Analysis;

namespace Selvano.ProcessAnalyzer.Common
{
    public interface IDrawContext : IDisposable
    {
        /// <summary>
        /// Each connector carries a path identifier and the ids of the two nodes it joins, with
        /// colour as an int and transparency and line weight as floats.
        /// </summary>
        void AddStraightConnector(string pathIdentifier, long beginId, long endId, float beginX, float beginY, float endX, float endY, int foreColor,
            float transparency, float lineWeight, TextBoxProperties textBoxProperties);

        void AddConnectorCurve(string pathIdentifier, long fromId, int fromConnectionSite, long toId, int toConnectionSite, double[] adjustments,
            int foreColor, float transparency, float lineWeight, TextBoxProperties textBoxProperties);

        void AddCurve(string pathIdentifier, long fromId, long toId, float[,] arrayOfPoints, int foreColor, float transparency, float lineWeight,
            TextBoxProperties textBoxProperties);

        void SetHeaderDetailsText(IEnumerable<string> details = null, bool benchmarkAnalysis = true);

        void FinalizeDraw();

        /// <summary>
        /// Nodes are added together with the analysis and settings they come from; the attribute
        /// statistics counts are optional.
        /// </summary>
        void AddNodes(IEnumerable<FlowchartNode> nodes, GraphAnalysis analysis, GraphAnalysisSettings settings, Dictionary<long, long> attributeStatisticsCounts = null);

        /// <summary>
        /// Reports success as a bool and returns the rectangle through shape.
        /// </summary>
        bool GetNodeRectangle(long nodeId, out RectangleF shape);

        void GetGraphCoordinateExtents(out float maxX, out float maxY);

        PointF ConvertFlowchartCoordinateToGraphCoordinate(PointF flowchartCoordinate);

        bool RightToLeft
        {
            get;
            set;
        }
        int RightToLeftMultiplier { get; }
    }
}
