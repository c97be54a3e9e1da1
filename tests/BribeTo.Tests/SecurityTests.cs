/*
 * Tests machine activation, the failed-attempt lockout, and signed unlock and licence codes. It
 * uses in-memory storage, an AES-GCM protector keyed per test, and a settable components provider,
 * so the machine or key can change mid-test.
 */
using System.Security.Cryptography;
using BribeTo.Security.Abstractions;
using BribeTo.Security.Activation;
using BribeTo.Security.Fingerprint;
using BribeTo.Security.Unlock;

namespace BribeTo.Tests;

public sealed class ActivationTests
{
    /// <summary>A protector bound to one machine key, as the test hands it in.</summary>
    private sealed class KeyProtector(byte[] key) : ISecretProtector
    {
        public byte[] Protect(byte[] plaintext)
        {
            // Output is the 12-byte random nonce, then the 16-byte tag, then ciphertext as long as
            // the plaintext: the layout Unprotect splits.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[plaintext.Length];
            var tag = new byte[16];
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, plaintext, cipher, tag);
            return [.. nonce, .. tag, .. cipher];
        }

        public byte[] Unprotect(byte[] data)
        {
            // 28 is nonce plus tag. With a wrong key or an altered byte, Decrypt throws because
            // the tag no longer matches.
            var plain = new byte[data.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return plain;
        }
    }

    /// <summary>
    /// One class serves as both activation and lockout storage; a null Data means nothing is
    /// stored.
    /// </summary>
    private sealed class MemoryStorage : IActivationStorage, ILockoutStorage
    {
        public byte[]? Data;
        public bool Exists => Data is not null;
        public byte[]? Read() => Data;
        public void Write(byte[] data) => Data = data;
        public void Delete() => Data = null;
    }

    private sealed class Components(MachineComponents value) : IMachineComponentsProvider
    {
        public MachineComponents Value { get; set; } = value;
        public MachineComponents Capture() => Value;
    }

    [Fact]
    public void Activation_recognises_this_machine_and_refuses_another()
    {
        var protector = new KeyProtector(RandomNumberGenerator.GetBytes(32));
        var storage = new MemoryStorage();
        var machine = new Components(new MachineComponents("guid", "uuid", "board"));
        var manager = new ActivationManager(protector, machine, storage, new FixedClock(DateTimeOffset.UnixEpoch));

        Assert.Equal(ActivationState.NotActivated, manager.Check());
        manager.Activate();
        Assert.Equal(ActivationState.Activated, manager.Check());

        // Only the first component is kept. Changing the other two makes the stored activation
        // report ForeignMachine.
        machine.Value = new MachineComponents("guid", "uuid2", "board2");
        Assert.Equal(ActivationState.ForeignMachine, manager.Check());

        // A manager with a different protector key reading the same stored data also reports
        // ForeignMachine, so copied activation data is not accepted.
        var copied = new ActivationManager(new KeyProtector(RandomNumberGenerator.GetBytes(32)), machine, storage, new FixedClock(DateTimeOffset.UnixEpoch));
        Assert.Equal(ActivationState.ForeignMachine, copied.Check());
    }

    [Fact]
    public void Lockout_exhausts_after_three_failures_and_resets()
    {
        var tracker = new LockoutTracker(new KeyProtector(RandomNumberGenerator.GetBytes(32)), new MemoryStorage());
        tracker.RecordFailure();
        tracker.RecordFailure();
        Assert.False(tracker.IsExhausted);
        // The third failure returns 3 and exhausts the tracker; Reset then restores the full
        // MaxAttempts.
        Assert.Equal(3, tracker.RecordFailure());
        Assert.True(tracker.IsExhausted);
        tracker.Reset();
        Assert.Equal(LockoutTracker.MaxAttempts, tracker.RemainingAttempts);
    }

    [Fact]
    public void Unlock_and_licence_codes_verify_only_with_their_key_date_and_machine()
    {
        var keys = UnlockKeyPair.Generate();
        var other = UnlockKeyPair.Generate();
        var day = new DateOnly(2026, 12, 14);
        var unlock = new UnlockCodeGenerator(keys.PrivateKeyBase64).Generate(day);
        // A code for a day still verifies one day later but not three days later. It never
        // verifies under another pair's public key or when malformed.
        Assert.True(new UnlockCodeVerifier(keys.PublicKeyBase64).Verify(unlock, day.AddDays(1)));
        Assert.False(new UnlockCodeVerifier(keys.PublicKeyBase64).Verify(unlock, day.AddDays(3)));
        Assert.False(new UnlockCodeVerifier(other.PublicKeyBase64).Verify(unlock, day));
        Assert.False(new UnlockCodeVerifier(keys.PublicKeyBase64).Verify("não-é-código", day));

        var installId = MachineInstallId.Derive(MachineFingerprint.Capture(new MachineComponents("g", "u", "b")), new byte[32]);
        var licence = new LicenseCodeGenerator(keys.PrivateKeyBase64).Generate(day, installId);
        // The licence verifier takes several public keys and accepts a code signed by any of them,
        // here the second. Swapping the install id's first character (to B if it was A, otherwise
        // to A) makes the same code fail.
        Assert.True(new LicenseCodeVerifier(other.PublicKeyBase64, keys.PublicKeyBase64).Verify(licence, installId, day));
        Assert.False(new LicenseCodeVerifier(keys.PublicKeyBase64).Verify(licence, installId.Replace(installId[0], installId[0] == 'A' ? 'B' : 'A'), day));
    }
}
