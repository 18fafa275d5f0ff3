/*
 * Result codes for restoring a metadata snapshot from JSON. Success comes first, followed by
 * failures for invalid or empty JSON, import exceptions, missing names, and unsupported script,
 * attribute, filter or primitive settings.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal enum MetadataRestoreErrorCode
{
    Success,
    InvalidJsonFormat,
    EmptyJsonString,
    ProjectNameRequired,
    ImportException,
    DataTableNameRequired,
    ModelNameRequired,
    DashboardNameRequired,
    ScriptNameRequired,
    ScriptLanguageRequired,
    ScriptLanguageNotSupported,
    ModelAttributeNameRequired,
    ModelAttributeTypeRequired,
    ModelAttributeTypeNotSupported,
    ModelAttributeContentRequired,
    FilterNameRequired,
    FilterPublishModeNotSupported,
    MultipleDefaultFiltersNotSupported,
    ScriptConfigurationIsNotValid,
    ScriptMcpPrimitiveTypeNotSupported
}
