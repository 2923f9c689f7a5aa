namespace SmartScheduler.Core.Licensing;

public interface ILicenseService
{
    /// <summary>The latest snapshot; <see cref="LicenseStatus.Unknown"/> until the first check.</summary>
    LicenseInfo Current { get; }

    /// <summary>Raised after a check whose snapshot differs from the previous one.</summary>
    event EventHandler<LicenseInfo>? StatusChanged;

    /// <summary>Re-reads the licence and updates <see cref="Current"/>.</summary>
    Task<LicenseInfo> CheckAsync(CancellationToken ct = default);
}
