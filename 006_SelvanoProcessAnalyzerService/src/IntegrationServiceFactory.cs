/*
 * Empty factory class; all its behavior comes from ServiceFactory<IntegrationService>.
 */
using System.ServiceModel.Activation;

namespace Selvano.ProcessAnalyzer.Service
{
	public class IntegrationServiceFactory : ServiceFactory<IntegrationService>
	{
	}
}
