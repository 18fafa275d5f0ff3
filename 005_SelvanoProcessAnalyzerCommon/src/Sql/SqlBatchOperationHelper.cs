/*
 * Accumulates parameterised SQL statements into one command text and executes them as a single
 * batch once ten statements have been added, on Flush, or on Dispose. Callers first register a
 * statement's parameters with AddParameter, which suffixes each name with the statement's position
 * in the batch. They then call AddCommand, whose {n} placeholders are replaced by those suffixed
 * names in registration order. One SqlCommand is created lazily from Operation and reused for
 * every batch, and Flush clears its parameters and text after each execution. ImportAttributeTypes
 * uses this to insert attribute type names, read their generated ids from output parameters after
 * each execution, and then add storage columns for the new types.
 */
using Selvano.ProcessAnalyzer.Common.Core.Sql;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// Extension for SqlMsCommand to provide command batching.
    /// </summary>
    /// <example>
    /// For example:
    /// <code>
    /// 
    /// for (int i = 0; i < 10000; i++)
    /// {
    ///     using (SqlBatchOperationHelper helper = new SqlBatchOperationHelper(transaction))
    ///     {
    ///         helper.AddParameter(new SqlParameter("@aa", SqlDbType.Int, 0, "aa")).Value = i;
    ///         helper.AddParameter(new SqlParameter("@bb", SqlDbType.BigInt, 0, "bb")).Value = 1231233;
    ///         helper.AddParameter(new SqlParameter("@cc", SqlDbType.Char, dataPool.ParameterSize.C, "cc")).Value = "random";
    ///         helper.AddCommand("INSERT tmp (aa,bb,cc) VALUES ({0},{1},{2})");
    ///     }
    /// }
    /// </code>
    /// </example>
    public class SqlBatchOperationHelper : IDisposable
    {
        #region Private members

        /// <summary>
        /// Parameters registered since the last AddCommand; their names fill that statement's
        /// placeholders, and the list is emptied once the statement is appended.
        /// </summary>
        readonly List<SqlParameter> parametersForCurrentIndex;
        /// <summary>
        /// One-based position of the next statement in the batch. It serves both as the parameter
        /// name suffix and as the count that triggers a flush, and it is reset to 1 after every
        /// execution.
        /// </summary>
        int paramIndex;
        /// <summary>
        /// Statements appended since the last execution, concatenated without any separator between
        /// them.
        /// </summary>
        StringBuilder commandText;
        /// <summary>
        /// Created on the first AddParameter or AddCommand and kept across batches; its parameter
        /// collection holds every parameter of the pending batch.
        /// </summary>
        SqlCommand command;

        #endregion

        #region Properties

        /// <summary>
        /// maximum number of commands to be put into single command
        /// </summary>
        public const int BATCH_OPERATION_MAXIMUM_SIZE = 10; // maximum number of commands to be put into single command

        /// <summary>
        /// Supplies the command that every batch is executed on.
        /// </summary>
        public SqlDatabaseOperation Operation { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for batch helper.
        /// </summary>
        /// <param name="operation">A SqlMsTransaction instance, the commands are created from this instance</param>
        public SqlBatchOperationHelper(SqlDatabaseOperation operation)
        {
            Operation = operation;

            commandText = new StringBuilder();
            parametersForCurrentIndex = new List<SqlParameter>();
        }

        #endregion

        #region Dispose pattern and cleaning

        /// <summary>
        /// Destructor for batch helper
        /// </summary>
        ~SqlBatchOperationHelper()
        {
            // The finalizer path does nothing, so statements still pending when the helper is only
            // garbage collected are never executed.
            Dispose(false);
        }

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Executes any statements still pending, which is why a using block around the
                // helper is enough to run a partial batch; a database exception propagates out of
                // Dispose.
                Flush();

                // Dropping the reference makes a later AddParameter or AddCommand create a fresh
                // command.
                command = null;
            }
        }

        #endregion

        #region SqlBatchOperationHelper functionality

        /// <summary>
        /// Add a parameter to current command. This function must be used before AddCommand.
        /// </summary>
        /// <param name="param">Parameter to add</param>
        /// <returns>Same parameter as given but with renamed name</returns>
        public SqlParameter AddParameter(SqlParameter param)
        {
            if (command == null)
            {
                // Lazily creates the shared command with the same arguments AddCommand uses and
                // starts a new batch, so parameters may be added before the first statement.
                command = Operation.CreateCommand(null, CommandType.Text, 10000);
                paramIndex = 1;
                parametersForCurrentIndex.Clear();
            }

            // Suffixes the name with the statement's batch position so that repeated statements
            // don't collide: the third statement's "@id" becomes "@id3". The caller's parameter
            // object is renamed in place.
            param.ParameterName = param.ParameterName + paramIndex.ToString();
            parametersForCurrentIndex.Add(param);
            // The same parameter object is returned, so callers can keep it and read an output
            // value after the batch executes.
            return command.Parameters.Add(param);
        }

        /// <summary>
        /// Adds a command to current batch. Command is formatted string of it's parameters.
        /// </summary>
        /// <param name="commandStr">Command to be added.</param>
        /// <returns>True if command was flushed and executed, false if not</returns>
        public bool AddCommand(string commandStr)
        {
            if (command == null)
            {
                command = Operation.CreateCommand(null, CommandType.Text, 10000);
                paramIndex = 1;
                parametersForCurrentIndex.Clear();
            }

            // Replaces positional placeholders with this statement's parameter names in the order
            // they were added. With @id, @modelId and @name registered for the second statement,
            // {0},{1},{2} become @id2,@modelId2,@name2. Literal braces in commandStr are read as
            // format items, and a placeholder beyond the registered count makes string.Format
            // throw.
            commandText.Append(string.Format(commandStr, parametersForCurrentIndex.Select(param => param.ParameterName).ToArray()));

            // The tenth statement (paramIndex 10 against a maximum of 10) triggers execution;
            // Flush resets the index, so the increment below is skipped.
            if (paramIndex >= BATCH_OPERATION_MAXIMUM_SIZE)
            {
                return Flush();
            }

            paramIndex++;

            // Clears only the list, so these parameters stay in the command's batch but are not
            // reused for the next statement's placeholders.
            parametersForCurrentIndex.Clear();

            return false;
        }

        /// <summary>
        /// Flushes and executes the current batch of commands.
        /// </summary>
        /// <returns>True if anything was flushed, false if there were no commands.</returns>
        public bool Flush()
        {
            // paramIndex above 1 means at least one AddCommand since the last execution;
            // parameters added without a following AddCommand are not enough to run anything.
            if (command != null && commandText.Length > 0 && paramIndex > 1)
            {
                command.CommandText = commandText.ToString();

                try
                {
                    // Output parameter values become readable only after this call, which is why
                    // callers read them only when Flush or AddCommand returns true.
                    command.ExecuteNonQuery();
                }
                finally
                {
                    // Resets the batch in finally so that after a failed execution the same
                    // statements are not sent again and a new batch can start; the exception still
                    // propagates.
                    command.Parameters.Clear();
                    command.CommandText = "";
                    commandText = new StringBuilder();
                    paramIndex = 1;
                    parametersForCurrentIndex.Clear();
                }

                return true;
            }

            return false;
        }

        #endregion

        #region Implementation specific methods

        /// <summary>
        /// Resolves each name to an id. It takes the id from existing when present and otherwise
        /// queues an insert whose generated id comes back in an output parameter. Names are
        /// upper-cased when caseSencitive is false, so existing must then hold upper-case keys. A
        /// name is queued only once per call, because pending names are tracked in
        /// uppercasenamesOfOutParams. New ids go into the returned map, into newAttributes and also
        /// into existing, which the caller therefore sees updated.
        /// </summary>
        IDictionary<string, long> ImportNames(long modelId, IList<string> names, IDictionary<string, long> existing, out Dictionary<string, long> newAttributes, string insertSqlStr, bool caseSencitive = true)
        {
            int i = 0;
            var dic = new Dictionary<string, long>(names.Count);

            newAttributes = new Dictionary<string, long>();

            var outParams = new List<SqlParameter>();
            var uppercasenamesOfOutParams = new List<string>();

            foreach (var name in names)
            {
                // Reports progress in steps of 102 names: the check reads i before incrementing,
                // so it first passes when i was 101 and has just become 102.
                if (i++ > 100)
                {
                    ProgressHelper.AdvanceProgress(i);
                    i = 0;
                }
                var n = caseSencitive ? name : name.ToUpper();
                if (existing.ContainsKey(n))
                {
                    dic[n] = existing[n];
                }
                else if (!dic.ContainsKey(n) && !uppercasenamesOfOutParams.Contains(n))
                {
                    // Registers the three parameters in the order insertSqlStr expects: {0} output
                    // id, {1} model id, {2} name. The output parameter is kept so its value can be
                    // read after execution.
                    outParams.Add(AddParameter(new SqlParameter("@id", SqlDbType.BigInt) { Direction = ParameterDirection.Output }));        // id
                    AddParameter(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });    // modelId
                    AddParameter(new SqlParameter("@name", SqlDbType.NText) { Value = name });   // name
                    // Records the possibly upper-cased key, so new ids are stored under the same
                    // key form used for lookups.
                    uppercasenamesOfOutParams.Add(n);

                    // True means this statement completed a batch of ten, so every pending output
                    // parameter now carries its generated id; ids are matched to names by list
                    // position.
                    if (AddCommand(insertSqlStr))
                    {
                        for (int j = 0; j < outParams.Count; j++)
                        {
                            var type = Convert.ToInt64(outParams[j].Value);
                            dic[uppercasenamesOfOutParams[j]] = type;
                            newAttributes.Add(uppercasenamesOfOutParams[j], type);
                            existing[uppercasenamesOfOutParams[j]] = type;
                        }
                        outParams.Clear();
                        uppercasenamesOfOutParams.Clear();
                    }
                }
            }

            //Flush Remaining
            if (Flush())
            {
                // Harvests ids for the final partial batch. When nothing was pending, Flush
                // returns false and both lists are already empty.
                for (int j = 0; j < outParams.Count; j++)
                {
                    var type = Convert.ToInt64(outParams[j].Value);
                    dic[uppercasenamesOfOutParams[j]] = type;
                    newAttributes.Add(uppercasenamesOfOutParams[j], type);
                    existing[uppercasenamesOfOutParams[j]] = type;
                }
                outParams.Clear();
                uppercasenamesOfOutParams.Clear();
            }

            // Reports the names counted since the last progress step.
            if (i > 0)
                ProgressHelper.AdvanceProgress(i);

            return dic;
        }
        #endregion

        /// <summary>
        /// Inserts the attribute type names not yet in existingAttributeTypeNames for the model,
        /// comparing them upper-cased, and then adds a storage column for each new type. Column
        /// count and table index are read before the inserts, so the new columns continue from the
        /// model's current attribute tables. In the insert, {1} and {2} are the model id and name
        /// parameters, the type is inlined as its integer value, and {0} receives SCOPE_IDENTITY().
        /// </summary>
        public static IDictionary<string, long> ImportAttributeTypes(SqlDatabaseOperation operation, long modelId, List<string> attributeTypeNames, IDictionary<string, long> existingAttributeTypeNames, ExtraAttributeType extraAttributeType)
        {
            using (new Selvano.Utils.DebugTimer())
            {
                using (var helper = new SqlBatchOperationHelper(operation))
                {
                    var newAttributes = new Dictionary<string, long>();

                    long attributeTableIndexBeforeInserts;
                    long countOfAttributeColumnsBeforeInserts = SqlUtils.GetCountOfAttributeColumns(operation.Connection, operation.Transaction,

                       extraAttributeType, modelId, out attributeTableIndexBeforeInserts);

                    var dict = helper.ImportNames(modelId, attributeTypeNames, existingAttributeTypeNames, out newAttributes, "INSERT INTO PA_ATTRIBUTE_TYPE (ATY_MODEL_ID, ATY_NAME, ATY_TYPE) VALUES ({1},{2}," + (int)extraAttributeType + "); SELECT {0} = SCOPE_IDENTITY();", false);

                    helper.AddAttributesToAttributeTable(modelId, extraAttributeType, newAttributes, countOfAttributeColumnsBeforeInserts, attributeTableIndexBeforeInserts);

                    return dict;
                }
            }
        }

        /// <summary>
        /// Appends the new types' columns to the model's case or event attribute tables, one slot
        /// per type in the current table. When AttributeTableIndex reports no room, a new table
        /// index is started and its table is created with only a key column. That statement is
        /// executed at once, so the table exists before any ALTER in the next batch. Each type then
        /// gets an SQL_VARIANT column named after its id, and ATY_VALUE_INDEX is set to the table
        /// index it landed in. Any other attribute type throws NotImplementedException.
        /// </summary>
        void AddAttributesToAttributeTable(long modelId, ExtraAttributeType extraAttributeType, IDictionary<string, long> newAttributes,
            long countOfAttributeColumnsBeforeInsert, long attributeTableIndexBeforeInsert)
        {
            switch (extraAttributeType)
            {
                case ExtraAttributeType.EventAttribute:
                case ExtraAttributeType.CaseAttribute:
                    {
                        var currentIndex = new ExtensionMethods.AttributeTableIndex(attributeTableIndexBeforeInsert, countOfAttributeColumnsBeforeInsert);

                        foreach (var newCaseAttributeType in newAttributes)
                        {
                            if (currentIndex.FitInCurrentIndex(1L))
                            {
                                currentIndex.AddCount(1L);
                            }
                            else
                            {
                                currentIndex.NewIndex(1L);
                                var attributeTableName = $"PA_ATTRIBUTE_{(extraAttributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{modelId}_{currentIndex.TableNameIndex}";
                                var countColumnName = extraAttributeType == ExtraAttributeType.CaseAttribute ? "CA_CASE_ID" : "EA_EVENT_ID";
                                var createTableSql = $@"
CREATE TABLE {attributeTableName} ( {countColumnName} BIGINT PRIMARY KEY )
";
                                AddCommand(createTableSql);
                                Flush();
                            }

                            // The invariant culture keeps the id free of group separators, so it
                            // is valid both as a column suffix and as a WHERE literal: id 1234
                            // gives CA_VALUE_1234.
                            var attributeTypeId = newCaseAttributeType.Value.ToString(CultureInfo.InvariantCulture);
                            var updateSql = $@"
  ALTER TABLE {$"PA_ATTRIBUTE_{(extraAttributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{modelId}_{currentIndex.TableNameIndex}"} ADD { (extraAttributeType == ExtraAttributeType.CaseAttribute ? "CA_VALUE_" : "EA_VALUE_")}{attributeTypeId} SQL_VARIANT;
  UPDATE {"PA_ATTRIBUTE_TYPE"} SET ATY_VALUE_INDEX = {currentIndex.TableNameIndex} 
	WHERE ATY_ID = {attributeTypeId}
";

                            // These statements have no parameters or placeholders and are batched
                            // ten at a time like the inserts.
                            AddCommand(updateSql);
                        }
                        // Executes the remaining column changes.
                        Flush();


                        break;
                    }
                default:
                    throw new NotImplementedException("This " + extraAttributeType.ToString() + " attribute is not implemented.");
            }
        }
    }

}
