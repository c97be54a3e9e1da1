/*
 * A base class that binds each storage to one fixed file name under SharedAppData.Root. The
 * subclasses only choose the name and the interface they satisfy. Bytes are written and read as
 * given, with no transformation here.
 */
using BribeTo.Security.Activation;
using BribeTo.Security.Database;

namespace BribeTo.Infrastructure.Windows.Security;

/// <summary>Um arquivo de bytes (já protegidos) em <see cref="SharedAppData.Root"/>.</summary>
public abstract class SharedFileStorage(string fileName)
{
    private string FilePath => Path.Combine(SharedAppData.Root, fileName);

    public bool Exists => File.Exists(FilePath);

    /// <summary>
    /// Returns null for a missing file instead of throwing.
    /// </summary>
    public byte[]? Read() => File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;

    /// <summary>
    /// Replaces the whole file each time.
    /// </summary>
    public void Write(byte[] data) => File.WriteAllBytes(FilePath, data);

    public void Delete() => File.Delete(FilePath);
}

public sealed class FileDatabaseKeyStore() : SharedFileStorage("database.key"), IDatabaseKeyStore;

public sealed class FileActivationStorage() : SharedFileStorage("activation.bin"), IActivationStorage;

public sealed class FileLockoutStorage() : SharedFileStorage("lockout.bin"), ILockoutStorage;

public sealed class FileInstallSecretStorage() : SharedFileStorage("install.secret"), IInstallSecretStorage;
