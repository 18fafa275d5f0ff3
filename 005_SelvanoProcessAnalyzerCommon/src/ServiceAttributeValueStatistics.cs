/*
 * Pairs an attribute type and a string value with a long Count.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceAttributeValueStatistics
    {
        public int AttributeType;

        public long AttributeTypeId;

        public long Count;

        public string StringValue;
    }
}
