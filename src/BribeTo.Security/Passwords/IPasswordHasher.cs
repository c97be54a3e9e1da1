/*
 * Hashes passwords to strings and verifies a password against an encoded hash.
 */
namespace BribeTo.Security.Passwords;

public interface IPasswordHasher
{
    string Hash(string password);

    bool Verify(string password, string encodedHash);
}
