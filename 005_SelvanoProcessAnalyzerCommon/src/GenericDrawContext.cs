using System;
using System.Drawing;
using Selvano.ProcessAnalyzer.Common.CoreObject;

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
