// Stand-in for System.Data.SqlLocalDb: manages SQL Server LocalDB instances through the SqlLocalDB.exe tool (Windows only).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Data.SqlLocalDb
{
    public interface ISqlLocalDbApi
    {
        bool IsLocalDBInstalled();
        IEnumerable<string> Versions { get; }
        void CreateInstance(string instanceName, string version);
        string StartInstance(string instanceName);
        void StopInstance(string instanceName, TimeSpan timeout);
        void DeleteInstance(string instanceName);
        IList<string> GetInstanceNames();
    }

    public class SqlLocalDbApiWrapper : ISqlLocalDbApi
    {
        private const string InstalledVersionsKey = @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions";

        public bool IsLocalDBInstalled()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return false;
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(InstalledVersionsKey);
            return key != null && key.GetSubKeyNames().Length > 0;
        }

        /// <summary>
        /// The installed versions as "major.minor", e.g. "13.0".
        /// </summary>
        public IEnumerable<string> Versions => Run("versions")
            .Select(line => Regex.Match(line, @"\((\d+\.\d+)\.").Groups[1].Value)
            .Where(version => version.Length > 0)
            .ToList();

        public void CreateInstance(string instanceName, string version) => Run($"create \"{instanceName}\" {version}");

        /// <summary>
        /// Starts the instance and returns its named pipe.
        /// </summary>
        public string StartInstance(string instanceName)
        {
            Run($"start \"{instanceName}\"");
            return Run($"info \"{instanceName}\"")
                .Select(line => Regex.Match(line, @"^\s*Instance pipe name:\s*(\S+)").Groups[1].Value)
                .FirstOrDefault(pipe => pipe.Length > 0);
        }

        public void StopInstance(string instanceName, TimeSpan timeout) => Run($"stop \"{instanceName}\" -t {(int)timeout.TotalSeconds}");

        public void DeleteInstance(string instanceName) => Run($"delete \"{instanceName}\"");

        public IList<string> GetInstanceNames() => Run("info").Where(line => line.Trim().Length > 0).Select(line => line.Trim()).ToList();

        /// <summary>
        /// Unlike the library, which calls the LocalDB instance API in-process, this stub starts
        /// SqlLocalDB.exe, which must be found on the PATH, and throws on any non-zero exit.
        /// </summary>
        private static List<string> Run(string arguments)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException("SQL Server LocalDB runs only on Windows.");
            var startInfo = new ProcessStartInfo("SqlLocalDB.exe", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"SqlLocalDB.exe {arguments} failed: {error.Trim()}{output.Trim()}");
            return output.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        }
    }
}
