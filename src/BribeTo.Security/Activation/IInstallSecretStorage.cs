/*
 * Holds the protected install secret; null or empty reads trigger regeneration.
 */
namespace BribeTo.Security.Activation;

public interface IInstallSecretStorage
{
    byte[]? Read();

    void Write(byte[] data);

    void Delete();
}
