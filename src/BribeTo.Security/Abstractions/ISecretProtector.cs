/*
 * Reversible byte protection applied before persisting install secrets and lockout counts.
 */
namespace BribeTo.Security.Abstractions;

public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] ciphertext);
}
