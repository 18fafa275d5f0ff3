/*
 * Describes an attribute type by id, owning model id, name, column data type and kind.
 */
using System;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceAttributeType
    {
        public ColumnDataType DataType;

        public long Id;

        public long ModelId;

        public string Name;

        public ExtraAttributeType Type;
    }
}
