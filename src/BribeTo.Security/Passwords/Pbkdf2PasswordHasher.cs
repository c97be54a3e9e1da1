/*
 * Hashes passwords with PBKDF2-SHA256 and a random 16-byte salt, storing the iteration count, salt
 * and hash together in one '$'-separated string. Verify reads everything it needs from that
 * string. Hashes made with a different iteration count or hash length therefore still verify after
 * the default changes.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace BribeTo.Security.Passwords;

/// <summary>
/// Hash de senhas com PBKDF2-SHA256 (210.000 iterações por defeito).
/// Formato codificado: PBKDF2-SHA256$&lt;iter&gt;$&lt;saltB64&gt;$&lt;hashB64&gt;
/// A comparação é feita em tempo constante para evitar ataques de timing.
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const string Prefix = "PBKDF2-SHA256";
    private const int SaltSize = 16;  // 128 bits (recomendação NIST)
    private const int HashSize = 32;  // 256 bits (igual ao output do SHA-256)

    private readonly int _iterations;

    public Pbkdf2PasswordHasher(int iterations = 210000)
    {
        if (iterations < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(iterations));
        }

        _iterations = iterations;
    }

    public string Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            _iterations,
            HashAlgorithmName.SHA256,
            HashSize);

        // Base64 never contains '$', so the output always splits back into exactly four parts.
        return string.Join('$',
            Prefix,
            _iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt),
            Convert.ToBase64String(hash));
    }

    public bool Verify(string password, string encodedHash)
    {
        // An empty password is still checked. Only a null password, or a null or empty encoded
        // hash, is rejected outright.
        if (password is null || string.IsNullOrEmpty(encodedHash))
        {
            return false;
        }

        var parts = encodedHash.Split('$');
        if (parts.Length != 4 || parts[0] != Prefix)
        {
            return false;
        }

        // The stored count is used instead of _iterations, so verification costs what hashing cost
        // when the value was created.
        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var iterations)
            || iterations < 1)
        {
            return false;
        }

        byte[] salt;
        byte[] expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // Deriving exactly expected.Length bytes lets the comparison below work for any stored
        // hash length.
        var computed = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            expected.Length);

        // FixedTimeEquals takes the same time however many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }
}
