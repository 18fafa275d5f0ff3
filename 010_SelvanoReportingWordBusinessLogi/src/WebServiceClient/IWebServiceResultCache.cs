namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Cache for query results.
    /// </summary>
    public interface IWebServiceResultCache
    {
        /// <summary>
        /// Adds new value to cache.
        /// </summary>
        /// <param name="value">Value to add.</param>
        /// <param name="cacheIdParts">List of id parts for value.</param>
        void Add(object value, params string[] cacheIdParts);

        /// <summary>
        /// Gets value from cache.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="cacheIdParts">List of id parts for value.</param>
        /// <returns>Cached value.</returns>
        T GetValue<T>(params string[] cacheIdParts);
    }
}
