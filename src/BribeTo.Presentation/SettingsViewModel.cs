/*
 * Keeps two independent settings in the key/value SettingsStore: the master password, stored only
 * as a hash, and a trimmed license string. Each save command resets its success flag, writes, then
 * sets the flag, so every save raises a fresh change notification. Blank passwords are rejected
 * with an error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Persistence;
using BribeTo.Security.Passwords;

namespace BribeTo.Presentation;

/// <summary>Changes the master password and stores the Syncfusion license key.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    public const string PasswordHashKey = "settings_password_hash";
    public const string SyncfusionLicenseKey = "syncfusion_license_key";

    private readonly SettingsStore _store;
    private readonly IPasswordHasher _hasher;

    [ObservableProperty] private string _newPassword = string.Empty;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _saved;

    [ObservableProperty] private string _syncfusionLicense = string.Empty;

    [ObservableProperty] private bool _syncfusionSaved;

    /// <summary>Loads the persisted Syncfusion license key (empty when none was saved yet).</summary>
    public SettingsViewModel(SettingsStore store, IPasswordHasher hasher)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        // Sets the field rather than the property, so construction raises no change notification;
        // a missing key becomes an empty string.
        _syncfusionLicense = _store.Get(SyncfusionLicenseKey) ?? string.Empty;
    }

    [RelayCommand]
    private void SaveSyncfusionLicense()
    {
        // Resetting first makes a second save flip the flag false then true, so the view sees it
        // again.
        SyncfusionSaved = false;
        _store.Set(SyncfusionLicenseKey, SyncfusionLicense.Trim());
        SyncfusionSaved = true;
    }

    [RelayCommand]
    private void Save()
    {
        Saved = false;
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            ErrorMessage = "Informe a nova senha.";
            return;
        }
        // Hashes the trimmed text, so leading and trailing spaces are not part of the password.
        _store.Set(PasswordHashKey, _hasher.Hash(NewPassword.Trim()));
        NewPassword = string.Empty;
        Saved = true;
    }
}
