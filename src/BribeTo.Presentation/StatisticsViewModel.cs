using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Persistence;

namespace BribeTo.Presentation;

/// <summary>
/// Token statistics dashboard: headline totals, average per
/// agent/job, and the per-provider breakdown — all from the deterministic
/// <see cref="StatisticsService"/> (no AI; the recommendations lines are out of MVP scope).
/// Refreshable on demand.
/// </summary>
public sealed partial class StatisticsViewModel : ObservableObject
{
    private readonly StatisticsService _stats;

    [ObservableProperty] private string _totalConsumed = "0";
    [ObservableProperty] private string _totalSaved = "0";
    [ObservableProperty] private string _avgPerAgent = "0";
    [ObservableProperty] private string _avgPerJob = "0";
    [ObservableProperty] private bool _hasProviderBreakdown;

    /// <summary>Per-provider consumed-tokens rows (honest aggregation, no per-agent billing).</summary>
    public ObservableCollection<ProviderTokensRow> ByProvider { get; } = new();

    /// <summary>Loads the dashboard from the statistics service.</summary>
    public StatisticsViewModel(StatisticsService stats)
    {
        _stats = stats ?? throw new ArgumentNullException(nameof(stats));
        // Filled in immediately so the dashboard never shows the "0" placeholders once
        // constructed.
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        StatisticsSnapshot snapshot = _stats.Compute();

        TotalConsumed = Format(snapshot.TotalConsumed);
        TotalSaved = Format(snapshot.TotalSaved);
        // Averages are rounded to the nearest whole token before formatting, e.g. 1234.5 shows as
        // "1,234" under en-US because Math.Round defaults to banker's rounding.
        AvgPerAgent = Format((long)Math.Round(snapshot.AvgPerAgent));
        AvgPerJob = Format((long)Math.Round(snapshot.AvgPerJob));

        // Cleared and rebuilt in place because the collection instance is get-only and the view
        // stays bound to it; replacing it would detach the binding.
        ByProvider.Clear();
        foreach (ProviderTokens row in snapshot.ByProvider)
        {
            ByProvider.Add(new ProviderTokensRow(row.Provider, Format(row.Consumed)));
        }

        // Derived from the rebuilt collection so the empty-state flag always matches what is
        // shown, including after a refresh that returns no providers.
        HasProviderBreakdown = ByProvider.Count > 0;
    }

    /// <summary>
    /// "N0" adds group separators with no decimals in the user's current culture, so the same
    /// number can render differently per machine.
    /// </summary>
    private static string Format(long value) => value.ToString("N0", CultureInfo.CurrentCulture);
}

/// <summary>One per-provider consumed-tokens row (formatted for display).</summary>
public sealed record ProviderTokensRow(string Provider, string Tokens);
