namespace Selvano.Reporting.Word.BusinessLogic
{
    using Ninject.Core;

    /// <summary>
    /// The session configuration.
    /// </summary>
    public class SessionConfiguration: ISessionConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SessionConfiguration"/> class.
        /// </summary>
        [Inject]
        public SessionConfiguration()
        {
        }

        /// <summary>
        /// Gets or sets the session ID.
        /// </summary>
        public string SessionId { get; set; }
    }
}
