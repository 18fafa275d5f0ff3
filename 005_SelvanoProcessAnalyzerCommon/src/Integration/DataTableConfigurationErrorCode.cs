/*
 * Codes for foreign key configuration errors: a missing target table, target column or source
 * column.
 */
namespace Selvano.ProcessAnalyzer.Common.Integration;

enum DataTableConfigurationErrorCode
{
    ForeignKeyTargetMissing,
    ForeignKeyTargetColumnMissing,
    ForeignKeySourceColumnMissing,
}
