// Stand-in for Windows DPAPI off Windows. Data is sealed with AES-GCM under a key derived
// from a random 256-bit key kept in a key file (created on first use, mode 0600 for the
// user's key) and from the optional entropy. A blob that this key did not seal, or that was
// changed, fails with a CryptographicException, as DPAPI does.
//
// Blob: "DPSI" | nonce (12) | tag (16) | ciphertext.

using System.Text;

namespace System.Security.Cryptography;

public static class ProtectedData
{
    private static readonly byte[] Magic = "DPSI"u8.ToArray();
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HeaderSize = 4 + NonceSize + TagSize;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);

        var blob = new byte[HeaderSize + userData.Length];
        Magic.CopyTo(blob, 0);
        var nonce = blob.AsSpan(4, NonceSize);
        var tag = blob.AsSpan(4 + NonceSize, TagSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(DeriveKey(scope, optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(HeaderSize), tag);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);

        if (encryptedData.Length < HeaderSize || !encryptedData.AsSpan(0, 4).SequenceEqual(Magic))
            throw new CryptographicException("The data was not protected by this user's or machine's key.");

        var plain = new byte[encryptedData.Length - HeaderSize];
        using var aes = new AesGcm(DeriveKey(scope, optionalEntropy), TagSize);
        // A wrong key, wrong entropy or changed bytes throw AuthenticationTagMismatchException,
        // a CryptographicException.
        aes.Decrypt(
            encryptedData.AsSpan(4, NonceSize),
            encryptedData.AsSpan(HeaderSize),
            encryptedData.AsSpan(4 + NonceSize, TagSize),
            plain);
        return plain;
    }

    /// <summary>The sealing key: HKDF of the scope's key file, salted with the entropy.</summary>
    private static byte[] DeriveKey(DataProtectionScope scope, byte[]? entropy) =>
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            ReadOrCreateKey(scope),
            KeySize,
            salt: entropy ?? [],
            info: Encoding.ASCII.GetBytes("dpapi-standin/" + scope));

    private static byte[] ReadOrCreateKey(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.LocalMachine
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.ApplicationData;
        var dir = Path.Combine(
            Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify), "dpapi-standin");
        var path = Path.Combine(dir, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");

        if (File.Exists(path))
            return ReadKey(path);

        // The key is written to a temporary file and moved into place, so a process that
        // loses the race to create it reads the winner's complete key.
        var userOnly = scope == DataProtectionScope.CurrentUser;
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(dir);
        else
            Directory.CreateDirectory(dir, userOnly
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                  UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                  UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        var temp = Path.Combine(dir, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = userOnly
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite
                : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        using (var stream = new FileStream(temp, options))
            stream.Write(RandomNumberGenerator.GetBytes(KeySize));

        try
        {
            File.Move(temp, path, overwrite: false);
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(temp);
        }

        return ReadKey(path);
    }

    private static byte[] ReadKey(string path)
    {
        var key = File.ReadAllBytes(path);
        if (key.Length != KeySize)
            throw new CryptographicException($"The key file '{path}' is not a {KeySize}-byte key.");
        return key;
    }
}
