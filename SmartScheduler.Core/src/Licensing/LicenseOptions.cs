namespace SmartScheduler.Core.Licensing;

/// <summary>
/// Defaults apply unless overridden: directories are tried in list order, warnings start 7 days
/// before expiry, and the licence file is re-checked every 30 minutes.
/// </summary>
public class LicenseOptions
{
    /// <summary>
    /// Configuration section name for these settings; renaming it changes which section is read.
    /// </summary>
    public const string SectionName = "License";

    /// <summary>
    /// Ordered list of directories to search for the license file.
    /// </summary>
    public List<string> SearchDirectories { get; set; } = new()
    {
        AppContext.BaseDirectory,
        Path.Combine(AppContext.BaseDirectory, "License"),
        @"C:\EldeNix\SmartLicense",
        @"C:\ProgramData\EldeNix\SmartLicense",
        @"C:\Documents and Settings\All Users\EldeNix\SmartLicense",
    };

    /// <summary>
    /// LicenseName values that are accepted.
    /// </summary>
    public List<string> AcceptedLicenseNames { get; set; } = new()
    {
        "DynaMod",
        "SmartBizSQL",
        "SmartBizSolution",
        "TNP-Full",
        "TNP-Retail",
        "TNP-Kiosk",
        "SmartPOS",
        "SmartPOS_Optical",
        "OneEz",
        "OneFnb",
        "TouchPOS",
        "TouchFNB",
        "i-Center",
        "i-Kiosk",
    };

    /// <summary>
    /// Number of days before the license expires to start warning.
    /// </summary>
    public int WarningDays { get; set; } = 7;

    /// <summary>
    /// How often the license file is re-checked.
    /// </summary>
    public TimeSpan ReCheckInterval { get; set; } = TimeSpan.FromMinutes(30);
}
