/*
 * Marks a property as set by the database on insert, leaving any value set in code out of the
 * INSERT, as is done for identity keys.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities
{
    public static class PropertyBuilderExtensions
    {
        public static void Identity<TProperty>(this PropertyBuilder<TProperty> property)
        {
            property.ValueGeneratedOnAdd()
                  .Metadata
                  .SetBeforeSaveBehavior(PropertySaveBehavior.Ignore);
        }
    }
}
