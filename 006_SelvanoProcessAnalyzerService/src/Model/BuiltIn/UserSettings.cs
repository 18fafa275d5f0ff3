using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Model.BuiltIn
{
    /// <summary>
    /// The user's settings as the UI posts them: name and value (a null value leaves the setting as it is).
    /// </summary>
    public class UserSettings : Dictionary<string, string>
    {
    }
}
