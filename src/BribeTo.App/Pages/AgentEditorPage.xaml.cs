/*
 * Edits, in place, the schedule that the shared SchedulesViewModel holds in Editing. Each control
 * handler writes its value straight into that object, so changes exist before saving. When Editing
 * is null, only the provider selection has any effect. Saving runs the view model's command and
 * navigates back only if it reports Saved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BribeTo.Domain;
using BribeTo.Domain.Entities;
using BribeTo.Presentation;

namespace BribeTo.App.Pages;

/// <summary>Editor do agente que o <see cref="SchedulesViewModel"/> (singleton) pôs em edição.</summary>
public sealed partial class AgentEditorPage : Page
{
    private readonly SchedulesViewModel _vm;

    public AgentEditorPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<SchedulesViewModel>();
        DataContext = _vm;
        PeriodicityBox.ItemsSource = Enum.GetValues<SchedulePeriodicity>();
        WorkModeBox.ItemsSource = Enum.GetValues<ScheduleWorkMode>();
        // Initial values come from the schedule. Each day checkbox's Tag must be a DayOfWeek name,
        // or Enum.Parse throws.
        if (_vm.Editing is { } schedule)
        {
            PeriodicityBox.SelectedItem = schedule.Periodicity;
            WorkModeBox.SelectedItem = schedule.WorkMode;
            TimeBox.Time = schedule.TimeOfDay.ToTimeSpan();
            foreach (var box in DaysPanel.Children.OfType<CheckBox>())
                box.IsChecked = schedule.DaysOfWeek.Contains(Enum.Parse<DayOfWeek>((string)box.Tag));
        }
        // Setting this may raise ProviderBox_SelectionChanged, which writes the same value back to
        // the view model.
        ProviderBox.SelectedItem = _vm.SelectedProvider;
    }

    private void ProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _vm.SelectedProvider = ProviderBox.SelectedItem as AIProviderType?;

    private void PeriodicityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm.Editing is { } schedule && PeriodicityBox.SelectedItem is SchedulePeriodicity periodicity)
            schedule.Periodicity = periodicity;
    }

    private void WorkModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm.Editing is { } schedule && WorkModeBox.SelectedItem is ScheduleWorkMode mode)
            schedule.WorkMode = mode;
    }

    /// <summary>Os dias da periodicidade semanal, marcados e desmarcados na própria lista do agente.</summary>
    private void Day_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Editing is not { } schedule || sender is not CheckBox { Tag: string tag } box) return;
        var day = Enum.Parse<DayOfWeek>(tag);
        // Removing first and then adding only when checked leaves one entry for a checked day and
        // none for an unchecked one, even if the day was already present.
        schedule.DaysOfWeek.Remove(day);
        if (box.IsChecked == true) schedule.DaysOfWeek.Add(day);
    }

    private void TimeBox_TimeChanged(object? sender, TimePickerValueChangedEventArgs e)
    {
        // The picker's TimeSpan becomes the schedule's time of day.
        if (_vm.Editing is { } schedule) schedule.TimeOfDay = TimeOnly.FromTimeSpan(e.NewTime);
    }

    /// <summary>Salva; salvo, volta à lista (o erro de validação fica na tela).</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _vm.SaveCommand.Execute(null);
        // Saved is read after Execute. A failed validation keeps the page open with its error.
        if (_vm.Saved && Frame.CanGoBack) Frame.GoBack();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack) Frame.GoBack();
    }
}
