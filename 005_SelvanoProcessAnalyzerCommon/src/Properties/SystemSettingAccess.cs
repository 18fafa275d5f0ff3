/*
 * Access flags for system settings. ReadWrite is zero, and ReadOnly and Secret are separate bits
 * that can combine.
 */
using System;

namespace Selvano.ProcessAnalyzer.Common.Properties;

[Flags]
internal enum SystemSettingAccess
{
    ReadWrite = 0,
    ReadOnly = 1 << 0,
    Secret = 1 << 1
}
