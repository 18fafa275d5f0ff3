using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Holds a generated flowchart layout.
    /// </summary>
    [DataContract(Name = "Layout", Namespace = Constants.API_NAMESPACE)]
    public class Layout
    {
        /// <summary>
        /// Shapes built from drawing calls are shifted right and down by these amounts, so nothing
        /// sits on the canvas edge. LayoutDrawContext repeats the same 75/75 values and subtracts
        /// them again in GetNodeRectangle, so both copies must change together.
        /// </summary>
        const int ExtraFlowchartMarginX = 75, ExtraFlowchartMarginY = 75; // the work-around used in the old Flash UI

        /// <summary>
        /// Serialized as-is. For layouts built through LayoutDrawContext it covers only the
        /// activity boxes, not connectors or labels.
        /// </summary>
        [DataMember]
        public RectangleF Extents;

        /// <summary>
        /// A list of shapes which can be drawn on a canvas using a <see cref="LayoutDrawContext"/> instance.
        /// </summary>
        [DataMember]
        public IList<LayoutShape> Shapes;

        /// <summary>
        /// Starts with an empty shape list and empty extents, so a layout with no shapes serializes
        /// with a zero rectangle.
        /// </summary>
        public Layout()
        {
            Shapes = new List<LayoutShape>();
            // Stays all-zero until something assigns Extents, for example
            // LayoutDrawContext.ValidateExtents.
            Extents = new RectangleF(); // the extents are initialized after the shapes have been added to the Shapes list via the LayoutDrawContext
        }

        /// <summary>
        /// Adds given shape to the layout.
        /// </summary>
        public void AddShape(LayoutShape shape)
        {
            // No check for null or duplicates: the same shape added twice is drawn twice.
            Shapes.Add(shape);
        }

        /// <summary>
        /// Builds a color from a packed integer plus a 0..1 transparency. Alpha is (1 -
        /// transparency) * 255, so 0 gives 255 (opaque), 0.5 gives 127 and 1 gives 0. The blue and
        /// red bytes of the input are swapped: an input of 0x0000FF comes out as red = 0, blue =
        /// 255. The alpha byte of the input is ignored.
        /// </summary>
        private static System.Drawing.Color ColorToArgb(int color, float transparency)
        {
            var colorObject = System.Drawing.Color.FromArgb(color);

            // A transparency outside 0..1 gives an alpha outside 0..255, and Color.FromArgb then
            // throws.
            return System.Drawing.Color.FromArgb(
                (int)((1 - transparency) * 255),
                colorObject.B,
                colorObject.G,
                colorObject.R);
        }

        /// <summary>
        /// Creates a <see cref="Layout"/> instance from a given <see cref="ServiceReference.Layout"/>.
        /// </summary>
        public static Layout CreateFromServiceObject(ServiceReference.Layout layout)
        {
            // A null service layout maps to null rather than an empty layout, so callers must
            // check for null.
            if (layout == null)
                return null;

            // Service coordinates are copied unchanged. The 75-unit margin is not added here,
            // because the service layout is taken as already including it.
            return new Layout() {
                Shapes = layout.Shapes.Select(item => LayoutShape.CreateFromServiceObject(item)).ToList(),
                Extents = new RectangleF(layout.Extents.x, layout.Extents.y, layout.Extents.width, layout.Extents.height)
            };
        }

        /// <summary>
        /// An abstract base class for layout shapes. Each sub class of this abstract class represents a specific type of shapes
        /// which can be drawn on a canvas.
        /// </summary>
        [DataContract(Name = "Shape", Namespace = Constants.API_NAMESPACE)]
        public abstract class LayoutShape
        {
            /// <summary>
            /// A list of child shapes. Child shapes are e.g. texts which appear in boxes.
            /// </summary>
            [DataMember]
            public IList<LayoutShape> ChildShapes { get; private set; }

            /// <summary>
            /// Passing a parent links the new shape into the parent's ChildShapes straight away.
            /// Factory code that later replaces ChildShapes must not rely on that link.
            /// </summary>
            public LayoutShape(LayoutShape parentShape)
            {
                ChildShapes = new List<LayoutShape>();
                if (parentShape != null)
                    parentShape.ChildShapes.Add(this);
            }

            /// <summary>
            /// Creates a sub class of <see cref="LayoutShape"/> based on the type of the given <see cref="ServiceReference.Shape"/>.
            /// Returns null for unsupported shape types.
            /// </summary>
            public static LayoutShape CreateFromServiceObject(ServiceReference.Shape shape, LayoutShape parentShape = null)
            {
                // Unsupported shape types return null before any children are read, so their whole
                // subtree is dropped.
                LayoutShape result;

                // The order of the type tests matters. Any subtype must be tested before its base
                // type, or it maps to the base class and loses its extra fields.
                if (shape is ServiceReference.ActivityBox) // ActivityBox derives from ServiceReference.TextBox, so do this first
                    result = new ActivityBox(parentShape, (ServiceReference.ActivityBox)shape);
                else if (shape is ServiceReference.TextBox)
                    result = new TextBox(parentShape, (ServiceReference.TextBox)shape);
                else if (shape is ServiceReference.StraightConnector)
                    result = new StraightConnector(parentShape, (ServiceReference.StraightConnector)shape);
                else if (shape is ServiceReference.CurvedConnector)
                    result = new CurvedConnector(parentShape, (ServiceReference.CurvedConnector)shape);
                else
                    return null;

                // Replaces the list the constructors filled. Each child registers itself in the
                // parent's old list, which is then discarded, so the new list holds every child
                // exactly once. An unsupported child becomes a null entry in it, and the caller
                // keeps that null.
                result.ChildShapes = shape.ChildShapes.Select(item => CreateFromServiceObject(item, result)).ToList();
                // A null shape.ChildShapes throws here because of Select, so the service side must
                // always send a list.
                return result;
            }
        }

        /// <summary>
        /// Represents a <see cref="LayoutShape"/> of type <see cref="Selvano.ProcessAnalyzer.Common.Layout.TextBox"/>, i.e. a shape
        /// which has properties for style, location etc., so that it can be drawn on a canvas.
        /// </summary>
        [DataContract(Name = "TextBox", Namespace = Constants.API_NAMESPACE)]
        public class TextBox : LayoutShape
        {
            /// <summary>
            /// The textual content of the textbox as a string.
            /// </summary>
            [DataMember]
            public string Text { get; private set; }
            /// <summary>
            /// The rectangle of the textbox. It can be used for determining its location and width and height.
            /// </summary>
            [DataMember]
            public RectangleF Rectangle { get; private set; }
            /// <summary>
            /// The text color of the textbox.
            /// </summary>
            [DataMember]
            public System.Drawing.Color ForegroundColor { get; internal set; }
            /// <summary>
            /// The background color of the textbox.
            /// </summary>
            [DataMember]
            public System.Drawing.Color BackgroundColor { get; private set; }
            /// <summary>
            /// The text alignment of the textbox. It can be used for determining if e.g. the text is aligned to the left of the box.
            /// </summary>
            [DataMember]
            public StringAlignment Alignment { get; private set; }
            /// <summary>
            /// The vertical alignment of the textbox. If the number is not zero, it usually means that the text (depending on the number)
            /// should be vertically aligned to the bottom of the box.
            /// </summary>
            [DataMember]
            public long VAlignment { get; private set; }
            /// <summary>
            /// The font size of the textbox.
            /// </summary>
            [DataMember]
            public float FontSize { get; private set; }
            /// <summary>
            /// The line weight of the box lines.
            /// </summary>
            [DataMember]
            public float LineWeight { get; internal set; }

            /// <summary>
            /// Left coordinate.
            /// </summary>
            public float Left { get { return Rectangle.Left; } }
            /// <summary>
            /// Top coordinate.
            /// </summary>
            public float Top { get { return Rectangle.Top; } }
            /// <summary>
            /// Width.
            /// </summary>
            public float Width { get { return Rectangle.Width; } }
            /// <summary>
            /// Height.
            /// </summary>
            public float Height { get { return Rectangle.Height; } }

            /// <summary>
            /// Used for locally drawn shapes. Left and top are given in flowchart coordinates
            /// without the margin. The margin is added here, so do not add it again at the call
            /// site.
            /// </summary>
            public TextBox(
                LayoutShape parentShape,
                float left,
                float top,
                float width,
                float height,
                string text,
                StringAlignment alignment,
                long vAlignment,
                float fontSize,
                System.Drawing.Color foregroundColor,
                System.Drawing.Color backgroundColor,
                float lineWeight = 0) : base(parentShape)
            {
                // Example: left = 200, top = 120 gives a rectangle at (275, 195).
                Rectangle = new RectangleF(
                    left + ExtraFlowchartMarginX,
                    top + ExtraFlowchartMarginY,
                    width,
                    height);
                Text = text;
                Alignment = alignment;
                VAlignment = vAlignment;
                FontSize = fontSize;
                ForegroundColor = foregroundColor;
                BackgroundColor = backgroundColor;
                LineWeight = lineWeight;
            }

            /// <summary>
            /// Service coordinates are copied without adding the margin.
            /// </summary>
            public TextBox(LayoutShape parentShape, ServiceReference.TextBox shape) : base(parentShape)
            {
                Rectangle = new RectangleF(
                    shape.Rectangle.x,
                    shape.Rectangle.y,
                    shape.Rectangle.width,
                    shape.Rectangle.height);
                Text = shape.Text;
                Alignment = (StringAlignment)shape.Alignment;
                VAlignment = shape.VAlignment;
                FontSize = shape.FontSize;
                // The service value is cast straight to an ARGB int, so its alpha byte is kept.
                // The byte order is not swapped the way ColorToArgb swaps it.
                ForegroundColor = System.Drawing.Color.FromArgb((int)shape.ForegroundColor.value);
                BackgroundColor = System.Drawing.Color.FromArgb((int)shape.BackgroundColor.value);
                LineWeight = shape.LineWeight;
            }

            /// <summary>
            /// Returns a set of coordinates which can be used when connecting connectors to different sides of the textbox.
            /// </summary>
            /// <remarks>
            /// The second coordinate is moved away from the textbox in the direction of the connection site.
            /// </remarks>
            public void GetConnectionSiteCoordinate(int fromConnectionSite, ref PointF coordinate1, ref PointF coordinate2)
            {
                // Site numbers: 1 = top, 2 = left, 3 = bottom, 4 = right. Any other value puts
                // both points at (0, 0).
                switch (fromConnectionSite)
                {
                    case 1: // connection site on top
                        // coordinate1 lies on the box edge. coordinate2 starts at the same point
                        // and is pushed 80 units outward, giving the Bezier control point. With
                        // the box at (275, 195), width 100, the top site is (325, 195) and its
                        // control point is (325, 115).
                        coordinate2 = coordinate1 = new PointF(Left + (Width / 2), Top);
                        coordinate2.Y -= 80;
                        break;
                    case 2: // connection site on left
                        coordinate2 = coordinate1 = new PointF(Left, Top + (Height / 2));
                        coordinate2.X -= 80;
                        break;
                    case 3: // connection site on bottom 
                        coordinate2 = coordinate1 = new PointF(Left + (Width / 2), Top + Rectangle.Height);
                        coordinate2.Y += 80;
                        break;
                    case 4: // connection site on the right
                        coordinate2 = coordinate1 = new PointF(Left + Width, Top + (Height / 2));
                        coordinate2.X += 80;
                        break;
                    default:
                        coordinate2 = coordinate1 = new PointF(0, 0);
                        break;
                }
            }
        }

        /// <summary>
        /// Represents a <see cref="TextBox"/> but with an additional ID, so that it can be treated 
        /// as an activity box in a layout, since activity boxes are by their nature <see cref="TextBox"/> objects, but 
        /// have additional properties like an ID.
        /// </summary>
        [DataContract(Name = "ActivityBox", Namespace = Constants.API_NAMESPACE)]
        public class ActivityBox : TextBox
        {
            /// <summary>
            /// The unique identifier of the activity box.
            /// </summary>
            [DataMember]
            public long Id { get; private set; }

            /// <summary>
            /// Builds an activity box with no parent, centered 10-point text, black text color and
            /// a line weight of 1. The long argument is passed on as the text's vertical alignment.
            /// </summary>
            public ActivityBox(
                long id,
                string name,
                float left,
                float top,
                float width,
                float height,
                long vAlignment,
                System.Drawing.Color backgroundColor)
                : base(
                    null,
                    left,
                    top,
                    width,
                    height,
                    name,
                    StringAlignment.Center,
                    vAlignment,
                    10,
                    System.Drawing.Color.FromArgb(0, 0, 0),
                    backgroundColor,
                    1)
            {
                Id = id;
            }

            /// <summary>
            /// The Id is copied as sent. Nothing here checks that it is unique among boxes.
            /// </summary>
            public ActivityBox(LayoutShape parentShape, ServiceReference.ActivityBox shape) : base(parentShape, shape)
            {
                Id = shape.Id;
            }
        }

        /// <summary>
        /// Represents a <see cref="LayoutShape"/> of type <see cref="ServiceReference.Connector"/>, i.e. a shape
        /// which connects two boxes, <see cref="TextBox"/> (or <see cref="ActivityBox"/> derived from <see cref="TextBox"/>).
        /// </summary>
        [DataContract(Name = "Connector", Namespace = Constants.API_NAMESPACE)]
        public abstract class Connector : LayoutShape
        {
            /// <summary>
            /// The unique identifier of an activity box which this connection comes from, i.e. an outgoing connection.
            /// </summary>
            [DataMember]
            public long FromId { get; private set; }
            /// <summary>
            /// The unique identifier of an activity box which this connection goes to, i.e. an incoming connection.
            /// </summary>
            [DataMember]
            public long ToId { get; private set; }
            /// <summary>
            /// The line color of the connection.
            /// </summary>
            [DataMember]
            public System.Drawing.Color ForegroundColor { get; private set; }
            /// <summary>
            /// The line weight of the connection.
            /// </summary>
            [DataMember]
            public float LineWeight { get; private set; }

            /// <summary>
            /// Parentless constructor for local drawing. The color should already include alpha,
            /// normally from ColorToArgb.
            /// </summary>
            public Connector(long fromId, long toId, System.Drawing.Color foreColor, float lineWeight) : base(null)
            {
                FromId = fromId;
                ToId = toId;
                ForegroundColor = foreColor;
                LineWeight = lineWeight;
            }

            /// <summary>
            /// The color is taken from the service ARGB value as is, in the same way as TextBox.
            /// </summary>
            public Connector(LayoutShape parentShape, ServiceReference.Connector shape) : base(parentShape)
            {
                FromId = shape.FromId;
                ToId = shape.ToId;
                ForegroundColor = System.Drawing.Color.FromArgb((int)shape.ForegroundColor.value);
                LineWeight = shape.LineWeight;
            }
        }

        /// <summary>
        /// Represents a <see cref="Connector"/> with a 'straight' connection, i.e. a straight line which 
        /// connects two boxes (<see cref="TextBox"/>).
        /// </summary>
        [DataContract(Name = "StraightConnector", Namespace = Constants.API_NAMESPACE)]
        public class StraightConnector : Connector
        {
            /// <summary>
            /// The coordinate of the connection where it comes from.
            /// </summary>
            [DataMember]
            public PointF From { get; private set; }
            /// <summary>
            /// The coordinate of the connection where it goes to.
            /// </summary>
            [DataMember]
            public PointF To { get; private set; }

            /// <summary>
            /// Coordinates are in flowchart space. The margin is added to both ends, so (0, 0) to
            /// (200, 0) becomes (75, 75) to (275, 75).
            /// </summary>
            public StraightConnector(
                long fromId,
                long toId,
                float fromX,
                float fromY,
                float toX,
                float toY,
                int foreColor,
                float transparency,
                float lineWeight)
                : base(fromId, toId, ColorToArgb(foreColor, transparency), lineWeight)
            {
                // Must match the offset TextBox applies, or the connector ends will not touch the
                // boxes.
                From = new PointF(fromX + ExtraFlowchartMarginX, fromY + ExtraFlowchartMarginY);
                To = new PointF(toX + ExtraFlowchartMarginX, toY + ExtraFlowchartMarginY);
            }

            public StraightConnector(LayoutShape parentShape, ServiceReference.StraightConnector shape) : base(parentShape, shape)
            {
                From = new PointF(shape.From.x, shape.From.y);
                To = new PointF(shape.To.x, shape.To.y);
            }
        }

        /// <summary>
        /// Represents a <see cref="Connector"/> with a 'curved' connection, i.e. a curved line
        /// which connects two boxes (<see cref="TextBox"/>).
        /// </summary>
        [DataContract(Name = "CurvedConnector", Namespace = Constants.API_NAMESPACE)]
        public class CurvedConnector : Connector
        {
            /// <summary>
            /// Coordinates of the connection line.
            /// </summary>
            [DataMember]
            public PointF[] Points { get; private set; }

            /// <summary>
            /// No margin is added here. Callers must pass points that already include it, as
            /// GeneratePointsArray and GetConnectionSiteCoordinate do.
            /// </summary>
            public CurvedConnector(
                long fromId,
                long toId,
                PointF[] points,
                int foreColor,
                float transparency,
                float lineWeight)
                : base(fromId, toId, ColorToArgb(foreColor, transparency), lineWeight)
            {
                // The array is stored by reference, so later changes by the caller show up in the
                // layout.
                Points = points;
            }

            public CurvedConnector(LayoutShape parentShape, ServiceReference.CurvedConnector shape) : base(parentShape, shape)
            {
                // A null Points from the service throws in Select.
                Points = shape.Points.Select(item => new PointF(item.x, item.y)).ToArray();
            }
        }
    }
}
