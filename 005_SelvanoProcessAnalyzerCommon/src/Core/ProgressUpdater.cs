using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
  /// <summary>
  /// Asynchronously updates the progress of a process operation.
  /// Must be run inside a SqlClient.Operation.
  /// </summary>
  public class ProgressUpdater : IDisposable
  {
    #region Construction/destruction
    /// <summary>
    /// Creates a new ProgressUpdater instance.
    /// </summary>
    /// <param name="connectionString"> Connection string used for communicating with the database. </param>
    public ProgressUpdater(string connectionString)
    {
      worker = new Thread(() =>
      {
        try
        {
          while (!finished)
          {
            // The one-second timeout lets the loop re-check finished even if no signal arrives.
            bool doWork = workAvailable.WaitOne(1000);
            if (!doWork)
              continue;
            if (finished)
              break;

            // The same lock on this guards currentList and numProgressLevelsForOperation for all
            // public calls.
            lock (this)
            {
              // The event can be set with nothing queued, for example by Dispose, so an empty list
              // is skipped.
              if (finished || currentList.Count == 0)
                continue;

              // Switch work lists
              List<WorkItem> temp = currentList;
              // Swap under the lock so producers keep appending to a fresh currentList while this
              // thread works through workList without holding the lock.
              currentList = workList;
              workList = temp;
            }

            // Commit
            SqlDatabaseOperation.OperationWrapper(connectionString, true, operation =>
            {
              // After the swap only this thread touches workList, so it is iterated without
              // locking.
              foreach (WorkItem item in workList)
              {
                if (finished)
                  return;

                const int maxNumTries = 5;
                int numTries = maxNumTries;
                bool success = false;
                while (!success)
                {
                  if (finished)
                    return;

                  try
                  {
                    SqlUtils.ExecuteDeadlockingAction(() => item.Execute(operation));
                    success = true;
                  }
                  catch (SqlException e)
                  {
                    if (finished)
                      return;
                    // Only error 208 is retried; any other SqlException leaves the wrapper,
                    // reaches the outer catch, is logged and ends the worker thread.
                    if (e.Number != 208) // Invalid object name
                      throw;

                    // Post-decrement: with maxNumTries = 5 an item gets six attempts (the first
                    // plus five retries) before it is skipped and the loop moves on to the next
                    // item.
                    if (numTries-- == 0)
                      break;

                    Thread.Sleep(1);
                    continue;
                  }
                }
              }

              // All items in this batch share one transaction, so an item that exhausted its
              // retries does not stop the others from being committed.
              operation.Commit();
            }, "ProgressUpdater");

            // Clean up lists after commit to ensure we can retry if required
            workList.Clear();

            if (finished)
              return;
          }
        }
        catch (ThreadInterruptedException)
        {
          // Do nothing
        }
        catch (Exception e)
        {
          Selvano.Utils.Log.WriteLogEntryForException(e);
          throw;
        }
      })
      {
        Name = "Progress updater thread",
        IsBackground = true
      };

      worker.Start();
    }

    ~ProgressUpdater()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // The finalizer path does nothing; the worker is a background thread, so it does not keep
      // the process alive.
      if (!disposing)
        return;

      Functions.SafeActionWrapper(() =>
      {
        // Set finished before signalling so the woken thread sees it and exits instead of
        // processing more work.
        finished = true;

        workAvailable.Set();
        // Wait at most 60 seconds; the event is disposed afterwards whether or not the thread has
        // exited.
        if (!worker.Join(60 * 1000))
          Selvano.Utils.Log.WriteLogEntry("ProgressUpdater worker thread did not finish properly within allotted time.", Selvano.Utils.ErrorCode.Error);

        workAvailable.Dispose();
        workAvailable = null;
        worker = null;
      });
    }
    #endregion

    #region Internal properties
    private int GetNumProgressLevels(long operationId)
    {
      int result;
      if (numProgressLevelsForOperation.TryGetValue(operationId, out result))
        return result;
      else
        return 0;
    }
    #endregion

    #region Public operations
    /// <summary>
    /// Increases the current progress of an operation.
    /// </summary>
    /// <param name="operationId"> ID of the operation that currently has the highest progress level assigned to it. </param>
    /// <param name="amount"> Amount to increase the progress of the operation in steps. </param>
    public void AdvanceProgress(long operationId, long amount)
    {
      if (amount == 0)
        return;

      lock (this)
      {
        // While any progress level is pushed for this operation, updates are dropped outright
        // rather than deferred.
        if (GetNumProgressLevels(operationId) > 0)
          return;

        // Try and combine with an existing item
        WorkItem item = new AdvanceProgressWorkItem(operationId, amount);
        foreach (WorkItem i in currentList)
        {
          // A merged update is already queued, so there is no new item to signal.
          if (i.Combine(item))
            return;
        }

        // Did not manage to combine; add to the list as a new item
        currentList.Add(item);

        // Alert thread to new work
        workAvailable.Set();
      }
    }

    /// <summary>
    /// Increases the expected total amount of steps for an operation to complete.
    /// </summary>
    /// <param name="operationId"> ID of the operation that currently has the highest progress level assigned to it. </param>
    /// <param name="amount"> Amount to increase the maximum progress of the operation in steps. </param>
    /// <param name="ensureMinimumRemainingSteps"> Whether to ensure a minimum number of remaining steps in the operation. </param>
    public void IncreaseProgressMaximum(long operationId, long amount, bool ensureMinimumRemainingSteps)
    {
      // With the flag set, a zero amount is still queued because the item is needed for the flag.
      if (amount == 0 && !ensureMinimumRemainingSteps)
        return;

      lock (this)
      {
        if (GetNumProgressLevels(operationId) > 0)
          return;

        // Try and combine with an existing item
        WorkItem item = new IncreaseProgressWorkItem(operationId, amount, ensureMinimumRemainingSteps);
        foreach (WorkItem i in currentList)
        {
          if (i.Combine(item))
            return;
        }

        // Did not manage to combine; add to the list as a new item
        currentList.Add(item);

        // Alert thread to new work
        workAvailable.Set();
      }
    }

    /// <summary>
    /// Pushes a new progress level onto the stack;
    /// </summary>
    /// <param name="operationId"> ID of the operation for which to push a progress level. </param>
    public void PushProgressLevel(long operationId)
    {
      lock (this)
      {
        int level;
        // A missing entry counts as level 0, so the first push stores 1.
        if (!numProgressLevelsForOperation.TryGetValue(operationId, out level))
          level = 0;
        numProgressLevelsForOperation[operationId] = level + 1;
      }
    }

    /// <summary>
    /// Puts the progress level stack for an operation into an inactive state till the next call to PushProgressLevel.
    /// </summary>
    /// <param name="operationId"> ID of the operation for which to deactivate progress levels. </param>
    public void PopProgressLevel(long operationId)
    {
      lock (this)
      {
        int level;
        if (numProgressLevelsForOperation.TryGetValue(operationId, out level))
        {
          // Popping an unknown operation does nothing, and the count never drops below one in the
          // dictionary; reaching zero removes the entry.
          if (--level > 0)
            numProgressLevelsForOperation[operationId] = level;
          else
            numProgressLevelsForOperation.Remove(operationId);
        }
      }
    }
    #endregion

    #region Internal types
    private abstract class WorkItem
    {
      #region Construction
      protected WorkItem()
      {
      }
      #endregion

      #region Public operations
      public abstract void Execute(SqlDatabaseOperation operation);
      public abstract bool Combine(WorkItem other);
      #endregion
    }

    private class AdvanceProgressWorkItem : WorkItem
    {
      #region Construction
      public AdvanceProgressWorkItem(long operationId, long amount)
      {
        this.operationId = operationId;
        this.amount = amount;
      }
      #endregion

      #region Public operations
      public override void Execute(SqlDatabaseOperation operation)
      {
        // SqlExceptions are swallowed here, so for this item type the 208 retry loop in the worker
        // never sees a failure.
        try
        {
          string commandText = @"
UPDATE PA_OPERATION_STATUS
SET
  OPE_VALUE += @amount
WHERE
  OPE_ID=@operationId AND
  OPE_END_TIME IS NULL;
";
          var command = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, commandText, CommandType.Text);
          command.Parameters.Add(new SqlParameter("@operationId", SqlDbType.BigInt) { Value = operationId });
          command.Parameters.Add(new SqlParameter("@amount", SqlDbType.BigInt) { Value = amount });
          command.ExecuteNonQuery();
        }
        catch (SqlException)
        {
        }
      }

      public override bool Combine(WorkItem other)
      {
        if (!(other is AdvanceProgressWorkItem))
          return false;

        AdvanceProgressWorkItem otherItem = (AdvanceProgressWorkItem)other;
        if (this.operationId == otherItem.operationId)
        {
          this.amount += otherItem.amount;
          return true;
        }
        return false;
      }
      #endregion

      #region Private types
      private readonly long operationId;
      private long amount;
      #endregion
    }

    private class IncreaseProgressWorkItem : WorkItem
    {
      #region Construction
      public IncreaseProgressWorkItem(long operationId, long amount, bool ensureMinimumRemainingSteps)
      {
        this.operationId = operationId;
        this.amount = amount;
        this.ensureMinimumRemainingSteps = ensureMinimumRemainingSteps;
      }
      #endregion

      #region Public operations
      public override void Execute(SqlDatabaseOperation operation)
      {
        string commandText = @"
UPDATE PA_OPERATION_STATUS
SET
  OPE_MAX_VALUE += @amount
WHERE
  OPE_ID=@operationId AND
  OPE_END_TIME IS NULL;
";
        var command = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, commandText, CommandType.Text);
        command.Parameters.Add(new SqlParameter("@operationId", SqlDbType.BigInt) { Value = operationId });
        command.Parameters.Add(new SqlParameter("@amount", SqlDbType.BigInt) { Value = amount });
        command.ExecuteNonQuery();
      }

      public override bool Combine(WorkItem other)
      {
        if (!(other is IncreaseProgressWorkItem))
          return false;

        IncreaseProgressWorkItem otherItem = (IncreaseProgressWorkItem)other;
        // Items that ensure minimum remaining steps are never merged, not even with each other, so
        // each one keeps its own execution.
        if (this.operationId == otherItem.operationId && !this.ensureMinimumRemainingSteps && !otherItem.ensureMinimumRemainingSteps)
        {
          this.amount += otherItem.amount;
          return true;
        }
        return false;
      }
      #endregion

      #region Private types
      private readonly long operationId;
      private long amount;
      private readonly bool ensureMinimumRemainingSteps;
      #endregion
    }
    #endregion

    #region Internal data
    private Thread worker;
    /// <summary>
    /// Volatile because it is written by Dispose and read by the worker without the lock.
    /// </summary>
    private volatile bool finished = false;
    private AutoResetEvent workAvailable = new AutoResetEvent(false);
    private List<WorkItem> currentList = new List<WorkItem>();
    private List<WorkItem> workList = new List<WorkItem>();

    private readonly Dictionary<long, int> numProgressLevelsForOperation = new Dictionary<long, int>();
    #endregion
  }
}
