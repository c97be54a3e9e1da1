/*
 * Builds the activation windows and the legal-notice window. UnlockWindow derives the install code
 * from the captured machine components and the stored install secret, then checks an activation
 * key against it. LockoutWindow checks an unlock code while a tracker counts the attempts. Both
 * end either by rebinding and launching the app or, in the lockout case, by wiping the shared data
 * and exiting. Both share one form from ActivationForm, which pushes each keystroke into the view
 * model and refreshes the error text on every property change. DisclaimerWindow has two modes:
 * acceptance, which records consent, and read-only.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BribeTo.Domain.Abstractions;
using BribeTo.Infrastructure.Windows.Security;
using BribeTo.Presentation;
using BribeTo.Security.Abstractions;
using BribeTo.Security.Activation;
using BribeTo.Security.Fingerprint;
using BribeTo.Security.Unlock;

namespace BribeTo.App;

/// <summary>Primeira execução: o código da instalação e a chave de ativação que o libera.</summary>
public sealed class UnlockWindow : Window
{
    public UnlockWindow()
    {
        Title = "O Estagiário — ativação";
        var protector = App.Services.GetRequiredService<ISecretProtector>();
        var machine = MachineFingerprint.Capture(App.Services.GetRequiredService<IMachineComponentsProvider>().Capture());
        // The displayed install code depends on both the machine fingerprint and the secret read
        // through the protected install-secret file, so changing either changes the code the user
        // must quote.
        var installId = MachineInstallId.Derive(machine, new InstallSecretManager(protector, new FileInstallSecretStorage()).GetOrCreate());
        var vm = new UnlockViewModel(new LicenseCodeVerifier(AppServices.UnlockPublicKey), installId, new SystemClock(), App.RebindFreshAndLaunch);
        vm.PropertyChanged += (_, e) =>
        {
            // The window closes only when the changed property is IsUnlocked and it is now true.
            // Input and error notifications leave it open.
            if (e.PropertyName == nameof(UnlockViewModel.IsUnlocked) && vm.IsUnlocked) Close();
        };
        Content = ActivationForm.Build(
            "Informe a chave de ativação deste computador. Código da instalação:\n" + vm.InstallCodeDisplay,
            "Chave de ativação", "Ativar", value => vm.Input = value, vm.TryUnlockCommand, () => vm.ErrorMessage, vm);
    }
}

/// <summary>Aberto em outro computador: o código de desbloqueio, com tentativas contadas.</summary>
public sealed class LockoutWindow : Window
{
    public LockoutWindow(DpapiSecretProtector protector, LockoutTracker tracker)
    {
        ArgumentNullException.ThrowIfNull(protector);
        Title = "O Estagiário — bloqueado";
        // On a correct code, the app is rebound and launched before this window closes. When the
        // tracker's attempts run out, the shared data is wiped and the whole application exits
        // rather than just this window.
        var vm = new LockoutViewModel(new UnlockCodeVerifier(AppServices.UnlockPublicKey), new SystemClock(), tracker,
            onUnlock: () =>
            {
                App.RebindFreshAndLaunch();
                Close();
            },
            onSelfDestruct: () =>
            {
                SharedDataReset.Wipe();
                Application.Current.Exit();
            });
        Content = ActivationForm.Build(vm.Warning, "Código de desbloqueio", "Desbloquear",
            value => vm.Input = value, vm.TryUnlockCommand,
            () => vm.ErrorMessage is null ? null : $"{vm.ErrorMessage} Tentativas restantes: {vm.RemainingAttempts}.", vm);
    }
}

/// <summary>O formulário comum das duas janelas: texto, campo, botão e a mensagem de erro.</summary>
internal static class ActivationForm
{
    /// <summary>
    /// Wires a plain TextBox and Button to the view model without XAML bindings. The submit command
    /// reads whatever setInput last stored.
    /// </summary>
    public static UIElement Build(string text, string header, string button, Action<string> setInput,
        System.Windows.Input.ICommand submit, Func<string?> error, System.ComponentModel.INotifyPropertyChanged vm)
    {
        var input = new TextBox { Header = header };
        // Every text change sends the full current text, so the command always sees the latest
        // input even if the user never leaves the box.
        input.TextChanged += (_, _) => setInput(input.Text);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Firebrick) };
        // Runs on any property change, not only the error's, so the message is recomputed from
        // error(). A null result clears it.
        vm.PropertyChanged += (_, _) => message.Text = error() ?? string.Empty;
        var go = new Button { Content = button, Command = submit };
        return new StackPanel
        {
            Padding = new Thickness(32), Spacing = 12,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, input, go, message },
        };
    }
}

/// <summary>O aviso legal: aceite na primeira abertura; depois, só leitura (pelo Painel).</summary>
public sealed class DisclaimerWindow : Window
{
    private const string Text =
        "O Estagiário usa inteligência artificial para redigir e preencher documentos a partir dos seus rascunhos e " +
        "modelos. A IA pode errar: revise todo documento antes de usá-lo ou assiná-lo. A responsabilidade técnica e " +
        "legal pelo conteúdo é de quem o emite. Os rascunhos são enviados ao provedor de IA que você configurar, sob " +
        "os termos dele.";

    /// <summary>
    /// Acceptance mode: Accept is recorded before onAccepted runs, and the window closes last.
    /// </summary>
    public DisclaimerWindow(DisclaimerService disclaimer, Action onAccepted)
    {
        ArgumentNullException.ThrowIfNull(disclaimer);
        ArgumentNullException.ThrowIfNull(onAccepted);
        var accept = new Button { Content = "Li e aceito" };
        accept.Click += (_, _) =>
        {
            disclaimer.Accept();
            onAccepted();
            Close();
        };
        Build(accept);
    }

    /// <summary>
    /// Read-only mode, with no service involved: the only button just closes the window.
    /// </summary>
    public DisclaimerWindow()
    {
        var close = new Button { Content = "Fechar" };
        close.Click += (_, _) => Close();
        Build(close);
    }

    private void Build(Button action)
    {
        Title = "O Estagiário — aviso legal";
        Content = new StackPanel
        {
            Padding = new Thickness(32), Spacing = 16,
            Children = { new TextBlock { Text = Text, TextWrapping = TextWrapping.Wrap }, action },
        };
    }
}
