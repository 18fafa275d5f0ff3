/*
 * Base type giving derived service objects a string-to-string payload map.
 */
using Selvano.Utils;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServicePayloadObject
    {
        public Dictionary<string, string> Payload;
    }
}
