/*
 * Tracks where attributes are placed across numbered tables that each hold at most 300, keeping a
 * table index that starts at 1 and the attribute count in the current table.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql
{
    public static class ExtensionMethods
    {
        public class AttributeTableIndex
        {
            public long TableNameIndex { get; set; }
            public long AttributeCount { get; set; }

            public AttributeTableIndex(long tableNameIndex = 1, long attributeCount = 1)
            {
                // Index 0 becomes 1. Counts above 300 are reduced by 300 for each earlier table
                // and floored at 1, so index 3 with 650 gives 50, while counts up to 300 stay as
                // given.
                TableNameIndex = tableNameIndex == 0 ? 1 : tableNameIndex;
                if (attributeCount > 300)
                {
                    long removeFromIndexCounter = (TableNameIndex - 1) * 300;
                    attributeCount = attributeCount - removeFromIndexCounter;
                    if (attributeCount <= 0)
                    {
                        attributeCount = 1;
                    }
                }
                AttributeCount = attributeCount;
            }

            public long AddCount(long amount = 1)
            {
                return AttributeCount += amount;
            }

            /// <summary>
            /// Starts the next table holding amount attributes and returns the new index.
            /// </summary>
            public long NewIndex(long amount = 1)
            {
                AttributeCount = amount;
                return ++TableNameIndex;
            }

            /// <summary>
            /// True while the total stays at or below 300; for example, 299 plus 1 fits, but 300
            /// plus 1 does not.
            /// </summary>
            public bool FitInCurrentIndex(long amount = 1)
            {
                return AttributeCount + amount < 301;
            }
        }
    }
}
