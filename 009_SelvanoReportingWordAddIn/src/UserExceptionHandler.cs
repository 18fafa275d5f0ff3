using System.Windows.Forms;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// Tells the user why the web service can't be used and goes on without it: the managers then get no
    /// data provider and show nothing.
    /// </summary>
    internal class UserExceptionHandler : IExceptionHandler
    {
        public bool HandleException(SelvanoWebServiceException selvanoException)
        {
            MessageBox.Show(selvanoException.Message, "SELVANO Add-in for Microsoft Office", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Not asked for, since no request is tried again.
        /// </summary>
        public IConfiguration GetNewConfiguration(IConfiguration defaultConfiguration)
        {
            return null;
        }
    }
}
