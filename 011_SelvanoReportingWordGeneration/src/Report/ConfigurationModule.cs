/*
 * Registers the Ninject bindings that map the reporting interfaces to their implementations. The
 * Word report generator is chosen by the context variable "reportFormat": Docx gives
 * DocxReportGenerator and Doc gives DocReportGenerator. The web service client comes from
 * Manager.Instance. Manager.Init sets Client and Instance before it initializes the kernel with
 * this module, and that order must be kept. The cache manager is a constant, and the result cache,
 * object factory and session configuration are bound as singletons.
 */
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Ninject.Conditions;
using Ninject.Core;
using Ninject.Core.Behavior;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface;

namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
	/// Bindings for dependency injections
	/// </summary>
    internal class ConfigurationModule : StandardModule
	{
		public override void Load()
		{
            // Manager.Instance is read at load time, so it must already be set or this line throws
            // a NullReferenceException.
            this.Bind<IService>().ToConstant(Manager.Instance.Client);
            this.Bind<IExceptionHandler>().To<ConfigurationExceptionHandler>();

            // Load and bind commands to be used
            this.Bind<IReportGenerator>().To<DocxReportGenerator>().Only(When.Context.Variable("reportFormat").EqualTo(ReportFormat.Docx));
            // Only Doc and Docx have generator bindings here, so the resolving context must carry
            // one of those two values.
            this.Bind<IReportGenerator>().To<DocReportGenerator>().Only(When.Context.Variable("reportFormat").EqualTo(ReportFormat.Doc));
            
            // Dependency injection to get the SELVANO functionality from the SELVANO engine
            this.Bind<ISelvanoWebServiceDataProvider>().To<SelvanoWebServiceServerSideDataProvider>();
            this.Bind<ISelvanoDataProviderAdaptor>().To<SelvanoServerSideDataProviderAdaptor>();
            // GetCacheManager is called once, when the module loads, and every resolution shares
            // that one instance.
            this.Bind<ICacheManager>().ToConstant(CacheFactory.GetCacheManager());
            // Bound as a singleton, so cached web service results are shared by every component
            // that receives this cache.
            this.Bind<IWebServiceResultCache>().To<WebServiceResultCache>().Using<SingletonBehavior>();
            this.Bind<Selvano.Reporting.Word.BusinessLogic.IReportManager>().To<ReportManager>();
            this.Bind<IActionsManager>().To<ActionsManager>();
            this.Bind<IProcessGuideManager>().To<ProcessGuideManager>();
            this.Bind<IScoreCardManager>().To<ScoreCardManager>();
            this.Bind<IUserManager>().To<UserManager>();
            this.Bind<IGenericObjectManager>().To<GenericObjectManager>();
            this.Bind<IObjectFactory>().To<ObjectFactory>().Using<SingletonBehavior>();

            // Dependendency injection for Tag execution engine
            this.Bind<ITagExecutionEngine>().To<TagExecutionEngine>();

			// Dependency injection for ISessionConfiguration
			this.Bind<ISessionConfiguration>().To<SessionConfiguration>().Using<SingletonBehavior>();
            }
	}
}
