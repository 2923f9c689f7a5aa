/*
 * Holds four UI settings in memory and mirrors each to an AppSettings row named by one of the key
 * constants. LoadAsync fetches all four rows in one query and replaces a default only when its row
 * exists and its value parses and passes validation; any exception keeps whatever values are
 * already held. Each setter validates its input where it has a rule, assigns the property, then
 * upserts its row in a fresh scope and records the OS user name. Setters do not catch, so a failed
 * save throws after the in-memory value has already changed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;

namespace SmartScheduler.Core.Preferences;

/// <summary>
/// Durable UI toggles in AppSettings. The database is authoritative; LoadAsync
/// reads them and the setters write them back.
/// </summary>
public class UiPreferences
{
    public const string KeyAutoRefresh = "UI.AutoRefreshEnabled";
    public const string KeyDashboardRangeDays = "UI.DashboardRangeDays";
    public const string KeyTheme = "UI.Theme";
    public const string KeyLastUpdateCheck = "Updates.LastCheck";
    /// <summary>
    /// Shared by SetLastUpdateCheckAsync and LoadAsync with the invariant culture so the text
    /// round-trips; 24-hour clock, no fraction or offset, so 2:05:09.750 PM is stored as "14:05:09"
    /// after the date part.
    /// </summary>
    private const string LastUpdateCheckFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Every load and save opens its own scope and DbContext, so no context is held between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    /// <summary>
    /// These initial values stay in effect until LoadAsync finds a valid row, and also when the
    /// load throws.
    /// </summary>
    public bool AutoRefreshEnabled { get; private set; } = true;
    public int DashboardRangeDays { get; private set; } = 14;

    public string ThemeKey { get; private set; } = "DefaultBlue";

    /// <summary>Malaysia-time instant Check for updates last ran.</summary>
    public DateTime? LastUpdateCheck { get; private set; }

    public UiPreferences(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
            // Read-only, untracked query; a single round trip returns whichever of the four rows
            // exist.
            var rows = await db.AppSettings.AsNoTracking()
                .Where(s => s.SettingKey == KeyAutoRefresh || s.SettingKey == KeyDashboardRangeDays
                            || s.SettingKey == KeyTheme || s.SettingKey == KeyLastUpdateCheck)
                .ToListAsync(ct);

            var lastCheck = rows.FirstOrDefault(s => s.SettingKey == KeyLastUpdateCheck);
            // A missing or unparseable value leaves LastUpdateCheck at its current value; a parsed
            // value has Kind Unspecified.
            if (lastCheck is not null &&
                DateTime.TryParseExact(lastCheck.SettingValue, LastUpdateCheckFormat,
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedCheck))
                LastUpdateCheck = parsedCheck;

            var auto = rows.FirstOrDefault(s => s.SettingKey == KeyAutoRefresh);
            // bool.TryParse ignores case, so it reads back the "True"/"False" text that
            // value.ToString() writes.
            if (auto is not null && bool.TryParse(auto.SettingValue, out var enabled))
                AutoRefreshEnabled = enabled;

            var range = rows.FirstOrDefault(s => s.SettingKey == KeyDashboardRangeDays);
            // A stored number outside the supported set, such as 21, is ignored and the range
            // stays at 14.
            if (range is not null && int.TryParse(range.SettingValue, out var days) && IsSupportedDashboardRange(days))
                DashboardRangeDays = days;

            var theme = rows.FirstOrDefault(s => s.SettingKey == KeyTheme);
            // Blank text is ignored; any other text is accepted without checking it names a known
            // theme.
            if (theme is not null && !string.IsNullOrWhiteSpace(theme.SettingValue))
                ThemeKey = theme.SettingValue;
        }
        catch
        {
            // Fall back to hardcoded defaults when DB is unreachable or schema incomplete.
        }
    }

    /// <summary>
    /// The property changes before the save, so if SaveChangesAsync throws, memory and database
    /// disagree until the next successful load.
    /// </summary>
    public async Task SetAutoRefreshEnabledAsync(bool value, CancellationToken ct = default)
    {
        AutoRefreshEnabled = value;
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        var row = await db.AppSettings.FirstOrDefaultAsync(s => s.SettingKey == KeyAutoRefresh, ct);
        // First save inserts the row with its description; later saves change only the value and
        // UpdatedBy.
        if (row is null)
        {
            db.AppSettings.Add(new AppSetting
            {
                SettingKey = KeyAutoRefresh,
                SettingValue = value.ToString(),
                Description = "When off, the History/Dashboard grids only refresh on manual Refresh (lighter on slow servers).",
                UpdatedBy = Environment.UserName,
            });
        }
        else
        {
            row.SettingValue = value.ToString();
            row.UpdatedBy = Environment.UserName;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task SetDashboardRangeDaysAsync(int days, CancellationToken ct = default)
    {
        // Checked before any state changes, so a rejected value such as 10 leaves both memory and
        // database untouched.
        if (!IsSupportedDashboardRange(days))
            throw new ArgumentOutOfRangeException(nameof(days), "Dashboard range must be 3, 7, 14, or 30 days.");

        DashboardRangeDays = days;
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        var row = await db.AppSettings.FirstOrDefaultAsync(s => s.SettingKey == KeyDashboardRangeDays, ct);
        if (row is null)
        {
            db.AppSettings.Add(new AppSetting
            {
                SettingKey = KeyDashboardRangeDays,
                SettingValue = days.ToString(),
                Description = "Selected statistics range on the Dashboard.",
                UpdatedBy = Environment.UserName,
            });
        }
        else
        {
            row.SettingValue = days.ToString();
            row.UpdatedBy = Environment.UserName;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task SetThemeKeyAsync(string key, CancellationToken ct = default)
    {
        // Same guard style: null, empty or whitespace keys throw before the property is touched.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Theme key is required.", nameof(key));

        ThemeKey = key;
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        var row = await db.AppSettings.FirstOrDefaultAsync(s => s.SettingKey == KeyTheme, ct);
        if (row is null)
        {
            db.AppSettings.Add(new AppSetting
            {
                SettingKey = KeyTheme,
                SettingValue = key,
                Description = "Selected application color theme.",
                UpdatedBy = Environment.UserName,
            });
        }
        else
        {
            row.SettingValue = key;
            row.UpdatedBy = Environment.UserName;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Persist when Check for updates last ran. Stored as yyyy-MM-dd HH:mm:ss in
    /// Malaysia time.
    /// </summary>
    public async Task SetLastUpdateCheckAsync(DateTime checkedAt, CancellationToken ct = default)
    {
        LastUpdateCheck = checkedAt;

        // The stored text drops sub-second precision and Kind, so after a reload LastUpdateCheck
        // can differ from the value passed here by up to a second.
        var value = checkedAt.ToString(LastUpdateCheckFormat, System.Globalization.CultureInfo.InvariantCulture);

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        var row = await db.AppSettings.FirstOrDefaultAsync(s => s.SettingKey == KeyLastUpdateCheck, ct);
        if (row is null)
        {
            db.AppSettings.Add(new AppSetting
            {
                SettingKey = KeyLastUpdateCheck,
                SettingValue = value,
                Description = "When Check for updates last opened SmartUpdater (Malaysia time).",
                UpdatedBy = Environment.UserName,
            });
        }
        else
        {
            row.SettingValue = value;
            row.UpdatedBy = Environment.UserName;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The one list of allowed ranges, used by both LoadAsync and SetDashboardRangeDaysAsync.
    /// </summary>
    private static bool IsSupportedDashboardRange(int days) =>
        days is 3 or 7 or 14 or 30;
}
