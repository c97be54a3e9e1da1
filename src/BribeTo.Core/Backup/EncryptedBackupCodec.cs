/*
 * Turns a byte payload plus passphrase into one self-contained byte array and back. Encrypt draws
 * a fresh salt and nonce on each call, derives the key from the salt, seals the data with AES-GCM,
 * then writes the fields through Append. Decrypt checks the header, reads the fields back in the
 * same order through Read, and derives the key again from the stored salt. Append and Read share a
 * ref offset, so the write order and the read order must stay identical.
 */
using System.Security.Cryptography;
using System.Text;

namespace BribeTo.Core.Backup;

/// <summary>
/// Encripta/decripta o conteúdo do backup com AES-256-GCM. A chave é derivada da senha via
/// PBKDF2 (SHA-256, 210k iterações) + salt aleatório de 16 bytes.
/// Envelope: [magic 6B][salt 16B][nonce 12B][tag 16B][ciphertext].
/// Qualquer adulteração do envelope reprova a verificação do GCM na decriptação.
/// </summary>
public static class EncryptedBackupCodec
{
    /// <summary>
    /// Decrypt compares these bytes before running PBKDF2, so a file in another format fails at
    /// once without the cost of key derivation.
    /// </summary>
    private static readonly byte[] Magic = "OEBK1\n"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 210_000;

    public static byte[] Encrypt(byte[] plaintext, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(passphrase, salt);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plaintext, ciphertext, tag);

        // The key is cleared once the cipher object is gone; only the salt is stored, and Decrypt
        // derives the key from it again.
        CryptographicOperations.ZeroMemory(key);

        // The fixed part is 6+16+12+16 = 50 bytes, so a 100-byte plaintext gives a 150-byte
        // envelope.
        var envelope = new byte[Magic.Length + SaltSize + NonceSize + TagSize + ciphertext.Length];
        var o = 0;
        Append(envelope, ref o, Magic);
        Append(envelope, ref o, salt);
        Append(envelope, ref o, nonce);
        Append(envelope, ref o, tag);
        Append(envelope, ref o, ciphertext);
        return envelope;
    }

    public static byte[] Decrypt(byte[] envelope, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        // An envelope of exactly 50 bytes has an empty ciphertext, which still passes the check if
        // its tag matches.
        var headerSize = Magic.Length + SaltSize + NonceSize + TagSize;
        if (envelope.Length < headerSize ||
            !envelope.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new BackupDecryptionException("Arquivo de backup inválido ou de outro formato.");
        }

        var o = Magic.Length;
        var salt = Read(envelope, ref o, SaltSize);
        var nonce = Read(envelope, ref o, NonceSize);
        var tag = Read(envelope, ref o, TagSize);
        // The ciphertext is everything after the 50-byte header.
        var ciphertext = envelope[o..];

        var key = DeriveKey(passphrase, salt);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            // Tag inválida: senha errada OU conteúdo adulterado.
            throw new BackupDecryptionException("Senha incorreta ou backup corrompido/adulterado.");
        }
        finally
        {
            // The key is cleared on success and also when the tag check fails.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// The same passphrase and salt always give the same 32-byte key; the passphrase is UTF-8
    /// encoded, so its text must match byte for byte.
    /// </summary>
    private static byte[] DeriveKey(string passphrase, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);
    }

    private static void Append(byte[] buffer, ref int offset, byte[] data)
    {
        data.CopyTo(buffer, offset);
        offset += data.Length;
    }

    /// <summary>
    /// The length check in Decrypt keeps these slices inside the buffer.
    /// </summary>
    private static byte[] Read(byte[] buffer, ref int offset, int count)
    {
        var chunk = buffer[offset..(offset + count)];
        offset += count;
        return chunk;
    }
}
