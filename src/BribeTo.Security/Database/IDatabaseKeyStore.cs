/*
 * Byte storage for a database key, with an existence check.
 */
namespace BribeTo.Security.Database;

public interface IDatabaseKeyStore
{
    bool Exists { get; }

    byte[]? Read();

    void Write(byte[] data);

    void Delete();
}
