namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// Table names of the event-log tables under the names the analyses use; the names themselves
    /// are SqlUtils' constants.
    /// </summary>
    public static class SqlTableNames
    {
        public const string Case = SqlUtils.CASE_TABLE;

        public const string Variation = SqlUtils.VARIATION_TABLE;
    }

    public static class SqlConstants
    {
        public const string TableCase = SqlUtils.CASE_TABLE;

        public const string TableEvent = SqlUtils.EVENT_TABLE;

        public const string TableAttributeType = SqlUtils.ATTRIBUTE_TYPE_TABLE;
    }

    public static class SqlDatabaseDefs
    {
        public const string TN_USER = SqlUtils.USER_TABLE;

        public const string TN_USER_GROUP = SqlUtils.USER_GROUP_TABLE;

        public const string TN_USER_ROLE = SqlUtils.USER_ROLE_TABLE;
    }
}
