/*
 * Records a protected machine fingerprint on first run and later decides whether the stored
 * activation data belongs to the current machine. Activate captures hardware components, hashes
 * them into a fingerprint, serializes a versioned record to JSON, protects it and writes it to
 * storage. Check reads the same storage back, removes the protection, deserializes it and compares
 * the stored fingerprint with a fresh capture. Each failure on that read path becomes an
 * ActivationState rather than an exception, but only for CryptographicException and JsonException;
 * other exceptions from the collaborators reach the caller.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BribeTo.Domain.Abstractions;
using BribeTo.Security.Abstractions;
using BribeTo.Security.Fingerprint;

namespace BribeTo.Security.Activation;

/// <summary>
/// Gere a ativação de 1.ª execução: capturar/guardar a impressão digital da máquina
/// (protegida) e verificar se a máquina corrente é a mesma.
/// </summary>
public sealed class ActivationManager
{
    /// <summary>
    /// Records written by Activate carry this version. Check treats any stored record with a lower
    /// version as not activated, so raising this value makes every machine activate again.
    /// </summary>
    private const int StorageVersion = 2;

    private readonly ISecretProtector _protector;
    private readonly IMachineComponentsProvider _components;
    private readonly IActivationStorage _storage;
    private readonly IClock _clock;
    private readonly int _threshold;

    public ActivationManager(
        ISecretProtector protector,
        IMachineComponentsProvider components,
        IActivationStorage storage,
        IClock clock,
        int threshold = MachineFingerprint.DefaultThreshold)
    {
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentNullException.ThrowIfNull(clock);

        // Rejecting thresholds below 1 also keeps the Math.Clamp in Check valid, because its lower
        // bound of 1 must not exceed this value used as the upper bound.
        if (threshold < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold));
        }

        _protector = protector;
        _components = components;
        _storage = storage;
        _clock = clock;
        _threshold = threshold;
    }

    /// <summary>
    /// Lê o estado do armazenamento: NotActivated, Activated ou ForeignMachine.
    /// </summary>
    public ActivationState Check()
    {
        var protectedBytes = _storage.Read();

        // Missing or empty storage is the only case that reports NotActivated before any
        // decryption is attempted.
        if (protectedBytes is null || protectedBytes.Length == 0)
        {
            return ActivationState.NotActivated;
        }

        byte[] plain;
        try
        {
            plain = _protector.Unprotect(protectedBytes);
        }
        catch (CryptographicException)
        {
            // Ficheiro pertencente a outra máquina ou corrompido.
            return ActivationState.ForeignMachine;
        }

        var record = TryDeserialize(plain);
        // A JSON literal null, or a record without a fingerprint, is handled the same way as
        // unreadable data.
        if (record?.Fingerprint is null)
        {
            return ActivationState.ForeignMachine;
        }

        if (record.Version < StorageVersion)
        {
            // Registo de versão anterior — nova ativação.
            return ActivationState.NotActivated;
        }

        var currentRecord = MachineFingerprint.Capture(_components.Capture());

        // Limiar limitado aos componentes que existiam na ativação (mínimo 1) e nunca
        // acima do pretendido; com os três componentes presentes fica inalterado.
        var available = MachineFingerprint.AvailableComponents(record.Fingerprint);
        // Example with the default threshold 2: a record that stored three or two hashes needs 2
        // matches, and one that stored a single hash needs 1. One with no hashes gets 1, which can
        // never be reached because absent hashes never match.
        var effectiveThreshold = Math.Clamp(available, 1, _threshold);

        return MachineFingerprint.IsSameMachine(record.Fingerprint, currentRecord, effectiveThreshold)
            ? ActivationState.Activated
            : ActivationState.ForeignMachine;
    }

    /// <summary>
    /// Captura a impressão digital da máquina corrente e guarda-a protegida.
    /// </summary>
    public ActivationRecord Activate()
    {
        var components = _components.Capture();
        var fingerprint = MachineFingerprint.Capture(components);
        var record = new ActivationRecord(StorageVersion, fingerprint, _clock.UtcNow);

        // Serializar com o contexto source-generated (startup trimming-safe).
        var plain = JsonSerializer.SerializeToUtf8Bytes(record, ActivationJsonContext.Default.ActivationRecord);
        // Write replaces whatever was stored, so activating again discards the previous
        // fingerprint and timestamp.
        _storage.Write(_protector.Protect(plain));

        return record;
    }

    private static ActivationRecord? TryDeserialize(byte[] plain)
    {
        try
        {
            // Only JsonException becomes null, which Check then reports as ForeignMachine.
            return JsonSerializer.Deserialize(plain, ActivationJsonContext.Default.ActivationRecord);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
