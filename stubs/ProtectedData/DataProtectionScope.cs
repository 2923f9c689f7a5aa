// Stand-in for Windows DPAPI off Windows: the scope of the key that protects the data.

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    /// <summary>The key of the current user (a key file in the user's application-data folder).</summary>
    CurrentUser,

    /// <summary>The key of the machine (a key file in the machine-wide application-data folder).</summary>
    LocalMachine,
}
