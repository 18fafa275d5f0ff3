/*
 * Layout holds a bounding rectangle and top-level shapes; each shape may nest child shapes to any
 * depth.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceLayout
    {
        public ServiceRectangleF Extents;

        public ServiceShape[] Shapes;
    }

    public class ServiceShape
    {
        public ServiceShape[] ChildShapes;
    }
}
