/*
 * Hands out a new HttpClient over a new HttpClientHandler on each call, and the callers shown
 * dispose it after one request.
 */
using System.Net.Http;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    internal sealed class DefaultOpenAiHttpClientFactory : IOpenAiHttpClientFactory
    {
        public HttpClient CreateClient()
        {
            return new HttpClient(new HttpClientHandler());
        }
    }
}
