using BribeTo.Security.Abstractions;

namespace BribeTo.Security.Activation;

/// <summary>
/// Conta tentativas falhas de ativação. Após <see cref="MaxAttempts"/>
/// falhas, <see cref="IsExhausted"/> passa a ser verdadeiro.
/// A contagem é armazenada em forma protegida.
/// </summary>
public sealed class LockoutTracker
{
    public const int MaxAttempts = 3;

    private readonly ISecretProtector _protector;
    private readonly ILockoutStorage _storage;

    public LockoutTracker(ISecretProtector protector, ILockoutStorage storage)
    {
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(storage);

        _protector = protector;
        _storage = storage;
    }

    public int FailedAttempts => Read();

    /// <summary>
    /// Clamped at zero so a count above MaxAttempts never gives a negative remaining value.
    /// </summary>
    public int RemainingAttempts => Math.Max(0, MaxAttempts - FailedAttempts);

    /// <summary>
    /// With MaxAttempts 3, the third recorded failure makes this true.
    /// </summary>
    public bool IsExhausted => FailedAttempts >= MaxAttempts;

    /// <summary>
    /// Registra uma falha e retorna o número total de falhas consecutivas.
    /// </summary>
    public int RecordFailure()
    {
        // Read and write are separate steps, so concurrent callers can both write the same count.
        var count = Read() + 1;
        // Stored as the four BitConverter bytes in machine byte order, then protected.
        _storage.Write(_protector.Protect(BitConverter.GetBytes(count)));
        return count;
    }

    /// <summary>
    /// Reseta o contador (chamado na ativação bem-sucedida).
    /// </summary>
    public void Reset() => _storage.Delete();

    private int Read()
    {
        var cipher = _storage.Read();

        // Missing or empty storage counts as zero failures.
        if (cipher is not { Length: > 0 })
        {
            return 0;
        }

        try
        {
            var raw = _protector.Unprotect(cipher);
            // Short payloads and negative values read as zero, so the count never goes below zero.
            return raw.Length >= sizeof(int) ? Math.Max(0, BitConverter.ToInt32(raw, 0)) : 0;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Undecryptable storage reads as zero, which clears the lockout count.
            return 0;
        }
    }
}
