/*
 * Rejects target table names that are too short or, unless allowed, are not local temporary
 * tables.
 */
using System;

namespace Selvano.Utils
{
    public static class ScriptHelper
    {
        public static void ValidateTargetTable(string targetTable, bool allowNonTemporaryTables, string exceptionMessage = null)
        {
            // E.g. "#t" passes, "##t" and "t1" pass only when allowed, and "#" never passes.
            if (targetTable.Length < 2 ||
            (!allowNonTemporaryTables && (targetTable[0] != '#' || targetTable.StartsWith("##"))))
            {
                throw UnsupportedOperation.Make(exceptionMessage ?? 
                    "Unsupported target table name: " + targetTable);
            }
        }
    }
}
