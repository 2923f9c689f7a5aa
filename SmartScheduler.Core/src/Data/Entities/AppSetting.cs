/*
 * Stored setting keyed by name, with an encryption flag and who last updated it and when.
 */
namespace SmartScheduler.Core.Data.Entities;

public class AppSetting
{
    public required string SettingKey { get; set; }
    public string? SettingValue { get; set; }
    public bool IsEncrypted { get; set; }
    public string? Description { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
