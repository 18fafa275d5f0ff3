/*
 * Value types a system setting can hold, with Automatic as the zero default.
 */
namespace Selvano.ProcessAnalyzer.Common.Properties;

internal enum SystemSettingValueType
{
    Automatic = 0,
    String = 1,
    Boolean = 2,
    Integer = 3,
    Json = 4
}
