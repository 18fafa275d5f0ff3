/*
 * Registers the Word add-in's services with a Ninject kernel. The configuration and the cache
 * manager are fixed instances, and the result cache and object factory are singletons. The
 * managers and the tag engine are bound by interface. The search strategies and report generators
 * are bound under conditions on a context variable, so a request carrying a search root or a
 * report format gets the matching implementation. Load binds the configuration held since
 * construction.
 */
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Ninject.Conditions;
using Ninject.Core;
using Ninject.Core.Behavior;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Search;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.Reporting.Word.Generation.Report;
using Selvano.Reporting.Word.UI.Controls.Controllers;

namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// Bindings of the add-in: the client side of the SELVANO web service.
    /// </summary>
    internal class AddInModule : StandardModule
    {
        private readonly IConfiguration configuration;

        /// <param name="configuration">The connection settings every manager and search strategy shares.</param>
        public AddInModule(IConfiguration configuration)
        {
            // Kept only until Load binds it; the constructor itself registers nothing.
            this.configuration = configuration;
        }

        public override void Load()
        {
            // A constant binding: every component that asks for IConfiguration gets this one
            // instance.
            this.Bind<IConfiguration>().ToConstant(configuration);
            this.Bind<IUIController>().To<UIController>();

            // The client provider opens its own session with the configured server.
            this.Bind<ISelvanoWebServiceDataProvider>().To<SelvanoWebServiceDataProvider>();
            this.Bind<ISelvanoDataProviderAdaptor>().To<SelvanoDataProviderAdaptor>();
            // The cache manager is fetched from the factory once, when Load runs, and that
            // instance is handed out from then on.
            this.Bind<ICacheManager>().ToConstant(CacheFactory.GetCacheManager());
            // Singleton, so the components resolving it from one kernel share one result cache.
            this.Bind<IWebServiceResultCache>().To<WebServiceResultCache>().Using<SingletonBehavior>();
            this.Bind<IObjectFactory>().To<ObjectFactory>().Using<SingletonBehavior>();

            this.Bind<IReportManager>().To<ReportManager>();
            this.Bind<IActionsManager>().To<ActionsManager>();
            this.Bind<IProcessGuideManager>().To<ProcessGuideManager>();
            this.Bind<IScoreCardManager>().To<ScoreCardManager>();
            this.Bind<IUserManager>().To<UserManager>();
            this.Bind<IGenericObjectManager>().To<GenericObjectManager>();

            // The object picker asks for a strategy by the search root it shows.
            this.Bind<ISearchStrategy>().To<ProcessGuideModelSearchStrategy>().Only(When.Context.Variable(SingletonKernel.ContextVariableSearchStrategy).EqualTo(SearchRoot.ProcessGuide));
            // Each strategy binding holds only when the context variable equals its own search
            // root, so the four roots here pick four different classes.
            this.Bind<ISearchStrategy>().To<ScoreCardModelSearchStrategy>().Only(When.Context.Variable(SingletonKernel.ContextVariableSearchStrategy).EqualTo(SearchRoot.ScoreCard));
            this.Bind<ISearchStrategy>().To<UsersGroupsSearchStrategy>().Only(When.Context.Variable(SingletonKernel.ContextVariableSearchStrategy).EqualTo(SearchRoot.UsersAndGroups));
            this.Bind<ISearchStrategy>().To<ActionsSearchStrategy>().Only(When.Context.Variable(SingletonKernel.ContextVariableSearchStrategy).EqualTo(SearchRoot.Actions));

            // Reports made from the ribbon: the generator is chosen by the template's format.
            this.Bind<IReportGenerator>().To<DocxReportGenerator>().Only(When.Context.Variable(SingletonKernel.ContextVariableReportFormat).EqualTo(ReportFormat.Docx));
            // With only Docx and Doc bound, a request with any other report format matches no
            // generator binding in this module.
            this.Bind<IReportGenerator>().To<DocReportGenerator>().Only(When.Context.Variable(SingletonKernel.ContextVariableReportFormat).EqualTo(ReportFormat.Doc));
            this.Bind<ITagExecutionEngine>().To<TagExecutionEngine>();
        }
    }
}
