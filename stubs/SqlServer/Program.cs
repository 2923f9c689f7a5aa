// Stand-in for Microsoft SQL Server used by tests and manual runs: command line entry point.
//   dotnet run --project stubs/SqlServer -- --port 14330 --login sa:Secret1! --database Sales
//       [--cert server.pfx [--cert-password pw]] [--legacy-data legacy.json] [--major-version 17]
//       [--machine-name NAME] [--backup-folder DIR]
// Runs until killed and prints the port it listens on (127.0.0.1 only).
namespace SqlServerStandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = new StandInOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(Next()); break;
                case "--login":
                    var login = Next();
                    var colon = login.IndexOf(':');
                    if (colon <= 0) throw new ArgumentException("--login takes user:password.");
                    options.Logins[login[..colon]] = login[(colon + 1)..];
                    break;
                case "--database": options.Databases.Add(Next()); break;
                case "--cert": options.CertificatePath = Next(); break;
                case "--cert-password": options.CertificatePassword = Next(); break;
                case "--legacy-data": options.LegacyDataPath = Path.GetFullPath(Next()); break;
                case "--major-version": options.MajorVersion = int.Parse(Next()); break;
                case "--machine-name": options.MachineName = Next(); break;
                case "--backup-folder": options.DefaultBackupFolder = Path.GetFullPath(Next()); break;
                default:
                    Console.Error.WriteLine($"Unknown argument {args[i]}.");
                    return 2;
            }
        }

        using var server = TdsStandIn.Start(options);
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
}
