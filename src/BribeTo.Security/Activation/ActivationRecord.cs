/*
 * Activation data tying a versioned record to a machine fingerprint and time.
 */
using BribeTo.Security.Fingerprint;

namespace BribeTo.Security.Activation;

public sealed record ActivationRecord(
    int Version,
    MachineFingerprintRecord Fingerprint,
    DateTimeOffset ActivatedAtUtc)
{
    public const int CurrentVersion = 2;
}
