/*
 * Lets an implementer receive a WCF ServiceHost through its single method, RegisterServiceHost.
 */
using System.ServiceModel;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// See <see cref="WebServiceBase.ListenPort"/>
    /// </summary>
    public interface IServiceHostRegistration
    {
        void RegisterServiceHost(ServiceHost svcHost);
    }
}
