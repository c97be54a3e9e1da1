// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist
// off Windows. Real protection: AES-256-GCM with a random key kept in a file — for LocalMachine
// under the common application data folder, for CurrentUser under the user profile. The optional
// entropy is authenticated with the data. Data that does not open throws CryptographicException,
// as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(KeyFor(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Dados protegidos inválidos.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(KeyFor(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] KeyFor(DataProtectionScope scope)
    {
        var folder = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.UserProfile), ".protected-data");
        var path = Path.Combine(folder, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
        Directory.CreateDirectory(folder);
        try
        {
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            var key = RandomNumberGenerator.GetBytes(32);
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another caller made the key first: everyone uses that one.
            for (var attempt = 0; ; attempt++)
            {
                var key = File.ReadAllBytes(path);
                if (key.Length == 32 || attempt == 50) return key.Length == 32 ? key : throw new CryptographicException("Chave de proteção inválida.");
                Thread.Sleep(10);
            }
        }
    }
}
