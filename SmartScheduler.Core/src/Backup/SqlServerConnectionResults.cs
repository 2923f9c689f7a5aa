/*
 * Immutable records that carry SQL Server connection details and the outcomes of resolving,
 * testing, saving and deleting connections.
 */
namespace SmartScheduler.Core.Backup
{
    public record ResolvedSqlServer(int? ConnectionId, string ServerName, bool IsDefault, string? ConnectionString, string? Error);
    public record SqlServerConnectionInfo(int ConnectionId, string ServerName, bool UseWindowsAuth, string? Username, string LoginText, DateTime? LastTestedAt, bool? LastTestSuccess, string? LastErrorMessage, int UsedBy)
    {
        /// <summary>
        /// Zero gives "Not used", one gives the singular "1 schedule", and any other count, e.g. 3,
        /// gives "3 schedules".
        /// </summary>
        public string UsedByText => UsedBy == 0 ? "Not used" : UsedBy == 1 ? "1 schedule" : $"{UsedBy} schedules";
    }
    public record SqlConnectionTestResult(bool Success, string Message, int MajorVersion);
    public record SaveSqlServerResult(bool Saved, int ConnectionId, string? Error);
    public record DeleteSqlServerResult(bool Deleted, bool Blocked, IReadOnlyList<string> BlockingScheduleNames);
}
