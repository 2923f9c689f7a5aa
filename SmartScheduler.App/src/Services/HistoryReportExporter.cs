/*
 * Exports a set of execution log records as either a styled Excel workbook or a landscape A4 PDF,
 * depending on the target file's extension. ExportAsync rejects an empty set and turns each log
 * into a flat HistoryReportRow whose nulls are already replaced by display text. It stamps the
 * snapshot with MalaysiaTime.Now and renders it on a background thread. WriteAtomically renders
 * into a dot-prefixed temporary file next to the target and moves it over the destination only
 * after rendering finishes, so a failed or cancelled export leaves any existing file untouched.
 * Both writers share the filter line, the status counts and the byte and status-colour helpers.
 */
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using MigraDoc;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using SmartScheduler.Core.Data.Enums;
using SmartScheduler.Core.Data.Entities;
using SmartScheduler.Core.Time;

namespace SmartScheduler.App.Services;

public sealed class HistoryReportExporter
{
    /// <summary>
    /// Rows 1–3 hold the title, the generated line and the filters, row 4 the summary cards and row
    /// 5 stays blank. Data starts at row 7, which is written as a literal in WriteExcel, so moving
    /// this constant means moving those literals too.
    /// </summary>
    private const int ExcelHeaderRow = 6;

    /// <summary>
    /// Only the file path, the context and an empty log set are validated here. Which format is
    /// written, and whether it is written at all, is decided later by WriteAtomically.
    /// </summary>
    public async Task ExportAsync(
        string filePath,
        IReadOnlyCollection<ExecutionLog> logs,
        HistoryReportContext context,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(context);
        // Because of this check, WriteExcel always has at least one data row, so its table range
        // runs from row 6 to at least row 7.
        if (logs.Count == 0)
        {
            throw new InvalidOperationException("There are no History records to export.");
        }

        // The rows are built and copied into an array on the caller's thread before Task.Run
        // starts, so the worker only reads this fixed snapshot.
        var report = new HistoryReport(
            MalaysiaTime.Now,
            context,
            logs.Select(HistoryReportRow.FromExecutionLog).ToArray());
        // A token that is already cancelled stops the task before it starts. After that,
        // cancellation is noticed only at the two checks in WriteAtomically, not while a file is
        // being rendered.
        await Task.Run(() => WriteAtomically(filePath, report, ct), ct);
    }

    private static void WriteAtomically(
        string filePath,
        HistoryReport report,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // For a bare name such as "report.xlsx" the directory is empty, and for a root path it is
        // null. Both cases throw here, before anything is created.
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The selected report path has no directory.");
        }

        Directory.CreateDirectory(directory);
        // For "C:\Reports\june.xlsx" this gives "C:\Reports\.june.<32 hex digits>.xlsx". The file
        // keeps its extension and stays in the same directory, so the final move is a rename
        // within one folder.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileNameWithoutExtension(filePath)}.{Guid.NewGuid():N}{Path.GetExtension(filePath)}");
        try
        {
            // The comparison is case-insensitive, so "Report.PDF" works. Any other extension
            // throws before a temporary file exists, but the directory has already been created by
            // then.
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".xlsx":
                    WriteExcel(temporaryPath, report);
                    break;
                case ".pdf":
                    WritePdf(temporaryPath, report);
                    break;
                default:
                    throw new NotSupportedException(
                        "Choose an Excel (.xlsx) or PDF (.pdf) report file.");
            }

            // This is the last point where cancellation can stop the export. Once the move starts,
            // the destination is replaced.
            ct.ThrowIfCancellationRequested();
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only removes a
            // partial or abandoned file left by an exception or a cancellation.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void WriteExcel(string filePath, HistoryReport report)
    {
        using var workbook = new XLWorkbook();
        workbook.Properties.Title = "SmartScheduler History Report";
        workbook.Properties.Subject = $"{report.Rows.Count} matching History records";
        workbook.Properties.Author = "SmartScheduler";

        var sheet = workbook.Worksheets.Add("History");
        // The order of the headers must match the column numbers written in the row loop and the
        // eighteen entries in SetExcelColumnWidths.
        var headers = new[]
        {
            "Log ID", "Started", "Completed", "Duration (sec)", "Job ID", "Schedule",
            "Database", "SQL Server", "Status", "Failure stage", "Backup size",
            "Zip size", "Upload", "Backup file", "Zip file", "SSP file ID",
            "Error", "Upload error"
        };

        // The three banner rows are merged across all eighteen columns, so their text spans the
        // full table width.
        var title = sheet.Range(1, 1, 1, headers.Length).Merge();
        title.Value = "SmartScheduler History Report";
        title.Style.Font.Bold = true;
        title.Style.Font.FontSize = 18;
        title.Style.Font.FontColor = XLColor.FromHtml("#1F2430");
        sheet.Row(1).Height = 28;

        var generated = sheet.Range(2, 1, 2, headers.Length).Merge();
        generated.Value = $"Generated {report.GeneratedAt:yyyy-MM-dd HH:mm:ss} | {report.Rows.Count} matching History records";
        generated.Style.Font.FontColor = XLColor.FromHtml("#6B7280");

        var filters = sheet.Range(3, 1, 3, headers.Length).Merge();
        filters.Value = "Filters: " + FormatFilters(report.Context);
        filters.Style.Font.FontColor = XLColor.FromHtml("#4B5563");

        AddExcelSummary(sheet, report);

        for (var column = 1; column <= headers.Length; column++)
        {
            sheet.Cell(ExcelHeaderRow, column).Value = headers[column - 1];
        }

        var headerRange = sheet.Range(ExcelHeaderRow, 1, ExcelHeaderRow, headers.Length);
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1756A9");
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Alignment.WrapText = true;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Row(ExcelHeaderRow).Height = 30;

        var row = 7;
        foreach (var item in report.Rows)
        {
            sheet.Cell(row, 1).Value = item.LogId;
            sheet.Cell(row, 2).Value = item.StartedAt;
            // The nullable and optional setters leave a cell truly empty instead of writing 0 or
            // an empty string. This keeps the column's AutoFilter free of fake values.
            SetNullableDate(sheet.Cell(row, 3), item.CompletedAt);
            SetNullableNumber(sheet.Cell(row, 4), item.DurationSeconds);
            SetNullableNumber(sheet.Cell(row, 5), item.JobId);
            sheet.Cell(row, 6).Value = item.ScheduleName;
            sheet.Cell(row, 7).Value = item.DatabaseName;
            SetOptionalText(sheet.Cell(row, 8), item.ServerName);
            sheet.Cell(row, 9).Value = item.StatusText;
            sheet.Cell(row, 10).Value = item.FailureStage;
            // Sizes are stored as formatted text such as "1.5 KB", so these columns sort as text
            // in Excel, not by byte count.
            sheet.Cell(row, 11).Value = FormatBytes(item.BackupFileSizeBytes);
            sheet.Cell(row, 12).Value = FormatBytes(item.ZipFileSizeBytes);
            sheet.Cell(row, 13).Value = item.UploadStatus;
            SetOptionalText(sheet.Cell(row, 14), item.BackupFilePath);
            SetOptionalText(sheet.Cell(row, 15), item.ZipFilePath);
            SetOptionalText(sheet.Cell(row, 16), item.SspFileId);
            SetOptionalText(sheet.Cell(row, 17), item.ErrorMessage);
            SetOptionalText(sheet.Cell(row, 18), item.UploadError);
            // Only the Status cell is tinted, using the same colours as the summary cards in row
            // 4.
            sheet.Cell(row, 9).Style.Fill.BackgroundColor = ExcelStatusColor(item.Status);
            // Rows with any error text are made taller, and columns 17–18 wrap below, so a second
            // line of the message stays visible.
            sheet.Row(row).Height = string.IsNullOrWhiteSpace(item.ErrorMessage) &&
                                     string.IsNullOrWhiteSpace(item.UploadError)
                ? 20
                : 32;
            row++;
        }

        var dataEnd = row - 1;
        // The range starts at the header row, which lets SetAutoFilter place its drop-downs on the
        // headers and filter only rows 7 through dataEnd.
        var tableRange = sheet.Range(ExcelHeaderRow, 1, dataEnd, headers.Length);
        tableRange.SetAutoFilter();
        tableRange.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
        tableRange.Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");
        tableRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        // The date format applies only to columns 2–3, Started and Completed, which hold DateTime
        // values.
        sheet.Range(7, 2, dataEnd, 3).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
        sheet.Range(7, 17, dataEnd, 18).Style.Alignment.WrapText = true;
        // Freezing six rows keeps the banner, the summary cards and the headers visible while
        // scrolling.
        sheet.SheetView.FreezeRows(ExcelHeaderRow);
        SetExcelColumnWidths(sheet);
        workbook.SaveAs(filePath);
    }

    private static void AddExcelSummary(IXLWorksheet sheet, HistoryReport report)
    {
        // There are five cards, each two cells wide: a bold label and its count. Index 0 fills
        // columns 1–2 and index 4 fills columns 9–10. Statuses outside these four are included
        // only in Total.
        var items = new[]
        {
            ("Total", report.Rows.Count, "#E8EEF8"),
            ("Success", report.Count(ExecutionStatus.Success), "#E8F5EE"),
            ("Success with error", report.Count(ExecutionStatus.SuccessWithError), "#FFF5D6"),
            ("Failed", report.Count(ExecutionStatus.Failed), "#FDECEC"),
            ("Running", report.Count(ExecutionStatus.Running), "#E8F0FE")
        };

        for (var index = 0; index < items.Length; index++)
        {
            var column = 1 + (index * 2);
            sheet.Cell(4, column).Value = items[index].Item1;
            sheet.Cell(4, column + 1).Value = items[index].Item2;
            var card = sheet.Range(4, column, 4, column + 1);
            card.Style.Fill.BackgroundColor = XLColor.FromHtml(items[index].Item3);
            card.Style.Font.Bold = true;
            card.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            card.Style.Border.OutsideBorderColor = XLColor.FromHtml("#D9DEE7");
        }
    }

    private static void SetExcelColumnWidths(IXLWorksheet sheet)
    {
        // Widths are in Excel character units, one per header, in header order.
        var widths = new[] { 10, 20, 20, 14, 10, 25, 22, 22, 19, 16, 14, 14, 18, 46, 46, 22, 55, 55 };
        for (var column = 1; column <= widths.Length; column++)
        {
            sheet.Column(column).Width = widths[column - 1];
        }
    }

    private static void WritePdf(string filePath, HistoryReport report)
    {
        var pdfDocument = new Document();
        pdfDocument.Info.Title = "SmartScheduler History Report";
        pdfDocument.Info.Author = "SmartScheduler";
        // Changing the Normal style sets the base font for every paragraph and table cell that has
        // no format of its own.
        var normalStyle = pdfDocument.Styles["Normal"]!;
        normalStyle.Font.Name = "Segoe UI";
        normalStyle.Font.Size = 7.5;

        var section = pdfDocument.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.2);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.2);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.2);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.2);

        var title = section.AddParagraph("SmartScheduler History Report");
        title.Format.Font.Size = 18;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = Color.Parse("#1F2430");
        title.Format.SpaceAfter = Unit.FromPoint(2);

        var meta = section.AddParagraph(
            $"Generated {report.GeneratedAt:yyyy-MM-dd HH:mm:ss} | {report.Rows.Count} matching History records");
        meta.Format.Font.Color = Color.Parse("#6B7280");
        meta.Format.SpaceAfter = Unit.FromPoint(3);

        var filters = section.AddParagraph("Filters: " + FormatFilters(report.Context));
        filters.Format.Font.Color = Color.Parse("#4B5563");
        filters.Format.SpaceAfter = Unit.FromPoint(7);

        var summary = section.AddParagraph();
        AddSummaryText(summary, "Total", report.Rows.Count);
        AddSummaryText(summary, "Success", report.Count(ExecutionStatus.Success));
        AddSummaryText(summary, "Success with error", report.Count(ExecutionStatus.SuccessWithError));
        AddSummaryText(summary, "Failed", report.Count(ExecutionStatus.Failed));
        AddSummaryText(summary, "Running", report.Count(ExecutionStatus.Running), addSeparator: false);
        summary.Format.SpaceAfter = Unit.FromPoint(8);

        var table = section.AddTable();
        table.Borders.Color = Color.Parse("#D9DEE7");
        table.Borders.Width = 0.35;
        table.Rows.LeftIndent = 0;
        // The eight widths add up to 25.3 cm. A4 landscape gives 29.7 − 2 × 1.2 = 27.3 cm of
        // usable width, so the table fits with room to spare.
        foreach (var width in new[] { 3.0, 3.8, 2.5, 1.8, 1.7, 2.0, 2.3, 8.2 })
        {
            table.AddColumn(Unit.FromCentimeter(width));
        }

        var header = table.AddRow();
        // With HeadingFormat set, MigraDoc repeats this row at the top of every page the table
        // spans.
        header.HeadingFormat = true;
        header.Format.Font.Bold = true;
        header.Format.Font.Color = Colors.White;
        header.Shading.Color = Color.Parse("#1756A9");
        AddPdfCells(header, "Started", "Schedule / DB", "Status", "Stage", "Time",
            "Backup", "Upload", "Error");
        foreach (var item in report.Rows)
        {
            var row = table.AddRow();
            row.VerticalAlignment = VerticalAlignment.Top;
            // The eight values here match the eight columns and headers. Cells[2] below is the
            // Status column.
            AddPdfCells(row,
                item.StartedAt.ToString("yyyy-MM-dd HH:mm"),
                FormatScheduleAndDatabase(item),
                item.StatusText,
                item.FailureStage,
                FormatDuration(item.DurationSeconds),
                FormatBytes(item.BackupFileSizeBytes),
                item.UploadStatus,
                CompactError(item.ErrorMessage, item.UploadError));
            row.Cells[2].Shading.Color = PdfStatusColor(item.Status);
        }

        // The page fields are filled in during rendering, so every page shows "Page n of m".
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Center;
        footer.Format.Font.Size = 7;
        footer.Format.Font.Color = Color.Parse("#6B7280");
        footer.AddText("SmartScheduler 2026.2 (Build 0004) | Page ");
        footer.AddPageField();
        footer.AddText(" of ");
        footer.AddNumPagesField();

        // PDFsharp's Core build resolves no fonts by itself; MigraDoc's error font is the report's own.
        GlobalFontSettings.FontResolver ??= new SegoeUiFontResolver();
        PredefinedFontsAndChars.ErrorFontName = "Segoe UI";
        var renderer = new PdfDocumentRenderer { Document = pdfDocument };
        // The whole document is laid out in memory before Save writes it to the temporary path.
        renderer.RenderDocument();
        renderer.PdfDocument.Save(filePath);
    }

    /// <summary>
    /// All the counts go into a single paragraph, separated by five spaces. The last item passes
    /// addSeparator false so the line does not end with padding.
    /// </summary>
    private static void AddSummaryText(
        Paragraph paragraph,
        string label,
        int count,
        bool addSeparator = true)
    {
        paragraph.AddFormattedText(label + ": ", TextFormat.Bold);
        paragraph.AddText(count.ToString());
        if (addSeparator)
        {
            paragraph.AddText("     ");
        }
    }

    /// <summary>
    /// Each value is placed in the cell at the same index, so a call must not pass more values than
    /// the table has columns. Zero space after each paragraph keeps the rows compact.
    /// </summary>
    private static void AddPdfCells(Row row, params string[] values)
    {
        for (var column = 0; column < values.Length; column++)
        {
            row.Cells[column].AddParagraph(values[column]).Format.SpaceAfter = 0;
            row.Cells[column].VerticalAlignment = VerticalAlignment.Top;
        }
    }

    private static void SetNullableDate(IXLCell cell, DateTime? value)
    {
        if (value is not null)
        {
            cell.Value = value.Value;
        }
    }

    private static void SetNullableNumber(IXLCell cell, int? value)
    {
        if (value is not null)
        {
            cell.Value = value.Value;
        }
    }

    private static void SetOptionalText(IXLCell cell, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            cell.Value = value;
        }
    }

    private sealed record HistoryReport(
        DateTime GeneratedAt,
        HistoryReportContext Context,
        IReadOnlyList<HistoryReportRow> Rows)
    {
        /// <summary>
        /// Each call scans every row. Each writer calls it four times, once per status.
        /// </summary>
        public int Count(ExecutionStatus status) => Rows.Count(row => row.Status == status);
    }

    internal sealed record HistoryReportRow(
        long LogId,
        int? JobId,
        string ScheduleName,
        string DatabaseName,
        string ServerName,
        DateTime StartedAt,
        DateTime? CompletedAt,
        int? DurationSeconds,
        ExecutionStatus Status,
        string StatusText,
        string FailureStage,
        long? BackupFileSizeBytes,
        long? ZipFileSizeBytes,
        string UploadStatus,
        string BackupFilePath,
        string ZipFilePath,
        string SspFileId,
        string ErrorMessage,
        string UploadError)
    {
        /// <summary>
        /// Null text fields become "-" or "" here, so the writers never see a null string.
        /// StatusText gives SuccessWithError a spaced label and uses the enum name for every other
        /// status.
        /// </summary>
        public static HistoryReportRow FromExecutionLog(ExecutionLog log)
        {
            return new HistoryReportRow(
                log.LogId,
                log.JobId,
                GetScheduleName(log),
                log.DatabaseName ?? "-",
                log.ServerName ?? "",
                log.StartedAt,
                log.CompletedAt,
                log.DurationSeconds,
                log.Status,
                log.Status == ExecutionStatus.SuccessWithError
                    ? "Success with error"
                    : log.Status.ToString(),
                log.FailureStage?.ToString() ?? "-",
                log.BackupFileSizeBytes,
                log.ZipFileSizeBytes,
                log.UploadDisplayText ?? log.UploadStatus?.ToString() ?? "Not uploaded",
                log.BackupFilePath ?? "",
                log.ZipFilePath ?? "",
                log.SspFileId ?? "",
                log.ErrorMessage ?? "",
                log.UploadError ?? "");
        }

        /// <summary>
        /// The name is chosen in this order: a non-blank Job.Name, then "Job #42" when JobId is 42,
        /// then LegacyJobCode, and finally "Deleted / legacy".
        /// </summary>
        internal static string GetScheduleName(ExecutionLog log)
        {
            if (!string.IsNullOrWhiteSpace(log.Job?.Name))
            {
                return log.Job.Name;
            }

            return log.JobId.HasValue
                ? $"Job #{log.JobId.Value}"
                : string.IsNullOrWhiteSpace(log.LegacyJobCode)
                    ? "Deleted / legacy"
                    : log.LegacyJobCode;
        }
    }

    /// <summary>
    /// Statuses outside the four listed get a white background in both this switch and
    /// PdfStatusColor.
    /// </summary>
    private static XLColor ExcelStatusColor(ExecutionStatus status) => status switch
    {
        ExecutionStatus.Success => XLColor.FromHtml("#E8F5EE"),
        ExecutionStatus.SuccessWithError => XLColor.FromHtml("#FFF5D6"),
        ExecutionStatus.Failed => XLColor.FromHtml("#FDECEC"),
        ExecutionStatus.Running => XLColor.FromHtml("#E8F0FE"),
        _ => XLColor.White
    };

    private static Color PdfStatusColor(ExecutionStatus status) => status switch
    {
        ExecutionStatus.Success => Color.Parse("#E8F5EE"),
        ExecutionStatus.SuccessWithError => Color.Parse("#FFF5D6"),
        ExecutionStatus.Failed => Color.Parse("#FDECEC"),
        ExecutionStatus.Running => Color.Parse("#E8F0FE"),
        _ => Colors.White
    };

    private static string FormatDuration(int? seconds)
    {
        // A null or negative duration shows "-". Under an hour the minutes are not padded, so 59
        // seconds gives "0:59".
        if (seconds is null || seconds.Value < 0)
        {
            return "-";
        }

        var duration = TimeSpan.FromSeconds(seconds.Value);
        // 125 seconds gives "2:05", 3725 seconds gives "1:02:05" and 90000 seconds "25:00:00".
        return seconds.Value >= 3600 ? $"{(int)duration.TotalHours}:{duration:mm\\:ss}" : duration.ToString(@"m\:ss");
    }

    /// <summary>
    /// Units are powers of 1024. For example, 1536 gives "1.5 KB" and 1048576 gives "1 MB", because
    /// "0.#" drops a trailing ".0". GB and TB keep two decimals. 1048575 is still below the MB
    /// limit and prints as "1024 KB".
    /// </summary>
    private static string FormatBytes(long? bytes)
    {
        if (bytes is null || bytes.Value < 0)
        {
            return "-";
        }

        var value = bytes.Value;
        if (value < 1024)
        {
            return $"{value} B";
        }

        if (value < 1024L * 1024L)
        {
            return $"{value / 1024D:0.#} KB";
        }

        if (value < 1024L * 1024L * 1024L)
        {
            return $"{value / (1024D * 1024D):0.#} MB";
        }

        if (value < 1024L * 1024L * 1024L * 1024L)
        {
            return $"{value / (1024D * 1024D * 1024D):0.##} GB";
        }

        return $"{value / (1024D * 1024D * 1024D * 1024D):0.##} TB";
    }

    private static string CompactError(string error, string uploadError)
    {
        // Blank parts are dropped first, so a lone upload error appears without a leading " | ".
        var combined = string.Join(
            " | ",
            new[] { error, uploadError }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (string.IsNullOrWhiteSpace(combined))
        {
            return "-";
        }

        // Splitting on null separators breaks the text at any whitespace. Joining with one space
        // therefore turns newlines and runs of spaces into single spaces.
        combined = string.Join(
            " ",
            combined.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // Longer text keeps 257 characters plus "...", so the result is at most 260 characters.
        return combined.Length <= 260 ? combined : combined[..257] + "...";
    }

    /// <summary>
    /// maximumLength must be at least 3. With 24, a longer value becomes its first 21 characters
    /// plus "...".
    /// </summary>
    private static string CompactLabel(string value, int maximumLength) =>
        value.Length <= maximumLength
            ? value
            : value[..(maximumLength - 3)] + "...";

    /// <summary>
    /// The context labels are used as given, with no escaping or truncation, in both the Excel row
    /// 3 and the PDF filter paragraph.
    /// </summary>
    private static string FormatFilters(HistoryReportContext context) =>
        $"Status: {context.StatusLabel} | Schedule: {context.ScheduleLabel} | Date: {context.DateRangeLabel}";

    private static string FormatScheduleAndDatabase(HistoryReportRow row)
    {
        var scheduleName = CompactLabel(row.ScheduleName, 24);
        var databaseName = CompactLabel(row.DatabaseName, 24);
        // The two names are compared after truncation and ignoring case, so a schedule named after
        // its database appears only once. The server name goes on a third line only when it is not
        // blank.
        var value = string.Equals(scheduleName, databaseName, StringComparison.OrdinalIgnoreCase)
            ? scheduleName
            : scheduleName + "\n" + databaseName;
        return string.IsNullOrWhiteSpace(row.ServerName)
            ? value
            : value + "\n" + CompactLabel(row.ServerName, 24);
    }
}
