/*
 * Builds a passphrase-encrypted backup of settings, schedules and AI provider configurations, plus
 * learned memories when asked, and restores one by merging it into the stores with Upsert rather
 * than replacing them. Create reads every store, serializes the document to JSON with the shared
 * Json options and hands the bytes to EncryptedBackupWriter; Restore decrypts with
 * EncryptedBackupCodec and deserializes with those same options. API keys leave the app already
 * unprotected through ISecretProtector, and are protected again on restore.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BribeTo.Core.Backup;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;
using BribeTo.Security.Abstractions;

namespace BribeTo.Presentation;

/// <summary>
/// Monta o backup a partir do estado atual e aplica um backup ao restaurar — chaves
/// de API seguem a opção do usuário (nunca obrigatórias).
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Settings key whose value is copied into both Settings.Specialty and SettingsKv.
    /// </summary>
    private const string SpecialtyKey = "specialty";

    private readonly ScheduleStore _schedules;
    private readonly AIProviderConfigStore _providers;
    private readonly SettingsStore _settings;
    private readonly TemplateLearningStore _templateMemory;
    private readonly PersonalityLearningStore _personalityMemory;
    private readonly ContextMemoryStore _contextMemory;
    private readonly ISecretProtector _protector;

    public BackupService(
        ScheduleStore schedules,
        AIProviderConfigStore providers,
        SettingsStore settings,
        TemplateLearningStore templateMemory,
        PersonalityLearningStore personalityMemory,
        ContextMemoryStore contextMemory,
        ISecretProtector protector)
    {
        _schedules = schedules;
        _providers = providers;
        _settings = settings;
        _templateMemory = templateMemory;
        _personalityMemory = personalityMemory;
        _contextMemory = contextMemory;
        _protector = protector;
    }

    public void Create(string path, string passphrase, bool includeSecrets, bool includeMemories, int retention = 15)
    {
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        var backup = new BackupDocument { IncludesSecrets = includeSecrets, IncludesMemories = includeMemories };
        // When the setting is absent, the BackupDocument default stays in place.
        backup.Settings.Specialty = _settings.Get(SpecialtyKey) ?? backup.Settings.Specialty;
        foreach (var (key, value) in _settings.GetAll())
        {
            backup.SettingsKv[key] = value;
        }

        backup.Schedules.AddRange(_schedules.GetAll());
        foreach (var provider in _providers.GetAll())
        {
            // This overwrites the provider object returned by the store, so ApiKeyProtected in the
            // backup holds the plain key, or null when secrets are excluded or the stored value
            // cannot be unprotected.
            provider.ApiKeyProtected = includeSecrets ? TryDecrypt(provider.ApiKeyProtected) : null;
            backup.Providers.Add(provider);
        }

        if (includeMemories)
        {
            backup.TemplateLearnings.AddRange(_templateMemory.GetAll());
            backup.PersonalityLearnings.AddRange(_personalityMemory.GetAll());
            backup.ContextMemories.AddRange(_contextMemory.GetAll());
        }

        var plain = JsonSerializer.SerializeToUtf8Bytes(backup, Json);
        new EncryptedBackupWriter(retention).Write(path, plain, passphrase);
    }

    /// <summary>Restaura o arquivo por mesclagem. Lança <see cref="BackupDecryptionException"/> em senha errada.</summary>
    public BackupDocument Restore(string path, string passphrase)
    {
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        // A wrong passphrase makes Decrypt throw BackupDecryptionException before any store is
        // touched.
        var plain = EncryptedBackupCodec.Decrypt(File.ReadAllBytes(path), passphrase);
        // Deserialize returns null for a JSON literal null, and that case is reported as an
        // invalid backup.
        var backup = JsonSerializer.Deserialize<BackupDocument>(plain, Json)
            ?? throw new BackupDecryptionException("Backup vazio ou inválido.");

        foreach (var (key, value) in backup.SettingsKv)
        {
            _settings.Set(key, value);
        }

        // This runs after the SettingsKv loop, so a non-empty Specialty overrides any "specialty"
        // value restored from SettingsKv.
        if (!string.IsNullOrEmpty(backup.Settings.Specialty))
        {
            _settings.Set(SpecialtyKey, backup.Settings.Specialty);
        }

        foreach (var schedule in backup.Schedules)
        {
            _schedules.Upsert(schedule);
        }

        foreach (var provider in backup.Providers)
        {
            // A key in the backup is plain text here and is re-protected with this machine's
            // protector before it is stored.
            if (backup.IncludesSecrets && !string.IsNullOrEmpty(provider.ApiKeyProtected))
            {
                provider.ApiKeyProtected = Protect(provider.ApiKeyProtected);
            }
            else
            {
                // With no key in the backup, the provider of the same Type keeps its current
                // stored key, so a restore without secrets does not erase existing keys; null if
                // no such provider exists yet.
                provider.ApiKeyProtected = _providers.Get(provider.Type)?.ApiKeyProtected;
            }

            _providers.Upsert(provider);
        }

        // The stored flag decides this, not whether the lists have entries.
        if (backup.IncludesMemories)
        {
            foreach (var learning in backup.TemplateLearnings)
            {
                _templateMemory.Upsert(learning);
            }

            foreach (var learning in backup.PersonalityLearnings)
            {
                _personalityMemory.Upsert(learning);
            }

            foreach (var memory in backup.ContextMemories)
            {
                _contextMemory.Upsert(memory);
            }
        }

        return backup;
    }

    /// <summary>
    /// Base64-decodes, unprotects and reads the bytes as UTF-8; malformed Base64 or a cryptographic
    /// failure returns null instead of throwing.
    /// </summary>
    private string? TryDecrypt(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64))
        {
            return null;
        }

        try
        {
            return System.Text.Encoding.UTF8.GetString(
                _protector.Unprotect(Convert.FromBase64String(protectedBase64)));
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    private string Protect(string plainKey) =>
        Convert.ToBase64String(_protector.Protect(System.Text.Encoding.UTF8.GetBytes(plainKey)));

    /// <summary>
    /// Enums are written as names, and both Create and Restore must use these same options to
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };
}
