/*
 * Lists schedules (shown as agents) through a SchedulesViewModel taken from the app's service
 * container, and handles the buttons on each row. Every row button carries its Schedule in Tag,
 * and each handler passes that schedule, or its Id, to a view-model command. Create and Edit then
 * navigate to AgentEditorPage. Each arrival on the page reloads the view model and rebuilds the
 * catalog. Run-now checks that a report context can be resolved, then awaits the pipeline and
 * writes progress or failure text to RunStatus.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BribeTo.AI;
using BribeTo.Core.Scheduling;
using BribeTo.Domain.Entities;
using BribeTo.Pipeline;
using BribeTo.Presentation;

namespace BribeTo.App.Pages;

/// <summary>Lista de agentes com gerenciamento rápido (Editar / Ativar / Memória / Excluir).</summary>
public sealed partial class AgentsListPage : Page
{
    private readonly SchedulesViewModel _vm;

    public AgentsListPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<SchedulesViewModel>();
        DataContext = _vm;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // This runs on every navigation to the page, including coming back from the editor, so the
        // list is reloaded each time.
        _vm.Reload();
        App.Services.GetRequiredService<CatalogAutoUpdater>().Rebuild();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // The command runs before navigation, so its effect is in place before the editor page is
        // created.
        _vm.NewCommand.Execute(null);
        Frame.Navigate(typeof(AgentEditorPage));
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from elements whose Tag is not a Schedule do nothing.
        if (sender is FrameworkElement fe && fe.Tag is Schedule s)
        {
            _vm.EditCommand.Execute(s);
            Frame.Navigate(typeof(AgentEditorPage));
        }
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is Schedule s)
        {
            // Toggle, clear-memory and delete pass only the Id, while edit passes the whole
            // Schedule.
            _vm.ToggleActiveCommand.Execute(s.Id);
        }
    }

    private void ClearMemory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is Schedule s)
        {
            _vm.ClearMemoryCommand.Execute(s.Id);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is Schedule s)
        {
            _vm.DeleteCommand.Execute(s.Id);
        }
    }

    /// <summary>
    /// This is an async void event handler, so every exception after the first await must be caught
    /// here; both catch blocks below do that.
    /// </summary>
    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: Schedule schedule })
        {
            return;
        }

        // A null context means the run cannot start. The message names the likely causes: folders,
        // or an enabled provider with key and model.
        if (App.Services.GetRequiredService<IReportContextProvider>().Resolve(schedule) is null)
        {
            RunStatus.Text = $"'{schedule.Name}': configure as pastas e um provedor habilitado (com chave e modelo) antes de iniciar.";
            return;
        }

        RunStatus.Text = $"Executando '{schedule.Name}'… (1 documento por subpasta de Rascunho). Acompanhe no Painel.";
        try
        {
            // The run is awaited with CancellationToken.None, so it cannot be cancelled from this
            // page, and the final status is set only after it ends.
            await App.Services.GetRequiredService<ReportPipelineRunner>().RunAsync(schedule, DateTimeOffset.Now, CancellationToken.None);
            RunStatus.Text = $"'{schedule.Name}': execução concluída. Veja os documentos na pasta de Entrega e o status no Painel.";
        }
        catch (ScheduleBusyException)
        {
            RunStatus.Text = $"'{schedule.Name}': já está em execução (pelo serviço ou outra janela). Aguarde concluir.";
        }
        catch (Exception ex)
        {
            // The specific ScheduleBusyException catch must stay before this general one, or C#
            // rejects the code as unreachable.
            RunStatus.Text = $"'{schedule.Name}': falha — {ProviderErrors.Describe(ex)}";
        }
    }
}
