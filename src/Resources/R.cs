/*
 * Holds the texts the steps log or fail with. The four log formats put the session name at {0}, as
 * the tests' expected log lines show.
 */
namespace AutoMate.Resources.Plugins.Database
{
    public static class R
    {
        public const string Log_OpeningSqlConnection = "Opening SQL connection '{0}'.";
        public const string Log_OpenedSqlConnection = "Opened SQL connection '{0}'.";
        public const string Log_ClosingSqlConnection = "Closing SQL connection '{0}'.";
        public const string Log_ClosedSqlConnection = "Closed SQL connection '{0}'.";
        public const string AuthFailed = "The credential prompt was canceled.";
        public const string SessionNotFound = "The SQL session was not found.";
    }
}
