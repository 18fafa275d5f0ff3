using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Fault asking the user to approve the upgrade of the previous version's standalone database
    /// found in the given file.
    /// </summary>
    public class DatabaseUpgradeUserApproval : ErrorContext
    {
        public DatabaseUpgradeUserApproval(string message)
            : base(message)
        {
        }

        public static Exception Make(string previousDatabaseFile)
        {
            var message = $"A database of the previous version was found in '{previousDatabaseFile}'. Approve its upgrade to continue.";
            return new FaultException<DatabaseUpgradeUserApproval>(new DatabaseUpgradeUserApproval(message), message);
        }
    }

    /// <summary>
    /// Fault telling that the user chose not to upgrade the previous version's database.
    /// </summary>
    public class DatabaseUpgradeSkipped : ErrorContext
    {
        public DatabaseUpgradeSkipped(string message)
            : base(message)
        {
        }

        public static Exception Make(string message = null)
        {
            message ??= "The database upgrade was skipped.";
            return new FaultException<DatabaseUpgradeSkipped>(new DatabaseUpgradeSkipped(message), message);
        }
    }
}
