// Stand-in for Windows DPAPI off Windows: the scope of the key that protects the data. Only the
// current user's key is used by the program.

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
}
