namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// Settings of a model's data source, as far as the service's single sign-on uses them.
    /// </summary>
    public static class ModelDataSourceConfiguration
    {
        /// <summary>
        /// The code the UI gets in "#?sys:showerror=" when a single sign-on fails (2 is any other error).
        /// </summary>
        public enum SsoLoginErrorCode
        {
            SsoProtocolError = 3,
            PANotFound = 4,
            PAUserNotActive = 5,
            UserLoginDisabled = 6
        }
    }
}
