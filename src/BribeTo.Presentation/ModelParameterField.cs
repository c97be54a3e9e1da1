using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BribeTo.Presentation;

/// <summary>A combo entry: the text shown and the value it stores (empty = provider default).</summary>
public sealed record ParameterChoice(string Display, string Value);

/// <summary>
/// One configurable model parameter shown on the Provedores de IA screen. When the provider
/// declares the parameter's allowed values it renders a combo box (<see cref="Choices"/>, where the
/// first entry is "use the provider default"); otherwise — a user-capped parameter (custom-tier
/// temperature / top-p) — it renders as free text bound to <see cref="Value"/>.
/// </summary>
public sealed partial class ModelParameterField : ObservableObject
{
    /// <summary>The "no override" choice label (no hard-coded model default — the provider picks it).</summary>
    public const string DefaultChoiceLabel = "Padrão do modelo";

    public ModelParameterField(string key, string label, string description, IReadOnlyList<string> allowedValues,
        string? value)
    {
        Key = key;
        Label = label;
        Description = description;
        // A combo is built only when the provider lists values; the leading entry stores an empty
        // value meaning "no override", so three allowed values give four entries.
        if (allowedValues.Count > 0)
        {
            Choices.Add(new ParameterChoice(DefaultChoiceLabel, string.Empty));
            foreach (var choice in allowedValues)
                Choices.Add(new ParameterChoice(choice, choice));
        }
        // A null stored value becomes empty, which selects the default choice in the combo.
        _value = value ?? string.Empty;
    }

    public string Key { get; }
    public string Label { get; }
    public string Description { get; }

    /// <summary>The combo entries: "Padrão do modelo" (value '') followed by the allowed values. Empty
    /// for unconstrained parameters, which render as free text instead.</summary>
    public ObservableCollection<ParameterChoice> Choices { get; } = new();

    /// <summary>
    /// Both flags derive from Choices, which is filled only in the constructor, so exactly one is
    /// true for the field's lifetime.
    /// </summary>
    public bool HasAllowedValues => Choices.Count > 0;
    public bool IsFreeText => Choices.Count == 0;

    [ObservableProperty]
    private string _value;
}
