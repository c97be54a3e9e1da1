/*
 * Turns a SchedulePeriodicity into a Portuguese display label. Unlisted enum values fall back to
 * their name, other values to their text, and null to an empty string.
 */
using Microsoft.UI.Xaml.Data;
using BribeTo.Domain;

namespace BribeTo.App.Converters;

public sealed class PeriodicityLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, string? language)
        => value is SchedulePeriodicity periodicity
            ? periodicity switch
            {
                SchedulePeriodicity.Daily => "Diário",
                SchedulePeriodicity.Weekly => "Semanal",
                SchedulePeriodicity.Monthly => "Mensal",
                _ => periodicity.ToString(),
            }
            : value?.ToString() ?? string.Empty;

    /// <summary>
    /// The label is one-way, so any attempt to bind back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, string? language)
        => throw new NotSupportedException();
}
