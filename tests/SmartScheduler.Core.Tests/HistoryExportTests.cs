/*
 * Exports History to Excel and PDF through HistoryReportExporter and reads both files back with
 * ClosedXML and PdfPig. A CoreHost started without its hosted services runs two schedules, one
 * through each executor entry point, to produce log rows. Those rows, with their jobs loaded, are
 * passed to the exporter together with a fixed filter description.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using SmartScheduler.App.Services;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Execution;
using UglyToad.PdfPig;

namespace SmartScheduler.Core.Tests;

/// <summary>History → Export, through the App's own exporter source (compiled into this project).</summary>
public sealed class HistoryExportTests : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// Shared across this class's tests through IClassFixture, so one SQL Server instance serves
    /// them all.
    /// </summary>
    private readonly SqlServerStandInFixture _sql;
    public HistoryExportTests(SqlServerStandInFixture sql) => _sql = sql;

    [Fact]
    public async Task History_exports_to_excel_and_to_pdf()
    {
        // Fonts must be in place before the PDF export, which resolves them from the user's font
        // folder.
        ProvideStandInFonts();
        await using var env = await CoreHost.StartAsync(_sql, startHost: false);
        var nightly = await env.AddScheduleAsync("Nightly");
        var weekly = await env.AddScheduleAsync("Weekly");
        await env.InScopeAsync<BackupJobExecutor, BackupExecutionResult>(e => e.RunAsync(nightly.JobId, default, null, null));
        // The two schedules run through RunAsync and ExecuteAsync, so the export covers rows
        // written by both entry points.
        await env.InScopeAsync<BackupJobExecutor, BackupExecutionResult>(e => e.ExecuteAsync(weekly.JobId));
        // Include(Job) loads each log's schedule, whose name fills the report's Schedule column.
        var logs = await env.InScopeAsync<SchedulerDbContext, List<ExecutionLog>>(db =>
            db.ExecutionLogs.AsNoTracking().Include(l => l.Job).ToListAsync());
        var context = new HistoryReportContext("All statuses", "All schedules", "Last 7 days");
        var exporter = new HistoryReportExporter();
        var xlsx = Path.Combine(env.Folder, "History.xlsx");
        var pdf = Path.Combine(env.Folder, "History.pdf");

        await exporter.ExportAsync(xlsx, logs, context);
        await exporter.ExportAsync(pdf, logs, context);

        using (var workbook = new XLWorkbook(xlsx))
        {
            var sheet = workbook.Worksheet("History");
            // Row 1 holds the title and row 6 the column headers, with Schedule in column 6, so
            // data starts at row 7.
            Assert.Equal(("SmartScheduler History Report", "Schedule"), (sheet.Cell(1, 1).GetString(), sheet.Cell(6, 6).GetString()));
            // One row per log after the six heading rows, with nothing written below them.
            Assert.Equal(6 + logs.Count, sheet.LastRowUsed()!.RowNumber());
            // Sorted before comparing, because the export order of the rows is not what is under
            // test.
            Assert.Equal(["Nightly", "Weekly"], Enumerable.Range(7, logs.Count).Select(r => sheet.Cell(r, 6).GetString()).Order());
        }
        using var document = PdfDocument.Open(pdf);
        // The PDF's words are joined into one string, so a phrase split into separate words can
        // still be found.
        var text = string.Join(" ", document.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("SmartScheduler History Report", text);
        Assert.Contains("Nightly", text);
    }

    /// <summary>
    /// The report's "Segoe UI", regular and bold, under the names the App's font resolver reads from
    /// the fonts folder (on Linux ~/.fonts): Debian's DejaVu Sans stands in for it.
    /// </summary>
    private static void ProvideStandInFonts()
    {
        // On Windows the system fonts are used, so nothing is copied.
        if (OperatingSystem.IsWindows()) return;
        var fonts = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")).FullName;
        foreach (var (name, dejaVu) in new[] { ("segoeui.ttf", "DejaVuSans.ttf"), ("segoeuib.ttf", "DejaVuSans-Bold.ttf") })
        {
            var target = Path.Combine(fonts, name);
            // Existing files are left alone, so repeated runs do not fail on a copy over a file
            // already there.
            if (!File.Exists(target)) File.Copy(Path.Combine("/usr/share/fonts/truetype/dejavu", dejaVu), target);
        }
    }
}
