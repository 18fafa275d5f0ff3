namespace Selvano.ProcessAnalyzer.Common.Properties
{
    /// <summary>
    /// Application settings: Settings.Default is the ApplicationOptions of section "Application", which the host binds at start.
    /// </summary>
    public static class Settings
    {
        public static ApplicationOptions Default { get; set; } = new ApplicationOptions();
    }
}
