/*
 * Holds server, database and UI default values as public fields that Json.NET serializes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Models;

public class ServerInformation
{
    public string serverVersion;
    public string defaultUiLanguage;
    public string defaultDateFormat;
    /// <summary>
    /// When null, Json.NET leaves this field out of the output rather than writing null, and
    /// defaultUse12HourClock below does the same; all other fields are written even when null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? defaultFirstDayOfWeek;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? defaultUse12HourClock;
    public string databaseMajorVersion;
    public string databaseMinorVersion;
    public string databaseInitializedForVersion;
    public string pacmFileVersion;
    public string codeRevision;
    public bool hasValidActivation;
    public string openAIDefaultModel;
    public List<string> enabledFeatures;
    public string aiAgentDefaultModel;
}
