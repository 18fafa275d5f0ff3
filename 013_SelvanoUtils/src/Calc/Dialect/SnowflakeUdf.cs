namespace Selvano.Utils.Calc.Dialect
{
    /// <summary>
    /// The user-defined functions the Snowflake dialect calls (qprpa_udf_...).
    /// </summary>
    public static class SnowflakeUdf
    {
        /// <summary>
        /// The name to call the UDF by in SQL: its own name, which Snowflake looks up on the
        /// session's schema search path. False for an empty name.
        /// </summary>
        public static bool TryResolveFunctionName(string udfName, out string functionName)
        {
            functionName = udfName;
            return !string.IsNullOrEmpty(udfName);
        }
    }
}
