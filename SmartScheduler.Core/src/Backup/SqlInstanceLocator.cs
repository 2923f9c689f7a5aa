using Microsoft.Win32;

namespace SmartScheduler.Core.Backup;

/// <summary>
/// Finds SQL Server instances on the local machine from their registered HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL key.
/// The Win32 keys read here are Windows-only, and the <c>...\Instance Names\SQL</c>
/// key is present only when SQL Server is installed. A failed read is swallowed:
/// it is the same "not found" result HKLM access control ordinarily produces.
/// </summary>
public static class SqlInstanceLocator
{
    /// <summary>
    /// The key <c>...\Instance Names\SQL</c> lists one value per instance: the value
    /// NAME is the instance (<c>MSSQLSERVER</c> for the default, anything else a named
    /// instance), value data = internal id. SQLEXPRESS instances register here too,
    /// so named instances need no service enumeration.
    /// </summary>
    private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

    /// <summary>
    /// Server names for the local instances: the machine name for the default
    /// instance, <c>MACHINE\INSTANCE</c> for a named one.
    /// </summary>
    public static IReadOnlyList<string> ListLocalInstances()
    {
        // Returns an empty list off Windows rather than throwing.
        if (!OperatingSystem.IsWindows())
        {
            // The key below is Windows-only; SQL Server runs on Linux without it.
            return [];
        }

        // Case-insensitive set: an instance listed in both registry views appears once, and
        // results come out sorted.
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // SQL Server is 64-bit, so its keys live in the 64-bit registry view; also
        // check Wow6432Node for a 32-bit-era installation detected by a 64-bit app.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var names = baseKey.OpenSubKey(InstanceNamesKey);
                if (names is null)
                {
                    continue;
                }

                foreach (var instance in names.GetValueNames())
                {
                    if (!string.IsNullOrWhiteSpace(instance))
                    {
                        // Example: MSSQLSERVER becomes the machine name; SQLEXPRESS becomes
                        // MACHINE\SQLEXPRESS.
                        found.Add(ToServerName(instance));
                    }
                }
            }
            catch
            {
                // Registry access can fail without SQL Server installed; that is the
                // normal "not found" case.
            }
        }

        return [.. found];
    }

    /// <summary>
    /// The default instance is matched case-insensitively, so "mssqlserver" also maps to the bare
    /// machine name.
    /// </summary>
    public static string ToServerName(string instanceName) =>
        string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? Environment.MachineName
            : $"{Environment.MachineName}\\{instanceName}";
}
