namespace Selvano.WebServices.Client {

    /// <summary>
    /// Interface for error reporter implementation.
    /// </summary>
    public interface IReportSelvanoError {
        /// <summary>
        /// reports an error
        /// </summary>
        /// <param name="msg">message</param>
        /// <param name="e">catch exception</param>
        void Report(string msg, System.Exception e);
    }

}
