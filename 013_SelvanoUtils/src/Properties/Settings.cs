using System.Configuration;

namespace Selvano.Utils.Properties
{
    /// <summary>
    /// Settings.Default holds the application options; the host binds them from the "Application"
    /// configuration section.
    /// </summary>
    public sealed class Settings : ApplicationOptions
    {
        public static Settings Default { get; set; } = new Settings();

        /// <summary>
        /// The options as setting properties, each with its current value as the value written to the log.
        /// </summary>
        public SettingsPropertyCollection Properties
        {
            get
            {
                var collection = new SettingsPropertyCollection();
                foreach (var property in typeof(ApplicationOptions).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    collection.Add(new SettingsProperty(property.Name) { PropertyType = property.PropertyType, DefaultValue = property.GetValue(this) });
                }

                return collection;
            }
        }
    }
}
