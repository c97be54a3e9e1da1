using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using BribeTo.Domain.Entities;
using BribeTo.Presentation;
using Windows.UI;

namespace BribeTo.App.Converters;

/// <summary>Cor do ponto de automação conforme o estado calculado.</summary>
public sealed class ScheduleStatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Non-Schedule values and manual schedules get the secondary text colour. Theme resources
    /// are preferred; the fixed colours are used only when the resource key is missing or is not a
    /// Brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, string? language)
    {
        var (resource, fallback) = value is Schedule schedule
            ? AgentStatusView.StateOf(schedule) switch
            {
                AgentAutomation.Falha => ("SystemFillColorCriticalBrush", Colors.Red),
                AgentAutomation.Manual => ("TextFillColorSecondaryBrush", Colors.Gray),
                _ => ("SystemFillColorSuccessBrush", Colors.Green),
            }
            : ("TextFillColorSecondaryBrush", Colors.Gray);

        return Application.Current.Resources.TryGetValue(resource, out var brush) && brush is Brush themed
            ? themed
            : new SolidColorBrush(fallback);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, string? language)
        => throw new NotSupportedException();
}
