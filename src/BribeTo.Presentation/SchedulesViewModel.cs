/*
 * Holds both the agent list and the editor's state. Reload refreshes Schedules from ScheduleStore
 * and ConfiguredProviders from the enabled provider configs. New and Edit both go through
 * StartEditing, which reloads, sets Editing and preselects the schedule's first provider. Save
 * checks the name and the three folders, moves the chosen provider to the front and upserts.
 * Clearing memory and deleting both erase the agent's template learning, context memory and
 * per-provider personality.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;

namespace BribeTo.Presentation;

/// <summary>
/// Os agentes: a lista (ativar, limpar memória, excluir) e o agente em edição, que a página do
/// editor lê depois da navegação (singleton: o estado sobrevive à troca de página).
/// </summary>
public sealed partial class SchedulesViewModel : ObservableObject
{
    private readonly ScheduleStore _schedules;
    private readonly ITemplateLearningStore _templateLearning;
    private readonly IPersonalityLearningStore _personality;
    private readonly IContextMemoryStore _contextMemory;
    private readonly AIProviderConfigStore _providers;

    public ObservableCollection<Schedule> Schedules { get; } = new();

    /// <summary>Os provedores configurados e habilitados, para a escolha no editor.</summary>
    public ObservableCollection<AIProviderType> ConfiguredProviders { get; } = new();

    [ObservableProperty] private Schedule? _editing;
    [ObservableProperty] private AIProviderType? _selectedProvider;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _saved;

    public SchedulesViewModel(ScheduleStore schedules, ITemplateLearningStore templateLearning,
        IPersonalityLearningStore personality, IContextMemoryStore contextMemory, AIProviderConfigStore providers)
    {
        _schedules = schedules ?? throw new ArgumentNullException(nameof(schedules));
        _templateLearning = templateLearning ?? throw new ArgumentNullException(nameof(templateLearning));
        _personality = personality ?? throw new ArgumentNullException(nameof(personality));
        _contextMemory = contextMemory ?? throw new ArgumentNullException(nameof(contextMemory));
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
    }

    public void Reload()
    {
        Schedules.Clear();
        foreach (var schedule in _schedules.GetAll()) Schedules.Add(schedule);
        ConfiguredProviders.Clear();
        foreach (var config in _providers.GetAll().Where(c => c.Enabled)) ConfiguredProviders.Add(config.Type);
    }

    [RelayCommand]
    private void New() => StartEditing(new Schedule());

    /// <summary>Edita uma cópia: nada muda na lista até salvar.</summary>
    [RelayCommand]
    private void Edit(Schedule schedule) =>
        StartEditing(JsonSerializer.Deserialize<Schedule>(JsonSerializer.Serialize(schedule))!);

    private void StartEditing(Schedule schedule)
    {
        Reload();
        Editing = schedule;
        // The first provider in the list counts as the chosen one, and Save keeps that convention.
        SelectedProvider = schedule.Providers.Count > 0 ? schedule.Providers[0] : null;
        ErrorMessage = null;
        Saved = false;
    }

    [RelayCommand]
    private void Save()
    {
        Saved = false;
        ErrorMessage = null;
        // With nothing being edited, Save does nothing and shows no message.
        if (Editing is not { } schedule) return;
        if (string.IsNullOrWhiteSpace(schedule.Name))
        {
            ErrorMessage = "Informe o nome do agente.";
            return;
        }
        if (string.IsNullOrWhiteSpace(schedule.TemplatesPath) || string.IsNullOrWhiteSpace(schedule.DraftsPath)
            || string.IsNullOrWhiteSpace(schedule.DeliveryPath))
        {
            ErrorMessage = "Informe as pastas de Modelos, Rascunho e Entrega.";
            return;
        }
        // Remove then Insert puts the selection first without duplicating it. For example, [A, B]
        // with B selected becomes [B, A]. If B is absent, [A] becomes [B, A].
        if (SelectedProvider is { } provider)
        {
            schedule.Providers.Remove(provider);
            schedule.Providers.Insert(0, provider);
        }
        _schedules.Upsert(schedule);
        // Reload refreshes the list, while Editing keeps pointing to the saved object.
        Reload();
        Saved = true;
    }

    [RelayCommand]
    private void ToggleActive(string id)
    {
        // An unknown id changes nothing, but the list is still reloaded.
        if (_schedules.Get(id) is { } schedule) _schedules.SetActive(id, !schedule.Active);
        Reload();
    }

    /// <summary>Esquece o que o agente aprendeu: catálogo dos modelos, notas e a persona de cada provedor dele.</summary>
    [RelayCommand]
    private void ClearMemory(string id)
    {
        ForgetMemories(id);
        Reload();
    }

    [RelayCommand]
    private void Delete(string id)
    {
        // Memories are erased first because ForgetMemories reads the stored schedule's providers
        // and specialty.
        ForgetMemories(id);
        _schedules.Delete(id);
        Reload();
    }

    private void ForgetMemories(string id)
    {
        _templateLearning.DeleteForSchedule(id);
        _contextMemory.Delete(id);
        // Template learning and context memory are deleted by id alone, while personality cleanup
        // needs the schedule itself.
        if (_schedules.Get(id) is not { } schedule) return;
        foreach (var provider in schedule.Providers) _personality.Delete(provider, schedule.Specialty);
    }
}
