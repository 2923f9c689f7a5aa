namespace SmartScheduler.Core.Data.Entities;

public class SqlServerConnection
{
    public int ConnectionId { get; set; }
    public required string ServerName { get; set; }
    /// <summary>
    /// Windows authentication by default; Username and PasswordProtected are nullable for that
    /// case.
    /// </summary>
    public bool UseWindowsAuth { get; set; } = true;
    public string? Username { get; set; }
    public string? PasswordProtected { get; set; }   // DPAPI-encrypted base64

    public DateTime? LastTestedAt { get; set; }
    /// <summary>
    /// Null means never tested, distinct from false for a failed test.
    /// </summary>
    public bool? LastTestSuccess { get; set; }
    public string? LastErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }

    // Schedules that name this connection explicitly; a connection in use cannot be deleted
    public ICollection<Schedule> Schedules { get; set; } = new List<Schedule>();
}
