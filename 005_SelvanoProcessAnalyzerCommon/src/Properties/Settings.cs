/*
 * Declares two settings contracts. A provider loads settings, optionally starting from initial
 * ones. An accessor exposes the current settings and fetches them, updating by default.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Properties;

public interface ICoreSettingsProvider<TSettings>
{
    TSettings LoadCoreSettings(TSettings? initialSettings = default);
}

public interface ICoreSettings<out TSettings>
{
    TSettings Current { get; }

    TSettings GetCoreSettings(bool update = true);
}
