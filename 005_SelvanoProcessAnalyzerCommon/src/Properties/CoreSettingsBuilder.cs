using Selvano.Utils;
using System.Collections.Generic;
using System.Threading;

namespace Selvano.ProcessAnalyzer.Common.Properties
{
    /// <summary>
    /// Builds a process analyzer core settings instance.
    /// </summary>
    /// <remarks>
    /// Builds <see cref="CoreSettings"/> instances.
    /// </remarks>
    public class CoreSettingsBuilder
    {

        private readonly string connectionString;

        public CoreSettingsBuilder(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Constructs the settings object that is to be used by the Core. The settings get loaded from the 
        /// various settings providers and configuration files.
        /// </summary>
        /// <returns>
        /// The process analyzer settings object.
        /// </returns>
        public ICoreSettings<CoreSettings> Build()
        {
            // Order matters: each provider receives the previous result, so environment values are
            // applied after, and over, the database values.
            return new CoreSettingsBuilder<CoreSettings>()
                .AddProvider(new DatabaseCoreSettingsProvider(connectionString))
                .AddProvider(new EnvironmentCoreSettingsProvider())
                .Build();
        }
    }

    /// <summary>
    /// Builds an <see cref="ICoreSettings{TSettings}"/> instance.
    /// </summary>
    public class CoreSettingsBuilder<TSettings> where TSettings : class
    {
        /// <summary>
        /// Core settings providers added.
        /// </summary>
        private readonly List<ICoreSettingsProvider<TSettings>> coreSettingsProviders = new List<ICoreSettingsProvider<TSettings>>();

        /// <summary>
        /// Creates the settings.
        /// </summary>
        /// <returns>
        /// The settings object. A singleton instance per invocation.
        /// </returns>
        public ICoreSettings<TSettings> Build()
        {
            // The array is copied, so providers added after Build do not affect the returned
            // settings.
            return new CoreSettingsAdapter(coreSettingsProviders.ToArray());
        }

        public CoreSettingsBuilder<TSettings> AddProvider(ICoreSettingsProvider<TSettings> provider)
        {
            coreSettingsProviders.Add(provider);
            return this;
        }

        /// <summary>
        /// Adapts <see cref="ICoreSettingsProvider{TSettings}"/>s into an <see cref="ICoreSettings{TSettings}"/>.
        /// </summary>
        private class CoreSettingsAdapter : ICoreSettings<TSettings>
        {
            private readonly object updateLock;
            private ICoreSettingsProvider<TSettings>[] coy;

            /// <summary>
            /// Read with Volatile as core settings get updated dynamically.
            /// </summary>
            private TSettings cachedSettings;

            public CoreSettingsAdapter(ICoreSettingsProvider<TSettings>[] coreSettingsProviders)
            {
                coy = coreSettingsProviders;
                updateLock = new object();
            }

            public TSettings Current => GetCoreSettings(false);

            public TSettings GetCoreSettings(bool update = true)
            {
                // Fast path.
                if (!update)
                {
                    // Lock-free read of the last published settings; it returns them only when a
                    // refresh was not requested.
                    var cached = Volatile.Read(ref cachedSettings);
                    if (cached is not null)
                        return cached;

                }

                // Serializes reloads so concurrent callers do not load providers in parallel; the
                // second check stops a caller that waited on the lock from reloading after another
                // has just published.
                lock (updateLock)
                {
                    // Check again within lock.
                    if (!update)
                    {
                        var cached = Volatile.Read(ref cachedSettings);
                        if (cached is not null)
                            return cached;

                    }

                    // The first provider is passed null and has to create the settings object. If
                    // every provider returns null, nothing is cached, and each later read reloads.
                    TSettings res = null;
                    foreach (ICoreSettingsProvider<TSettings> provider in coy)
                        res = provider.LoadCoreSettings(res);

                    // Publishes the new object atomically, so lock-free readers see either the old
                    // or the new settings, never a partly built one.
                    _ = Interlocked.Exchange(ref cachedSettings, res);

                    return cachedSettings;
                }
            }
        }
    }
}
