/*
 * Persists activation data as opaque bytes; Read may return null.
 */
namespace BribeTo.Security.Activation;

public interface IActivationStorage
{
    bool Exists { get; }

    byte[]? Read();

    void Write(byte[] data);

    void Delete();
}
