/*
 * Connects to the SalesForce SOAP API and turns SOQL query or describeSObject results into
 * SimpleDataTable rows, which are either handed to a caller-supplied import callback or written to
 * a SQL table. The constructor logs in and stores the session on the shared binding, so every
 * later query depends on that login having succeeded; Dispose logs out. Queries fetch the first
 * batch, then follow the query locator with queryMore until the service reports done. Each call is
 * wrapped in a retry helper whose error handler decides, by the exception message, whether a
 * timeout or a dropped connection is retried.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Selvano.Utils;
using System.Xml;
using System.Web.Services.Protocols;
using Selvano.Utils.SalesForceWebReference;
using Selvano.ProcessAnalyzer.Common.Sql;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  public class SalesForce : IDisposable
  {
    /// <summary>
    /// Values are explicit from 1, so Query is 2 and DescribeSObject is 3; these ints are what the
    /// 'SalesforceQueryMode' parameter must hold.
    /// </summary>
    public enum QueryMode
    {
      QueryAll = 1,
      Query,
      DescribeSObject
    }

    /// <summary>
    /// Created by LoginToSalesForce with the session header set; every query method uses it and
    /// assumes the login has completed.
    /// </summary>
    private SforceService binding;

    private readonly string LogContextName;

    private readonly Action<string, ErrorCode> WriteToLogAction;

    /// <summary>
    /// The user is required and checked before anything else; the URL falls back to the configured
    /// default service address. The log action is stored before logging in, because
    /// LoginToSalesForce writes to the log.
    /// </summary>
    public SalesForce(string logContextName, string sfPassword, Action<string, ErrorCode> writeToLogAction, IDictionary<string, string> parameters = null)
    {
      this.LogContextName = logContextName;
      string sfUserName = Selvano.Utils.Functions.GetParameterValue(parameters, "SalesforceUser", "", true);
      if (String.IsNullOrEmpty(sfUserName))
      {
        throw UnsupportedOperation.Make(this.LogContextName + ": 'SalesforceUser' parameter missing", "Unsupported operation.");
      }
      string sfUrl = Selvano.Utils.Functions.GetParameterValue(parameters, "SalesforceUrl", "", true);
      if (String.IsNullOrEmpty(sfUrl))
      {
        sfUrl = Selvano.Utils.Properties.Settings.Default.Selvano_ProcessAnalyzer_Common_Integration_SalesForceWebReference_SforceService;
      }
      this.WriteToLogAction = writeToLogAction;
      LoginToSalesForce(sfUrl, sfUserName, sfPassword);
    }

    /// <summary>
    /// Dispose(false) does nothing, so finalization never logs out or touches the binding.
    /// </summary>
    ~SalesForce()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A successful logout already sets binding to null, so the dispose branch below runs only when
    /// logout failed with a SoapException.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        LogoutOfSalesForce();
        if (binding != null)
        {
          binding.Dispose();
          binding = null;
        }
      }
    }

    /// <summary>
    /// The query mode defaults to QueryAll, so an absent parameter runs queryAll. A 'TargetTable'
    /// parameter sends the table to the database; without it the rows go to importOperation as a
    /// reader.
    /// </summary>
    public void SalesForceQueryImport(Action<IDataTableReader, IDictionary<string, string>> importOperation, SqlDatabaseOperationBase sandboxOperation, bool allowNonTemporaryTables, IDictionary<string, string> parameters)
    {
      string sfQueryStr = Selvano.Utils.Functions.GetParameterValue(parameters, "SalesforceQuery", "", true);
      if (String.IsNullOrEmpty(sfQueryStr))
      {
        throw UnsupportedOperation.Make(this.LogContextName + ": 'SalesforceQuery' parameter missing", "Unsupported operation.");
      }
      string targetTable = Selvano.Utils.Functions.GetParameterValue(parameters, "TargetTable", (string)null, true);
      QueryMode queryMode = (QueryMode)Selvano.Utils.Functions.GetParameterValue<int>(parameters, "SalesforceQueryMode", (int)QueryMode.QueryAll, true);
      SimpleDataTable table;
      switch (queryMode)
      {
        case QueryMode.Query:
        case QueryMode.QueryAll:
          SalesForceQuery(sfQueryStr, out table, parameters);
          break;

        case QueryMode.DescribeSObject:
          DescribeSObject(sfQueryStr, out table);
          break;

        default:
          throw UnsupportedOperation.Make($"{this.LogContextName}: Unsupported 'SalesforceQueryMode' parameter", "Unsupported operation.");
      }
      if ((targetTable != null))
      {
        VerifyTargetAndWriteToDatabase(sandboxOperation, table, allowNonTemporaryTables, parameters);
      }
      else
      {
        importOperation(table.GetDataTableReader(), parameters);
      }
    }

    /// <summary>
    /// The name must have at least two characters; unless non-temporary tables are allowed, it must
    /// also start with exactly one '#'. For example, "#A" passes, while "##A" and "A1" fail that
    /// check and "#" always fails.
    /// </summary>
    private void VerifyTargetAndWriteToDatabase(SqlDatabaseOperationBase operation, SimpleDataTable table, bool allowNonTemporaryTables, IDictionary<string, string> parameters)
    {
      string targetTableName = Selvano.Utils.Functions.GetParameterValue(parameters, "TargetTable", "#AnalysisResult", true);
      if (((targetTableName.Length < 2) || (!allowNonTemporaryTables && ((targetTableName[0] != '#') || (targetTableName.StartsWith("##"))))))
      {
        throw UnsupportedOperation.Make(this.LogContextName + ": Unsupported target table name: " + targetTableName, "Unsupported operation.");
      }
      if ((table != null))
      {
        SqlDatabaseSandboxOperationAdapter.WriteTableToDatabase(operation, table, targetTableName, true, true);
      }
    }

    /// <summary>
    /// Any mode value other than 2 (Query) selects queryAll, which also returns deleted and
    /// archived records. Retries, wait and batch size are each validated against a range before the
    /// first call.
    /// </summary>
    public void SalesForceQuery(string queryStr, out SimpleDataTable result, IDictionary<string, string> parameters = null)
    {
      using (DebugTimer importTimer = new DebugTimer(""))
      {
        result = new SimpleDataTable();
        int searchRetries = GetAndVerifyParameter("SalesforceQueryRetries", 3, 1, 10, parameters);
        int searchTimeout = GetAndVerifyParameter("SalesforceQueryRetryWait", 3000, 100, 100000, parameters);
        int batchSize = GetAndVerifyParameter("SalesforceBatchSize", 500, 1, 100000, parameters);
        bool sfQueryAll = (Selvano.Utils.Functions.GetParameterValue<int>(parameters, "SalesforceQueryMode", (int)QueryMode.QueryAll, true) != (int)QueryMode.Query);
        SFWriteToLog($"SOQL Query: \"{queryStr}\" ...", ErrorCode.INFO_NONE);
        // The batch size is set on the binding, so it applies to the first query and to every
        // later queryMore page.
        binding.QueryOptionsValue = new QueryOptions() { batchSize = batchSize, batchSizeSpecified = true };
        QueryResult qr;
        bool timeout;
        bool done;
        long cnt;
        try
        {
          // The timeout flag comes from the last attempt; when it is still set after retries, the
          // failure is turned into an ApplicationException that the surrounding catch re-wraps
          // with the elapsed time.
          qr = SFExecuteQuery(queryStr, out timeout, true, searchRetries, searchTimeout, sfQueryAll);
          if (timeout)
          {
            string info = $"Query failed in timeout (duration {importTimer.GetElapsedTime():F})";
            SFWriteToLog(info, ErrorCode.ERROR_NONE);
            throw new ApplicationException(LogContextName + ": " + info);
          }
        }
        catch (Exception ex)
        {
          string info = $"Query failed (duration {importTimer.GetElapsedTime():F}): {ex.Message}";
          SFWriteToLog(info, ErrorCode.ERROR_NONE);
          throw new ApplicationException(LogContextName + ": " + info);
        }

        // An empty result returns early with a table that has no columns.
        if (qr.size == 0)
        {
          SFWriteToLog("No records found", ErrorCode.INFO_NONE);
          return;
        }
        SFWriteToLog($"Starting download of {qr.size} rows (duration {importTimer.GetElapsedTime():F} sec)", ErrorCode.INFO_NONE);

        done = false;
        cnt = 0;
        while (!done)
        {
          // Each page adds its rows to the same table, and cnt sums them for the completion log.
          cnt += ProcessBatchRows(result, qr);
          if (qr.done)
          {
            done = true;
          }
          else
          {
            // Gives a user abort the chance to stop the download between pages.
            Selvano.Utils.ProgressHelper.CheckOperationAborted();
            try
            {
              // The next page is fetched from the current page's query locator.
              qr = SFExecuteQueryMore(qr, out timeout, true, searchRetries, searchTimeout);
            }
            catch (Exception ex)
            {
              // The message reports the current page's record count when one is available, or "not
              // available" otherwise.
              string qrInfo = (qr.size != 0) && (qr.records != null) && (qr.records.Length != 0) ? qr.records.Length.ToString() : "not available";
              string info = "Failed to execute subquery succesfully: " + ex.Message + " (record lenght " + qrInfo + ") ";
              SFWriteToLog(info, ErrorCode.ERROR_NONE);
              throw new ApplicationException(LogContextName + ": " + info, ex);
            }
          }
        }
        SFWriteToLog($"Download of {cnt} rows completed (duration {importTimer.GetElapsedTime():F} sec)", ErrorCode.INFO_NONE);
      }
    }

    /// <summary>
    /// The value is read as a string with the default as text, then converted. For example, "abc"
    /// fails conversion, and "0" for 'SalesforceQueryRetries' falls outside 1 to 10; both cases
    /// throw UnsupportedOperation.
    /// </summary>
    private int GetAndVerifyParameter(string parameterName, int defaultValue, int minValue, int maxValue, IDictionary<string, string> parameters)
    {
      string valueParam = Selvano.Utils.Functions.GetParameterValue(parameters, parameterName, defaultValue.ToString(), true);
      int valueInt;
      try
      {
        valueInt = Convert.ToInt32(valueParam);
      }
      catch (Exception ex)
      {
        throw UnsupportedOperation.Make(string.Format(this.LogContextName + ": Can't convert '{0}' parameter to int: {1}", parameterName, ex.Message), "Unsupported operation.");
      }
      if (((valueInt < minValue) || (valueInt > maxValue)))
      {
        throw UnsupportedOperation.Make(string.Format("{0}: Illegal '{1}' parameter value: {2}", this.LogContextName, parameterName, valueInt), "Unsupported operation.");
      }

      return valueInt;
    }

    /// <summary>
    /// Columns come from the XML element names of the page's first record and are added only when
    /// no column with that caption exists yet, so later pages reuse them. The row width is also
    /// taken from that first record.
    /// </summary>
    private static long ProcessBatchRows(SimpleDataTable result, QueryResult qr)
    {
      long cnt = 0;
      int columnCount = qr.records[0].Any.GetLength(0);
      foreach (XmlElement column in qr.records[0].Any)
      {
        if (!result.Columns.Exists(item => item.Caption.Equals(column.Name)))
        {
          result.AddColumn(column.Name, ColumnSortMode.NoSort, false, false, false, null, false, "SQL_VARIANT");
        }
      }
      foreach (sObject sf_object in qr.records)
      {
        object[] row = new object[columnCount];
        int cnt2 = 0;
        foreach (XmlElement column in sf_object.Any)
        {
          // Plain elements give their text; elements with attributes keep their inner XML markup
          // as the value.
          if (!column.HasAttributes)
          {
            row[cnt2++] = column.InnerText;
          }
          else
          {
            row[cnt2++] = column.InnerXml;
          }
        }
        result.AddRow(row);
        cnt++;
      }
      return cnt;
    }


    /// <summary>
    /// The error handler classifies each failure and returns whether to try again, also checking
    /// for a user abort. localTimeout is reset on success, so the timeout flag returned describes
    /// the final attempt only.
    /// </summary>
    private QueryResult SFExecuteQuery(string queryStr, out bool timeout, bool timeoutReTryAction = true, int numRetries = 3, int retryTimeout = 3000, bool sfQueryAll = true)
    {
      bool localTimeout = false;
      if (queryStr == null)
      {
        throw new ArgumentNullException("queryStr");
      }
      QueryResult qr = null;
      Selvano.Utils.Functions.RetryAction(() =>
      {
        qr = sfQueryAll ? binding.queryAll(queryStr) : binding.query(queryStr);
        localTimeout = false;
      }, numRetries, retryTimeout, (ex =>
      {
        bool retry = TimeoutReTryAction("Query", timeoutReTryAction, numRetries, ex, out localTimeout);
        Selvano.Utils.ProgressHelper.CheckOperationAborted();
        return retry;
      }));
      timeout = localTimeout;
      return qr;
    }

    private QueryResult SFExecuteQueryMore(QueryResult qr, out bool timeout, bool timeoutReTryAction = true, int numRetries = 3, int retryTimeout = 3000)
    {
      bool localTimeout = false;
      if (qr == null)
      {
        throw new ArgumentNullException("query");
      }
      // qr is reassigned inside the lambda, so the new page replaces the one passed in and is what
      // gets returned.
      Selvano.Utils.Functions.RetryAction(() =>
      {
        qr = binding.queryMore(qr.queryLocator);
        localTimeout = false;
      }, numRetries, retryTimeout, ex =>
      {
        bool retry = TimeoutReTryAction("QueryMore", timeoutReTryAction, numRetries, ex, out localTimeout);
        Selvano.Utils.ProgressHelper.CheckOperationAborted();
        return retry;
      });
      timeout = localTimeout;
      return qr;
    }

    /// <summary>
    /// Timeout messages set the flag and retry only if the caller allows it. A server-closed
    /// keep-alive connection is always retried, and any other error is never retried. The count in
    /// the log is the configured retry limit, not the current attempt.
    /// </summary>
    private bool TimeoutReTryAction(string queryModeName, bool timeoutReTryAction, int numRetries, Exception ex, out bool localTimeout)
    {
      if ((ex.Message.Contains("QUERY_TIMEOUT") || ex.Message.Contains("The operation has timed out")))
      {
        String info = $"SalesForce {queryModeName} timeout. {ex.Message} (count {numRetries})";
        SFWriteToLog(info, ErrorCode.WARNING);
        localTimeout = true;
        return timeoutReTryAction;
      }
      localTimeout = false;
      if (ex.Message.Contains("A connection that was expected to be kept alive was closed by the server"))
      {
        SFWriteToLog($"BUG 213311. SalesForce {queryModeName}: Unexpected closure by the server. {ex.Message} (count {numRetries}) Activate retry", ErrorCode.WARNING);
        return true;
      }
      string info2 = $"SalesForce {queryModeName} error.  {ex.Message} (count {numRetries})";
      SFWriteToLog(info2, ErrorCode.WARNING);
      return false;
    }

    /// <summary>
    /// Builds an eight-column table with one row per field of the named object. Errors are logged
    /// and rethrown, so the method returns true whenever it returns at all.
    /// </summary>
    public bool DescribeSObject(string sfObjectName, out SimpleDataTable fieldNames)
    {
      fieldNames = new SimpleDataTable();
      fieldNames.Columns.Add("FieldName", ColumnSortMode.NoSort, false, false, false, null, false, "NVARCHAR(255)");
      fieldNames.Columns.Add("SOAPTypeInt", ColumnSortMode.NoSort, false, false, false, null, false, "INT");
      fieldNames.Columns.Add("SOAPType", ColumnSortMode.NoSort, false, false, false, null, false, "NVARCHAR(17)");
      fieldNames.Columns.Add("Type", ColumnSortMode.NoSort, false, false, false, null, false, "NVARCHAR(255)");
      fieldNames.Columns.Add("ByteLength", ColumnSortMode.NoSort, false, false, false, null, false, "INT");
      fieldNames.Columns.Add("Label", ColumnSortMode.NoSort, false, false, false, null, false, "NVARCHAR(255)");
      fieldNames.Columns.Add("RelationshipName", ColumnSortMode.NoSort, false, false, false, null, false, "NVARCHAR(255)");
      fieldNames.Columns.Add("ReferenceTo", ColumnSortMode.NoSort, false, false, false, null, false, "NVARCHAR(255)");
      SFWriteToLog("Starting describeSObject(" + sfObjectName + ") query ...", ErrorCode.INFO_NONE);
      try
      {
        foreach (Field field in binding.describeSObject(sfObjectName).fields)
        {
          object[] newRow = new object[8];
          newRow[0] = field.name;
          // The raw enum value is stored for the INT column, and its name goes in the next column.
          newRow[1] = field.soapType;
          switch (field.soapType)
          {
            case soapType.tnsID: { newRow[2] = "tnsID"; break; }
            case soapType.xsdanyType: { newRow[2] = "xsdanyType"; break; }
            case soapType.xsdbase64Binary: { newRow[2] = "xsdbase64Binary"; break; }
            case soapType.xsdboolean: { newRow[2] = "xsdboolean"; break; }
            case soapType.xsddate: { newRow[2] = "xsddate"; break; }
            case soapType.xsddateTime: { newRow[2] = "xsddateTime"; break; }
            case soapType.xsddouble: { newRow[2] = "xsddouble"; break; }
            case soapType.xsdint: { newRow[2] = "xsdint"; break; }
            case soapType.xsdstring: { newRow[2] = "xsdstring"; break; }
            case soapType.xsdtime: { newRow[2] = "xsdtime"; break; }
            default: { newRow[2] = "unknown"; break; }
          }
          switch (field.type)
          {
            case fieldType.@double: { newRow[3] = "@double"; break; }
            case fieldType.@int: { newRow[3] = "@int"; break; }
            case fieldType.@string: { newRow[3] = "@string"; break; }
            case fieldType.anyType: { newRow[3] = "anyType"; break; }
            case fieldType.base64: { newRow[3] = "base64"; break; }
            case fieldType.boolean: { newRow[3] = "boolean"; break; }
            case fieldType.combobox: { newRow[3] = "combobox"; break; }
            case fieldType.currency: { newRow[3] = "currency"; break; }
            case fieldType.datacategorygroupreference: { newRow[3] = "datacategorygroupreference"; break; }
            case fieldType.date: { newRow[3] = "date"; break; }
            case fieldType.datetime: { newRow[3] = "datetime"; break; }
            case fieldType.email: { newRow[3] = "email"; break; }
            case fieldType.encryptedstring: { newRow[3] = "encryptedstring"; break; }
            case fieldType.id: { newRow[3] = "id"; break; }
            case fieldType.location: { newRow[3] = "location"; break; }
            case fieldType.multipicklist: { newRow[3] = "multipicklist"; break; }
            case fieldType.percent: { newRow[3] = "percent"; break; }
            case fieldType.phone: { newRow[3] = "phone"; break; }
            case fieldType.picklist: { newRow[3] = "picklist"; break; }
            case fieldType.reference: { newRow[3] = "reference"; break; }
            case fieldType.textarea: { newRow[3] = "textarea"; break; }
            case fieldType.time: { newRow[3] = "time"; break; }
            case fieldType.url: { newRow[3] = "url"; break; }
            default: { newRow[3] = "unknown"; break; }
          }
          newRow[4] = field.byteLength;
          newRow[5] = field.label;
          newRow[6] = field.relationshipName;
          // Several targets are joined with a comma and space, so ["Account","Contact"] becomes
          // "Account, Contact"; null gives an empty string.
          newRow[7] = field.referenceTo == null ? "": String.Join(", ",field.referenceTo);
          fieldNames.AddRow(newRow);
        }
      }
      catch (Exception ex)
      {
        SFWriteToLog("SalesForce describeSObject  for " + sfObjectName + " failed. message: " + ex.Message, ErrorCode.ERROR_NONE);
        throw;
      }
      SFWriteToLog("SalesForce describeSObject query completed.", ErrorCode.INFO_NONE);
      return true;
    }

    private void LoginToSalesForce(String sfUrl, string username, string password)
    {
      SFWriteToLog("Logging into SalesForce...", ErrorCode.INFO_NONE);
      // The SOAP client timeout is in milliseconds, so 300000 allows five minutes per call.
      binding = new SforceService
      {
        Timeout = 300000,
        Url = sfUrl
      };
      LoginResult lr;
      try
      {
        lr = binding.login(username, password);
      }
      catch (SoapException e)
      {
        // Only invalid credentials become an UnsupportedOperation; other SOAP faults are logged
        // and rethrown unchanged.
        if (e.Code.Name.Equals("INVALID_LOGIN"))
        {
          string message = "SalesForce: " + e.Message;
          SFWriteToLog(message, ErrorCode.ERROR_NONE);
          throw UnsupportedOperation.Make(message, LogContextName + ": " + message);
        }
        SFWriteToLog("An unexpected error has occurred during SalesForce loggin.", ErrorCode.ERROR_NONE);
        throw;
      }
      if (lr.passwordExpired)
      {
        string message = "Your SalesForce password has expired.";
        SFWriteToLog(message, ErrorCode.ERROR_NONE);
        throw UnsupportedOperation.Make(message, LogContextName + ": " + message);
      }
      // Later calls must go to the server URL returned by login and carry its session id, which is
      // why both are replaced here.
      binding.Url = lr.serverUrl;
      binding.SessionHeaderValue = new SessionHeader { sessionId = lr.sessionId };
      SFWriteToLog("Logging into SalesForce complete.", ErrorCode.INFO_NONE);
    }

    private void LogoutOfSalesForce()
    {
      SFWriteToLog("Logout from SalesForce...", ErrorCode.INFO_NONE);
      try
      {
        binding.logout();
      }
      catch (SoapException e)
      {
        SFWriteToLog("An unexpected error has occurred: \n" + e.Message + " \n" + e.StackTrace, ErrorCode.ERROR_NONE);
        return;
      }
      binding = null;
      SFWriteToLog("Logout into SalesForce complete", ErrorCode.INFO_NONE);
    }

    private void SFWriteToLog(string message, ErrorCode error)
    {
      this.WriteToLogAction(LogContextName + ": " + message, error);
    }

  }
}
