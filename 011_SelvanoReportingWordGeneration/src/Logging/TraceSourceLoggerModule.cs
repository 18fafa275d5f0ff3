/*
 * Before loading, builds a versioned log file path under the common application data folder,
 * creates its directory, and opens a tab-delimited trace listener on it. It then registers a
 * TraceSourceLoggerFactory around that listener as the kernel's logger factory. Load binds
 * nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Ninject.Core;
using Ninject.Core.Logging;

namespace Selvano.Reporting.Word.Generation.Logging
{
    public class TraceSourceLoggerModule : StandardModule
    {
        /// <summary>
        /// The major version number is appended directly after the trailing space.
        /// </summary>
        private const string ProfileRootFolder = @"SELVANO Software\SELVANO ";

        private readonly string logFileName;

        private readonly string profileLogFolder;

        public TraceSourceLoggerModule(string fileName, string profileLogFolder)
        {
            this.logFileName = fileName;
            this.profileLogFolder = profileLogFolder;
        }

        public override void BeforeLoad()
        {
            base.BeforeLoad();

            // The product version must have at least two dot-separated parts, or indexing
            // myVersion[1] throws.
            var myVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion.Split(".".ToCharArray());
            // Path is CommonApplicationData\ProfileRootFolder +
            // major\major.minor\profileLogFolder\fileName; product version 4.2.1 gives
            // "...\SELVANO 4\4.2\Logs\trace.log" for folder "Logs" and file "trace.log". The '\' in the folder names
            // become this platform's separator, and the folder is made if it is missing.
            var logPath = (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar +
                ProfileRootFolder + myVersion[0] + Path.DirectorySeparatorChar + myVersion[0] + "." + myVersion[1] + Path.DirectorySeparatorChar +
                this.profileLogFolder + Path.DirectorySeparatorChar + logFileName).Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            // The listener is given a file name, so it appends to an existing file rather than
            // replacing it.
            var delimitedListTrace = new DelimitedListTraceListener(logPath);

            delimitedListTrace.Delimiter = "\t";
            // Adds process-id and thread-id fields, separated by the tab delimiter, to each traced
            // line.
            delimitedListTrace.TraceOutputOptions = TraceOptions.ProcessId | TraceOptions.ThreadId;

            Kernel.Components.Connect<ILoggerFactory>(new TraceSourceLoggerFactory(delimitedListTrace));
        }

        public override void Load()
        {
        }
    }
}
