using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// What all flowchart draw contexts share: the right-to-left setting and its sign factor for
    /// horizontal coordinates.
    /// </summary>
    public abstract class GenericDrawContext : IDisposable
    {
        public bool RightToLeft { get; set; }

        public int RightToLeftMultiplier => RightToLeft ? -1 : 1;

        /// <summary>
        /// Ids of the activities drawn so far.
        /// </summary>
        protected HashSet<long> HandledActivities { get; } = new HashSet<long>();

        /// <summary>
        /// Box color of an activity: in a comparison, red when the first data set has the larger share
        /// of it, blue otherwise, the stronger the larger the gap (as the flows are colored); white
        /// without comparison.
        /// </summary>
        protected static Color GetActivityColor(Activity activity, GraphAnalysisSettings.TransitionTypeType transitionType)
        {
            var shares = transitionType == GraphAnalysisSettings.TransitionTypeType.UniqueTransitions ? activity.ComparisonUniqueCountPercentage : activity.ComparisonCountPercentage;
            if (shares == null)
                return Color.White;
            var hue = shares.Item1 > shares.Item2 ? 0 : 196;
            var rgb = Functions.GetRgbFromHsvForRedAndBlue(hue, Math.Abs(shares.Item1 - shares.Item2), 1);
            return Color.FromArgb(rgb[2], rgb[1], rgb[0]);
        }

        private static bool CountsUniqueCases(GraphAnalysisSettings settings) => settings.TransitionType == GraphAnalysisSettings.TransitionTypeType.UniqueTransitions;

        /// <summary>
        /// The activity's count (cases or all occurrences, as the transitions are counted) and its
        /// share of the total, e.g. "120 (40%)".
        /// </summary>
        protected static string GetAmountForEventTypeText(Activity activity, long totalCount, GraphAnalysisSettings settings)
        {
            long count = CountsUniqueCases(settings) ? activity.UniqueCount : activity.Count;
            return totalCount > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0:N0} ({1:0.#%})", count, (double)count / totalCount)
                : count.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The activity's cost, counted like its amount.
        /// </summary>
        protected static string GetCostForEventTypeText(Activity activity, long totalCount, GraphAnalysisSettings settings)
        {
            var cost = CountsUniqueCases(settings) ? activity.UniqueEventCost : activity.EventCost;
            return cost.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One line per value of the shown case attributes: "value: count".
        /// </summary>
        protected static string GetAttributeStatisticsForEventTypeText(Activity activity, long totalCount, GraphAnalysisSettings settings)
        {
            var shown = new HashSet<long>(settings.ShownCaseAttributes ?? Enumerable.Empty<long>());
            return string.Join(Environment.NewLine, activity.AttributeStatistics
                .Where(statistics => shown.Contains(statistics.AttributeTypeId))
                .Select(statistics => string.Format(CultureInfo.InvariantCulture, "{0}: {1:N0}", statistics.StringValue, statistics.Count)));
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// A label drawn on top of a connector: its box, text, alignment, font size and color.
    /// </summary>
    public class TextBoxProperties
    {
        public string Id { get; }
        public float Left { get; }
        public float Top { get; }
        public float Width { get; }
        public float Height { get; }
        public string Text { get; }
        public StringAlignment Alignment { get; }
        public float FontSize { get; }
        public int ForegroundColor { get; }

        public TextBoxProperties(string id, float left, float top, float width, float height, string text, StringAlignment alignment, float fontSize, int foregroundColor)
        {
            Id = id;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Text = text;
            Alignment = alignment;
            FontSize = fontSize;
            ForegroundColor = foregroundColor;
        }
    }

    /// <summary>
    /// An activity placed on the flowchart grid.
    /// </summary>
    public class FlowchartNode
    {
        public Point Position { get; }
        public Activity Activity { get; }

        public FlowchartNode(Point position, Activity activity)
        {
            Position = position;
            Activity = activity;
        }
    }
}
