/*
 * Loads entries from a LogStore into a bindable list, using the current filter values (level
 * label, date range, search text) to build a LogQuery capped at 50 rows. Refresh is the single
 * load path: it runs once in the constructor and again from the refresh and clear-filters
 * commands. It replaces the contents of Logs and updates IsEmpty.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Domain.Logging;
using BribeTo.Persistence;

namespace BribeTo.Presentation;

/// <summary>
/// ViewModel da aba Registros: consulta o log estruturado em disco e expõe
/// filtro (data/tipo/texto) + lista cronológica decrescente.
/// </summary>
public sealed partial class RegistrosViewModel : ObservableObject
{
    public const string AllLevels = "Todos";
    private const int DefaultLimit = 50;

    private readonly LogStore _store;

    public ObservableCollection<LogRow> Logs { get; } = new();

    /// <summary>Filtros disponíveis na combo "Tipo" ("Todos" + rótulos traduzidos de <see cref="LogLevel"/>).</summary>
    public IReadOnlyList<string> LevelFilters { get; } = [AllLevels, "Erro", "Aviso", "Informação"];

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedLevel = AllLevels;

    [ObservableProperty]
    private DateTimeOffset? _fromDate;

    [ObservableProperty]
    private DateTimeOffset? _toDate;

    [ObservableProperty]
    private bool _isEmpty;

    public RegistrosViewModel(LogStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Writing the backing fields skips the generated change notifications; both dates start at
        // now, so the first load is limited to today's local date.
        _fromDate = DateTimeOffset.Now;
        _toDate = DateTimeOffset.Now;
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        // Dates are reduced to the local calendar day, dropping the time of day; blank or
        // whitespace-only search text becomes null.
        var query = new LogQuery(
            Level: ParseLevel(SelectedLevel),
            FromDate: FromDate is { } from ? DateOnly.FromDateTime(from.LocalDateTime) : null,
            ToDate: ToDate is { } to ? DateOnly.FromDateTime(to.LocalDateTime) : null,
            Search: string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
            Limit: DefaultLimit);

        // The same Logs instance is emptied and refilled, so bound views keep their reference.
        Logs.Clear();
        foreach (var entry in _store.Query(query))
        {
            Logs.Add(LogRow.From(entry));
        }

        IsEmpty = Logs.Count == 0;
    }

    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        SelectedLevel = AllLevels;
        // Unlike the constructor, clearing leaves both dates null, so the query gets no date
        // bounds.
        FromDate = null;
        ToDate = null;
        Refresh();
    }

    private static LogLevel? ParseLevel(string label) => label switch
    {
        "Erro" => LogLevel.Error,
        "Aviso" => LogLevel.Warning,
        "Informação" => LogLevel.Info,
        _ => null,
    };
}
