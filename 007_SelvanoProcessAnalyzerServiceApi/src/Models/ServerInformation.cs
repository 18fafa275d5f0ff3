/*
 * Flat public fields that describe the server to clients. They cover version strings for the
 * server, protocol, database and file format, and the code revision. They also hold default UI
 * settings, whether SSO is configured, whether the activation is valid, and the names of enabled
 * features.
 */
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class ServerInformation
    {
        public string serverVersion;
        public bool ssoConfigured;
        public string defaultUiLanguage;
        public string defaultDateFormat;
        public string defaultFirstDayOfWeek;
        public string defaultUse12HourClock;
        public string wcfProtocolVersion;
        public string databaseMajorVersion;
        public string databaseMinorVersion;
        public string databaseInitializedForVersion;
        public string pacmFileVersion;
        public string codeRevision;
        public bool hasValidActivation;
        public List<string> enabledFeatures;
    }
}
