/*
 * Tests the Windows-facing infrastructure: the secret protector, the database key and migration
 * steps under the shared application data root, the cross-thread init lock, and the service verbs.
 * The service test puts an sc stub first on PATH so every verb runs against that stub, which keeps
 * its state in a temporary directory.
 */
using System.Security.Cryptography;
using BribeTo.Infrastructure.Windows;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Persistence;
using BribeTo.Security.Database;

namespace BribeTo.Tests;

public sealed class InfrastructureTests
{
    [Fact]
    public void Protector_round_trips_and_refuses_tampered_data()
    {
        var protector = new DpapiSecretProtector();
        var sealedKey = protector.Protect("sk-segredo"u8.ToArray());
        Assert.Equal("sk-segredo"u8.ToArray(), protector.Unprotect(sealedKey));
        // Flipping the lowest bit of the last byte must make Unprotect throw rather than return
        // altered data.
        sealedKey[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(sealedKey));
        // A three-byte blob is too short to be a sealed value and must also throw.
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect([1, 2, 3]));
    }

    [Fact]
    public void Connection_factory_steps_give_one_key_and_an_encrypted_database_under_the_shared_root()
    {
        byte[] key;
        // The key is created and the schema migrated while holding the init lock, the same order
        // the connection factory steps use.
        using (SharedAppData.AcquireInitLock())
        {
            key = new DatabaseKeyManager(new DpapiSecretProtector(), new FileDatabaseKeyStore()).GetOrCreateKey();
            // A second manager must read back the stored key, so both calls return the same bytes.
            Assert.Equal(key, new DatabaseKeyManager(new DpapiSecretProtector(), new FileDatabaseKeyStore()).GetOrCreateKey());
            new Migrator(new SqliteConnectionFactory(SharedAppData.DatabasePath, key)).Run();
        }
        Assert.True(File.Exists(SharedAppData.DatabasePath));
        // Settings must load from the encrypted file when opened with the same key.
        Assert.NotNull(new SettingsStore(new SqliteConnectionFactory(SharedAppData.DatabasePath, key)).GetAll());
    }

    [Fact]
    public void Init_lock_excludes_a_second_holder_until_released()
    {
        // held tells the test that the first thread owns the lock; release lets that thread give
        // it up.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            using (SharedAppData.AcquireInitLock())
            {
                held.Set();
                release.Wait();
            }
        });
        holder.Start();
        held.Wait();
        var acquired = new ManualResetEventSlim();
        var waiter = new Thread(() => { using (SharedAppData.AcquireInitLock()) acquired.Set(); });
        waiter.Start();
        // While the holder waits, the second thread must not acquire the lock within 300 ms, but
        // must acquire it within 5 s after release.
        Assert.False(acquired.Wait(300));
        release.Set();
        Assert.True(acquired.Wait(5000));
        holder.Join();
        waiter.Join();
    }

    /// <summary>sc's code as a process exit code here: Linux keeps only its low byte.</summary>
    private static int Sc(int code) => OperatingSystem.IsWindows() ? code : code & 0xFF;

    [Fact]
    public void Service_verbs_go_through_the_service_manager()
    {
        using var dir = new TempDir();
        // Walks five directories up from the test output to the stub folder.
        var sc = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/sc"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", sc + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("SC_STATE_DIR", dir.Path);
        try
        {
            // Expected codes pass through Sc because the stub's exit code is truncated off
            // Windows, for example 1060 becomes 36 and 1073 becomes 49.
            Assert.Equal(Sc(1060), WindowsServiceController.Start());
            Assert.Equal(0, WindowsServiceController.Install());
            // The sequence checks each state: start before install fails, a second install fails,
            // stop while stopped fails and a second start fails, and the other calls return 0.
            Assert.Equal(Sc(1073), WindowsServiceController.Install());
            Assert.Contains("O Estagiário", File.ReadAllText(dir.Combine("BribeTo.config")));
            Assert.Equal(Sc(1062), WindowsServiceController.Stop());
            Assert.Equal(0, WindowsServiceController.Start());
            Assert.Equal(Sc(1056), WindowsServiceController.Start());
            Assert.Equal(0, WindowsServiceController.Stop());
            Assert.Equal(0, WindowsServiceController.Start());
            Assert.Equal(0, WindowsServiceController.Uninstall());
            // After uninstall the stub's state file for the service must be gone.
            Assert.False(File.Exists(dir.Combine("BribeTo")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
