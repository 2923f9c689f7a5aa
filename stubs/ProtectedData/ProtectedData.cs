// Stand-in for Windows DPAPI off Windows (the Core references the real package on Windows).
// Data is sealed with AES-GCM under a random 256-bit key kept in a key file of the current user
// (created on first use, mode 0600); the optional entropy is bound in as associated data. A blob
// that this key did not seal, or that was changed, fails with a CryptographicException, as DPAPI does.
//
// Blob: "DPSI" | nonce (12) | tag (16) | ciphertext.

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
        var blob = new byte[HeaderSize + userData.Length];
        Magic.CopyTo(blob, 0);
        var nonce = blob.AsSpan(4, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(ReadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(HeaderSize), blob.AsSpan(4 + NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < HeaderSize || !encryptedData.AsSpan(0, 4).SequenceEqual(Magic))
            throw new CryptographicException("The data was not protected by this user's key.");

        var plain = new byte[encryptedData.Length - HeaderSize];
        using var aes = new AesGcm(ReadOrCreateKey(), TagSize);
        // A wrong key, wrong entropy or changed bytes throw AuthenticationTagMismatchException,
        // a CryptographicException.
        aes.Decrypt(
            encryptedData.AsSpan(4, NonceSize),
            encryptedData.AsSpan(HeaderSize),
            encryptedData.AsSpan(4 + NonceSize, TagSize),
            plain,
            optionalEntropy);
        return plain;
    }

    private static byte[] ReadOrCreateKey()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "dpapi-standin");
        var path = Path.Combine(dir, "user.key");
        if (!File.Exists(path))
        {
            // Written to a temporary file and moved into place, so a process that loses the race to
            // create it reads the winner's complete key.
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var temp = Path.Combine(dir, $"user.key.{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(temp, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew, Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
                stream.Write(RandomNumberGenerator.GetBytes(KeySize));
            try { File.Move(temp, path, overwrite: false); }
            catch (IOException) when (File.Exists(path)) { File.Delete(temp); }
        }

        var key = File.ReadAllBytes(path);
        if (key.Length != KeySize)
            throw new CryptographicException($"The key file '{path}' is not a {KeySize}-byte key.");
        return key;
    }
}
