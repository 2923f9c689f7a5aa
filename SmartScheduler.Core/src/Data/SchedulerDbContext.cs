/*
 * Maps the entity classes to their SQLite tables and sets how deletes spread between them. Each
 * DbSet property calls Set<T>() on access rather than holding a field. OnModelCreating names every
 * table and key and wires each relationship. BackupArtifact rows lose their schedule and log links
 * instead of being deleted with them. MigrationMap rows are deleted along with the schedule they
 * point to.
 */
using Microsoft.EntityFrameworkCore;
using SmartScheduler.Core.Data.Entities;

namespace SmartScheduler.Core.Data;

/// <summary>
/// The local SQLite store. Table names are singular, as DatabaseInstaller's SQL names them.
/// History outlives its schedule (JobId set to null); a SQL Server connection or SSP credential
/// that a schedule uses cannot be deleted.
/// </summary>
public class SchedulerDbContext : DbContext
{
    public SchedulerDbContext(DbContextOptions<SchedulerDbContext> options) : base(options)
    {
    }

    public DbSet<Schedule> Schedules => Set<Schedule>();
    public DbSet<ExecutionLog> ExecutionLogs => Set<ExecutionLog>();
    public DbSet<BackupArtifact> BackupArtifacts => Set<BackupArtifact>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<NotificationSetting> NotificationSettings => Set<NotificationSetting>();
    public DbSet<SqlServerConnection> SqlServerConnections => Set<SqlServerConnection>();
    public DbSet<SspCredential> SspCredentials => Set<SspCredential>();
    public DbSet<MigrationMap> MigrationMap => Set<MigrationMap>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Schedule>(e =>
        {
            e.ToTable("Schedule");
            e.HasKey(x => x.JobId);
            // Restrict makes removing a connection or credential that a schedule still references
            // fail rather than clearing the schedule's link.
            e.HasOne(x => x.SqlConnection).WithMany(c => c.Schedules)
                .HasForeignKey(x => x.SqlConnectionId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.SspCredential).WithMany(c => c.Schedules)
                .HasForeignKey(x => x.SspCredentialId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<ExecutionLog>(e =>
        {
            e.ToTable("ExecutionLog");
            e.HasKey(x => x.LogId);
            e.HasOne(x => x.Job).WithMany(s => s.ExecutionLogs)
                .HasForeignKey(x => x.JobId).OnDelete(DeleteBehavior.SetNull);
            // Index on StartedAt for the newest-first ordering used by the History page and
            // export.
            e.HasIndex(x => x.StartedAt);
        });

        b.Entity<BackupArtifact>(e =>
        {
            e.ToTable("BackupArtifact");
            e.HasKey(x => x.ArtifactId);
            e.HasOne(x => x.Job).WithMany(s => s.Artifacts)
                .HasForeignKey(x => x.JobId).OnDelete(DeleteBehavior.SetNull);
            // SetNull on the log link: deleting an execution log keeps its artifact rows, with
            // LogId cleared.
            e.HasOne(x => x.ExecutionLog).WithMany(l => l.Artifacts)
                .HasForeignKey(x => x.LogId).OnDelete(DeleteBehavior.SetNull);
        });

        b.Entity<AppSetting>(e =>
        {
            e.ToTable("AppSetting");
            // Settings are keyed by their name string, one row per key.
            e.HasKey(x => x.SettingKey);
        });

        b.Entity<NotificationSetting>(e =>
        {
            e.ToTable("NotificationSetting");
            e.HasKey(x => x.SettingId);
        });

        b.Entity<SqlServerConnection>(e =>
        {
            e.ToTable("SqlServerConnection");
            e.HasKey(x => x.ConnectionId);
        });

        b.Entity<SspCredential>(e =>
        {
            e.ToTable("SspCredential");
            e.HasKey(x => x.CredentialId);
        });

        b.Entity<MigrationMap>(e =>
        {
            e.ToTable("MigrationMap");
            // Keyed by the old job code, so each old code maps to at most one new schedule.
            e.HasKey(x => x.OldJobCode);
            // WithMany() with no collection: a schedule has no navigation back to its mapping
            // rows.
            e.HasOne(x => x.NewJob).WithMany()
                .HasForeignKey(x => x.NewJobId).OnDelete(DeleteBehavior.Cascade);
        });
    }
}
