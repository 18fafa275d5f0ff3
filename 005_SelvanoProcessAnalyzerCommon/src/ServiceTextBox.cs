/*
 * Rectangular text shape with text, font size, colours, line weight and alignment.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceTextBox : ServiceShape
    {
        public ServiceStringAlignment Alignment;

        public ServiceColor BackgroundColor;

        public float FontSize;

        public ServiceColor ForegroundColor;

        public float LineWeight;

        public ServiceRectangleF Rectangle;

        public string Text;

        /// <summary>
        /// Vertical alignment is a long, unlike Alignment, which uses the ServiceStringAlignment
        /// type.
        /// </summary>
        public long VAlignment;
    }
}
