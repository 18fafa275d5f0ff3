/*
 * Declares one call that replaces the web service data provider an object manager uses.
 */
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public interface IObjectManager
    {
        void OverrideWebServiceProvider(ISelvanoWebServiceDataProvider overridingDataProvider);
    }
}
