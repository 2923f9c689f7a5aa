using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace SmartScheduler.Core.Ssp;

/// <summary>
/// Protects the stored secrets (SSP tokens, SQL and SMTP passwords) with DPAPI for the current
/// Windows user. The stored text is "v1|&lt;base64&gt;"; another user or machine cannot read it.
/// </summary>
public static class DataProtection
{
    private const string Prefix = "v1|";

    public static string Protect(string plaintext)
    {
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>Throws CryptographicException when the value cannot be read by this user.</summary>
    public static string Unprotect(string protectedValue)
    {
        if (!protectedValue.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("The stored secret is not in the v1 format.");
        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(protectedValue[Prefix.Length..]);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("The stored secret is corrupt.", ex);
        }
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>False for an empty value, another user's value or a corrupt one.</summary>
    public static bool TryUnprotect(string? protectedValue, [NotNullWhen(true)] out string? plaintext)
    {
        plaintext = null;
        if (string.IsNullOrEmpty(protectedValue)) return false;
        try
        {
            plaintext = Unprotect(protectedValue);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
