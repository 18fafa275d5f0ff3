/*
 * Connector shapes link a FromId to a ToId with a colour and line weight; subclasses hold either
 * two end points or a point array for curves.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceConnector : ServiceShape
    {
        public ServiceColor ForegroundColor;

        public long FromId;

        public float LineWeight;

        public long ToId;
    }

    public class ServiceStraightConnector : ServiceConnector
    {
        public ServicePointF From;

        public ServicePointF To;
    }

    public class ServiceCurvedConnector : ServiceConnector
    {
        public ServicePointF[] Points;
    }
}
