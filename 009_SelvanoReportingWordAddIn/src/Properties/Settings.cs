/*
 * Six user-scoped settings (the service address, the user name, UseIwa and three UI switches) are
 * read and written through the ApplicationSettingsBase indexer, keyed by property name, and
 * everyone shares a single synchronized instance through Default. A setter changes only the value
 * held in memory. Writing it to the user's settings store is left to the base class's Save.
 */
using System.Configuration;

namespace Selvano.Reporting.Word.AddIn.Properties
{
    /// <summary>
    /// The user's saved connection settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns a synchronized wrapper around the new instance. Every caller of
        /// Default gets that same wrapper.
        /// </summary>
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DefaultWebServiceUrl
        {
            // The indexer key must match the property name exactly, or the lookup fails at run
            // time. The default empty string means no service is set up, and ThisAddIn startup
            // checks for that before configuring anything.
            get { return (string)this["DefaultWebServiceUrl"]; }
            set { this["DefaultWebServiceUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DefaultUserName
        {
            get { return (string)this["DefaultUserName"]; }
            set { this["DefaultUserName"] = value; }
        }

        /// <summary>
        /// Default value strings are converted to the property's type, so "False" reads back as the
        /// bool false until the user changes it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseIwa
        {
            get { return (bool)this["UseIwa"]; }
            set { this["UseIwa"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ProcessGuideUIActive
        {
            get { return (bool)this["ProcessGuideUIActive"]; }
            set { this["ProcessGuideUIActive"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ScoreCardUIActive
        {
            get { return (bool)this["ScoreCardUIActive"]; }
            set { this["ScoreCardUIActive"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool PortalUIActive
        {
            get { return (bool)this["PortalUIActive"]; }
            set { this["PortalUIActive"] = value; }
        }
    }
}
