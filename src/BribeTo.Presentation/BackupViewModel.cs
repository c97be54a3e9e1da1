/*
 * Backs the backup screen. The view binds path, passphrase, content switches and retention count,
 * and the generated Create command checks them in a fixed order. It then stores the retention in
 * the SettingsStore and asks BackupService to write the file. Restoring goes through RestoreFrom,
 * which the view calls with a file path and passphrase it collected itself. Both paths clear
 * earlier messages first and report outcomes only through ErrorMessage or StatusMessage. The
 * retention read back in the constructor makes the last saved count the starting value on the next
 * launch.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Core.Backup;
using BribeTo.Persistence;

namespace BribeTo.Presentation;

public sealed partial class BackupViewModel : ObservableObject
{
    /// <summary>SettingsStore key for the retention (default: 15 backups).</summary>
    private const string RetentionKey = "backup.retention";
    private const int DefaultRetention = 15;

    private readonly BackupService _backups;
    private readonly SettingsStore _settings;

    [ObservableProperty] private string _backupPath = string.Empty;
    [ObservableProperty] private string _passphrase = string.Empty;
    [ObservableProperty] private bool _includeSecrets = true;
    [ObservableProperty] private bool _includeMemories = true;
    [ObservableProperty] private int _retention = DefaultRetention;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>Human-readable rule shown next to the backup passphrase field (info-only).</summary>
    public const string PassphraseRequirements =
        "A senha deve ter de 8 a 16 caracteres, com ao menos uma letra maiúscula, uma minúscula e um número.";

    public BackupViewModel(BackupService backups, SettingsStore settings)
    {
        _backups = backups ?? throw new ArgumentNullException(nameof(backups));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // A missing, non-numeric or below-1 stored value leaves the default of 15; e.g. a stored
        // "0" is ignored while "30" sets 30. Assigning the field directly raises no change
        // notification during construction.
        if (int.TryParse(_settings.Get(RetentionKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int storedRetention)
            && storedRetention >= 1)
        {
            _retention = storedRetention;
        }
    }

    /// <summary>
    /// Validates a backup passphrase: 8–16 characters with at least one
    /// uppercase letter, one lowercase letter and one digit. Returns <c>null</c> when valid, otherwise a
    /// user-facing message.
    /// </summary>
    public static string? ValidatePassphrase(string? passphrase)
    {
        // Length counts UTF-16 chars, so a character outside the Basic Multilingual Plane uses two
        // of the 16; null or empty fails before the loop runs.
        if (string.IsNullOrEmpty(passphrase) || passphrase.Length < 8 || passphrase.Length > 16)
            return PassphraseRequirements;
        bool hasUpper = false, hasLower = false, hasDigit = false;
        foreach (char c in passphrase)
        {
            // The else-if chain classifies each char at most once; spaces and symbols match none,
            // so they are allowed but help no requirement. E.g. "Abcdefg1" passes, while
            // "abcdefg1" fails for lacking an uppercase letter.
            if (char.IsUpper(c)) hasUpper = true;
            else if (char.IsLower(c)) hasLower = true;
            else if (char.IsDigit(c)) hasDigit = true;
        }
        return hasUpper && hasLower && hasDigit ? null : PassphraseRequirements;
    }

    /// <summary>
    /// Validates, persists the chosen retention and, on success, creates an encrypted backup at
    /// <see cref="BackupPath"/> with the current selection.
    /// </summary>
    [RelayCommand]
    private void Create()
    {
        // Clearing both messages first means a stale error or success text never survives a new
        // attempt.
        ErrorMessage = null;
        StatusMessage = null;

        if (string.IsNullOrWhiteSpace(BackupPath))
        {
            ErrorMessage = "Escolha onde salvar o backup.";
            return;
        }

        string? passphraseError = ValidatePassphrase(Passphrase);
        if (passphraseError is not null)
        {
            ErrorMessage = passphraseError;
            return;
        }

        if (Retention < 1)
        {
            ErrorMessage = "A retenção deve manter pelo menos 1 backup.";
            return;
        }

        // The retention is saved before the backup runs, so it is kept even when creation then
        // fails.
        _settings.Set(RetentionKey, Retention.ToString(CultureInfo.InvariantCulture));

        // Only BackupWriteException, IOException and UnauthorizedAccessException become an
        // ErrorMessage; any other exception escapes the command.
        try
        {
            _backups.Create(BackupPath, Passphrase, IncludeSecrets, IncludeMemories, Retention);
            StatusMessage = "Backup criado com segurança.";
        }
        catch (Exception ex) when (ex is BackupWriteException or IOException or UnauthorizedAccessException)
        {
            ErrorMessage = $"Falha ao criar o backup: {ex.Message}";
        }
    }

    /// <summary>Restores the backup at <paramref name="filePath"/>; used by the view after it prompts the operator.</summary>
    public void RestoreFrom(string filePath, string passphrase)
    {
        ErrorMessage = null;
        StatusMessage = null;

        // The file can still vanish between this check and Restore; the IOException handler below
        // then reports it.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            ErrorMessage = "Selecione um arquivo de backup válido.";
            return;
        }

        // Restore does not apply ValidatePassphrase; any non-empty passphrase is passed on and the
        // service decides whether it fits.
        if (string.IsNullOrEmpty(passphrase))
        {
            ErrorMessage = "Informe a senha do backup.";
            return;
        }

        try
        {
            _backups.Restore(filePath, passphrase);
            StatusMessage = "Backup restaurado.";
        }
        catch (BackupDecryptionException)
        {
            // A wrong passphrase and a damaged file both land here and get the same message.
            ErrorMessage = "Senha incorreta ou arquivo de backup corrompido.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorMessage = $"Falha ao restaurar: {ex.Message}";
        }
    }
}
