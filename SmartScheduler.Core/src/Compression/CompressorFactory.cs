/*
 * Maps a job's CompressionType to a compressor resolved from the DI container. Zip, BandiZip and
 * SevenZip all resolve to the built-in zip compressor.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Compression;

public class CompressorFactory
{
    private readonly IServiceProvider _services;

    public CompressorFactory(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// None and any unlisted value fall back to pass-through; GetRequiredService throws if the
    /// resolved type is unregistered.
    /// </summary>
    public ICompressor Create(CompressionType type) => type switch
    {
        CompressionType.None      => _services.GetRequiredService<NoopCompressor>(),
        CompressionType.Zip       => _services.GetRequiredService<BuiltInZipCompressor>(),
        CompressionType.BandiZip  => _services.GetRequiredService<BuiltInZipCompressor>(),
        CompressionType.SevenZip  => _services.GetRequiredService<BuiltInZipCompressor>(),
        _                         => _services.GetRequiredService<NoopCompressor>()
    };
}
