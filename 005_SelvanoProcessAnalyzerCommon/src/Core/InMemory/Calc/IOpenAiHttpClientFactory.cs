/*
 * Supplies HttpClient instances through a single CreateClient method.
 */
using System.Net.Http;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;

internal interface IOpenAiHttpClientFactory
{
    HttpClient CreateClient();
}
