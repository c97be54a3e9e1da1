/*
 * Edits one AI provider's stored configuration at a time. Changing SelectedType reloads the form
 * from the store, and a blank key field means the stored protected key is used. Listing models
 * calls the registry's provider with the typed key or the unprotected stored one, fills Models,
 * and rebuilds the parameter fields from the provider's capabilities for the selected model. Save
 * writes back the enabled flag, any newly protected key, the model and the non-blank parameter
 * values through Upsert.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.AI;
using BribeTo.Domain;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;
using BribeTo.Security.Abstractions;

namespace BribeTo.Presentation;

/// <summary>
/// Tela Provedores de IA: chave (guardada como Base64 do segredo protegido), habilitação, modelo e
/// parâmetros do modelo de um provedor.
/// </summary>
public sealed partial class ProviderConfigViewModel : ObservableObject
{
    private readonly AIProviderConfigStore _store;
    private readonly ISecretProtector _protector;
    private readonly AIProviderRegistry _registry;
    /// <summary>
    /// Models from the last successful listing. Load resets this, so parameter fields stay empty
    /// until LoadModels succeeds for the current provider.
    /// </summary>
    private IReadOnlyList<ModelInfo> _listed = [];

    public ObservableCollection<ModelInfo> Models { get; } = new();
    public ObservableCollection<ModelParameterField> Parameters { get; } = new();

    [ObservableProperty] private AIProviderType _selectedType;
    [ObservableProperty] private bool _enabled;
    /// <summary>A chave digitada; em branco mantém a chave já guardada.</summary>
    [ObservableProperty] private string _apiKey = string.Empty;
    [ObservableProperty] private bool _hasStoredKey;
    [ObservableProperty] private string? _selectedModel;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _saved;

    public ProviderConfigViewModel(AIProviderConfigStore store, ISecretProtector protector, AIProviderRegistry registry)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        Load();
    }

    /// <summary>
    /// Switching provider reloads the form, so anything typed for the previous provider is lost
    /// unless it was saved.
    /// </summary>
    partial void OnSelectedTypeChanged(AIProviderType value) => Load();

    /// <summary>
    /// Changing model rebuilds the fields from the stored values, so values typed for the previous
    /// model are dropped.
    /// </summary>
    partial void OnSelectedModelChanged(string? value) => BuildParameters();

    /// <summary>
    /// A provider with no stored row gets a fresh config of that type, and Save then creates the
    /// row through Upsert.
    /// </summary>
    private AIProviderConfig Stored() => _store.Get(SelectedType) ?? new AIProviderConfig { Type = SelectedType };

    private void Load()
    {
        var config = Stored();
        Enabled = config.Enabled;
        // The stored key is never shown back; HasStoredKey tells the view whether one exists.
        ApiKey = string.Empty;
        HasStoredKey = !string.IsNullOrEmpty(config.ApiKeyProtected);
        _listed = [];
        Models.Clear();
        // Setting this fires BuildParameters, which returns early because _listed was emptied just
        // above.
        SelectedModel = config.SelectedModel;
        ErrorMessage = null;
        Saved = false;
    }

    [RelayCommand]
    private async Task LoadModelsAsync()
    {
        ErrorMessage = null;
        // The typed key wins, so a new key can be tried before it is saved.
        var key = CurrentKey();
        if (key is null)
        {
            ErrorMessage = "Informe a chave de API do provedor.";
            return;
        }
        try
        {
            _listed = await _registry.Get(SelectedType).ListModelsAsync(key);
            Models.Clear();
            foreach (var model in _listed) Models.Add(model);
            BuildParameters();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Provider failures become a message, while cancellation still propagates.
            ErrorMessage = ProviderErrors.Describe(ex);
        }
    }

    private void BuildParameters()
    {
        Parameters.Clear();
        if (_listed.Count == 0) return;
        var stored = Stored().Parameters;
        var snapshot = _registry.Get(SelectedType).Capabilities(_listed, SelectedModel);
        // Keys are sorted, so field order does not depend on the provider's set order.
        foreach (var key in snapshot.SupportedParameters.Order())
        {
            var allowed = snapshot.AllowedValues.TryGetValue(key, out var values) ? values : [];
            // If DefaultValues maps "temperature" to "0.7", the hint is "Padrão: 0.7". If
            // DefaultValues is null, ?. yields null, the comparison with true fails, and the hint
            // stays empty.
            var hint = snapshot.DefaultValues?.TryGetValue(key, out var d) == true ? $"Padrão: {d}" : string.Empty;
            // Each field is prefilled with the stored value for its key, or null when there is
            // none.
            Parameters.Add(new ModelParameterField(key, key, hint, allowed, stored.GetValueOrDefault(key)));
        }
    }

    [RelayCommand]
    private void Save()
    {
        Saved = false;
        ErrorMessage = null;
        var config = Stored();
        config.Enabled = Enabled;
        // A blank field keeps the stored key. A typed key is trimmed, UTF-8 encoded, protected and
        // stored as Base64, which CurrentKey reverses.
        if (!string.IsNullOrWhiteSpace(ApiKey))
            config.ApiKeyProtected = Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(ApiKey.Trim())));
        // Only an enabled provider needs a key, typed now or already stored. A disabled one may be
        // saved without one.
        if (Enabled && string.IsNullOrEmpty(config.ApiKeyProtected))
        {
            ErrorMessage = "Informe a chave de API do provedor.";
            return;
        }
        config.SelectedModel = string.IsNullOrWhiteSpace(SelectedModel) ? null : SelectedModel;
        // With no fields shown, the stored parameters are kept as they are. Otherwise they are
        // replaced by the non-blank field values, so clearing a field removes that parameter.
        if (Parameters.Count > 0)
        {
            config.Parameters.Clear();
            foreach (var field in Parameters.Where(p => !string.IsNullOrWhiteSpace(p.Value)))
                config.Parameters[field.Key] = field.Value.Trim();
        }
        _store.Upsert(config);
        // The field is cleared after saving, so the next Save without typing keeps this key.
        ApiKey = string.Empty;
        HasStoredKey = !string.IsNullOrEmpty(config.ApiKeyProtected);
        Saved = true;
    }

    /// <summary>A chave digitada ou, em branco, a guardada (null quando não há ou não abre).</summary>
    private string? CurrentKey()
    {
        if (!string.IsNullOrWhiteSpace(ApiKey)) return ApiKey.Trim();
        var stored = Stored().ApiKeyProtected;
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            // This reverses Save's encoding. Bad Base64, or a value the protector cannot open,
            // yields null, which LoadModels reports as a missing key.
            return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(stored)));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
