/*
 * An SQL operation bound to one connection and its transaction. It reports whether another session
 * has already committed or aborted that transaction, and it creates commands, which are text
 * commands with a timeout of 10000 by default.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils
{
    public interface ISqlDatabaseOperation
    {
        System.Data.Common.DbConnection Connection { get; }
        System.Data.Common.DbTransaction Transaction { get; }
        bool TransactionCommittedOrAbortedByAnotherSession { get; }

        /// <summary>
        /// A command on the connection, in its transaction.
        /// </summary>
        Microsoft.Data.SqlClient.SqlCommand CreateCommand(string commandStr = null, System.Data.CommandType commandType = System.Data.CommandType.Text, int timeout = 10000);

    }
}
