// A stand-in for the SSP file portal: the command line for running it by hand, e.g.
//   dotnet run --project stubs/Ssp -- --port 5080 --user a@b.c:secret [--s3] [--available BYTES]
//                                      [--licence-expires 2026-05-20] [--storage DIR]

using System.Globalization;

namespace Stubs.Ssp;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var options = new SspStandInOptions { Port = 5080 };
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--user":
                    var user = args[++i].Split(':', 2);
                    options.Users[user[0]] = user[1];
                    break;
                case "--s3": options.S3Backend = true; break;
                case "--available": options.Available = long.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--licence-expires":
                    options.LicenseExpiresAt = DateTime.Parse(args[++i], CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    break;
                case "--storage": options.StorageFolder = args[++i]; break;
                default: throw new ArgumentException($"Unknown argument '{args[i]}'.");
            }
        }

        await using var portal = await SspStandIn.StartAsync(options);
        Console.WriteLine($"SSP stand-in on {portal.BaseUrl}, files under {portal.StorageFolder}. Ctrl+C stops it.");
        await portal.WaitForShutdownAsync();
    }
}
