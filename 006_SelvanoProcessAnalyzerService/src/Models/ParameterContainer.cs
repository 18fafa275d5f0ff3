using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    /// <summary>
    /// Parameters posted as a JSON object of names and values (the settings of an analysis).
    /// </summary>
    public class ParameterContainer : Dictionary<string, string>
    {
    }
}
