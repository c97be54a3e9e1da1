using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using BribeTo.Domain.Abstractions;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Persistence;
using BribeTo.Presentation;
using BribeTo.Security.Activation;

namespace BribeTo.App;

/// <summary>Aplicação WinUI 3 do BribeTo (Clean Architecture).</summary>
public partial class App : Application, IXamlMetadataProvider
{
    // AppUserModelID explícito: por padrão, o Windows deriva o AUMID do caminho do EXE.
    internal const string AppUserModelId = "BribeTo.App";

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which is why the constructor
    /// wraps this call in a catch.
    /// </summary>
    [DllImport("shell32.dll", PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appID);

    /// <summary>Raiz do DI (composition root), exposta globalmente.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>Janela principal (mantida como referência).</summary>
    public static Window Window { get; private set; } = null!;

    /// <summary>Inicializa o app.</summary>
    public App()
    {
        InitializeComponent();

        // Falha ao definir o AUMID não interrompe o start-up.
        try
        {
          SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Chamado quando a aplicação é iniciada.</summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Ordem de ativação: o estado da ativação decide entre a janela principal, o desbloqueio e o bloqueio.
        var protector = new DpapiSecretProtector();
        var activation = new ActivationManager(protector, new WindowsMachineComponentsProvider(), new FileActivationStorage(), new SystemClock(), 2);
        switch (activation.Check())
        {
            case ActivationState.Activated:
                // Services is built only for Activated and NotActivated, so the ForeignMachine path
                // runs with Services still unset.
                Services = AppServices.Build();
                LaunchMain();
                break;
            case ActivationState.NotActivated:
                Services = AppServices.Build();
                Window = new UnlockWindow();
                Window.Activate();
                break;
            case ActivationState.ForeignMachine:
                // The lockout path must not touch App.Services, because nothing has built it yet
                // on this path.
                ShowLockout(protector);
                break;
        }
    }

    private void ShowLockout(DpapiSecretProtector protector)
    {
        var tracker = new LockoutTracker(protector, new FileLockoutStorage());
        // When exhausted, the app wipes and exits without ever opening a window.
        if (tracker.IsExhausted)
        {
            // Lockout esgotado: apaga os dados compartilhados e encerra.
            SharedDataReset.Wipe();
            Exit();
            return;
        }

        Window = new LockoutWindow(protector, tracker);
        Window.Activate();
    }

    // Reativação/desbloqueio pós-wipe: o DI compartilha a base de paths — exige rebuild fresco.
    internal static void RebindFreshAndLaunch()
    {
        // The wipe comes before Build so that the new container starts on the emptied paths.
        // Activate then goes through that container's ActivationManager.
        SharedDataReset.Wipe();
        Services = AppServices.Build();
        Services.GetRequiredService<ActivationManager>().Activate();
        LaunchMain();
    }

    // Libera os serviços do composition root.
    internal static async Task DisposeServicesAsync()
    {
        try
        {
            // Async disposal is checked first, so a provider that implements both interfaces gets
            // only DisposeAsync.
            switch (Services)
            {
                case IAsyncDisposable asyncDisposable:
                    // The continuation may leave the UI thread, and nothing after the await needs
                    // it.
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    break;
                case IDisposable syncDisposable:
                    syncDisposable.Dispose();
                    break;
            }
        }
        catch (Exception)
        {
            // Cleanup: nunca propaga para update/configurações.
        }
    }

    // Disclaimer com aceite persistido: sem aceite, o fluxo conduz ao disclaimer; aceito → abre a janela principal.
    internal static void LaunchMain()
    {
        var disclaimer = Services.GetRequiredService<DisclaimerService>();
        if (!disclaimer.Accepted)
        {
            // This returns without the main window. Opening it is left to the ShowMainWindow
            // callback handed to the disclaimer.
            Window = new DisclaimerWindow(disclaimer, ShowMainWindow);
            Window.Activate();
            return;
        }

        ShowMainWindow();
    }

    private static void ShowMainWindow()
    {
        // Reassigning Window replaces the reference to the disclaimer window when the app arrives
        // from there.
        Window = new MainWindow();
        Window.Activate();

        // Retenção simples: mantém só os últimos 200 jobs finalizados.
        Services.GetRequiredService<JobStore>().PruneFinished(200);
        Services.GetRequiredService<CatalogAutoUpdater>().Rebuild();
    }
}
