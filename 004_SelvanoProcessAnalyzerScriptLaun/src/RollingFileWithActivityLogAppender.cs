/*
 * Adds an activityId property to each logging event, taken from the current System.Diagnostics
 * activity or empty when none exists, before writing it to rolling files.
 */
using log4net.Appender;
using log4net.Core;
using System.Diagnostics;

namespace Selvano.ProcessAnalyzer.ScriptLauncher
{
    public class RollingFileWithActivityLogAppender : RollingFileAppender
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            ((log4net.Util.ReadOnlyPropertiesDictionary)loggingEvent.Properties)["activityId"] = Activity.Current?.Id  ?? "";
            base.Append(loggingEvent);
        }
    }
}
