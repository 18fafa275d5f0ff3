namespace Selvano.Reporting.Word.BusinessLogic
{
    using Ninject.Core;

    /// <summary>
    /// Process-wide kernel; Instance stays null until Initialize has been called.
    /// </summary>
    public sealed class SingletonKernel : StandardKernel
    {
        /// <summary>
        /// Names of context variables; callers must use these exact strings, since lookups match by
        /// name.
        /// </summary>
        public const string ContextVariableSearchStrategy = "searchStrategyType";
        public const string ContextVariableReportFormat = "reportFormat";

        private SingletonKernel(params IModule[] modules) : base(modules)
        {
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static SingletonKernel Instance { get; private set; }

        /// <summary>
        /// Initializes singleton for first time or with reset.
        /// </summary>
        /// <param name="modules"> The modules. </param>
        public static void Initialize(params IModule[] modules)
        {
            // Re-initializing disposes the previous kernel, so objects it created may no longer be
            // usable.
            if (Instance != null)
            {
                Instance.Dispose();
                Instance = null;
            }

            Instance = new SingletonKernel(modules);
        }
    }
}
