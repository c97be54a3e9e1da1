/*
 * Protected failure-count store; LockoutTracker treats null or empty reads as zero.
 */
namespace BribeTo.Security.Activation;

public interface ILockoutStorage
{
    byte[]? Read();

    void Write(byte[] data);

    void Delete();
}
