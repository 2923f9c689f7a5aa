using Microsoft.Extensions.Options;

namespace SmartScheduler.Core.Licensing;

/// <summary>
/// Fallback used when the licence reader throws or times out: it only looks for licence files
/// (<c>*.encrypt</c>) in the configured folders. Valid when one exists (the caller reports that
/// as <see cref="LicenseStatus.ReaderError"/>), NotActivated otherwise.
/// </summary>
public class FileExistenceLicenseService
{
    private readonly LicenseOptions _options;

    public FileExistenceLicenseService(IOptions<LicenseOptions> options)
    {
        _options = options.Value;
    }

    public Task<LicenseInfo> CheckAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var file = _options.SearchDirectories
            .Where(Directory.Exists)
            .SelectMany(dir =>
            {
                // A folder that cannot be listed is skipped, so this fallback never throws.
                try { return Directory.GetFiles(dir, "*.encrypt", SearchOption.TopDirectoryOnly); }
                catch (Exception) { return []; }
            })
            .FirstOrDefault();

        return Task.FromResult(file is null
            ? new LicenseInfo(LicenseStatus.NotActivated)
            : new LicenseInfo(LicenseStatus.Valid, FoundLicenseFile: file));
    }
}
