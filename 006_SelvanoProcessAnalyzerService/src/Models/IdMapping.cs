using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    /// <summary>
    /// The ids a client gave to new objects (negative) mapped to the ids they were saved with.
    /// </summary>
    public class IdMapping : Dictionary<long, long>
    {
    }
}
