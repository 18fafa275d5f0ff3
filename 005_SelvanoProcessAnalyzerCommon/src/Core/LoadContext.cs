namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// State of loading one model into the cache.
    /// </summary>
    internal struct LoadContext
    {
        public long modelId;
    }
}
