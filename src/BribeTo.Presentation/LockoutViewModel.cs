/*
 * Lockout screen logic: the toolkit generates a command from TryUnlock, which checks the trimmed
 * input against the unlock verifier using the injected clock. A correct code resets the tracker
 * and calls the unlock callback. A wrong code records a failure and refreshes the displayed count.
 * Once the tracker is exhausted, the self-destruct callback runs instead of an error message.
 * Attempt state lives in the tracker; this class only mirrors it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Domain.Abstractions;
using BribeTo.Security.Activation;
using BribeTo.Security.Unlock;

namespace BribeTo.Presentation;

/// <summary>
/// ViewModel da tela de bloqueio (<c>ADR-G-C4-001</c> §4 rule 4): exibe a advertência e coleta o
/// código de desbloqueio. Runs on the UI thread; no I/O here.
/// </summary>
public sealed partial class LockoutViewModel : ObservableObject
{
    private readonly UnlockCodeVerifier _verifier;
    private readonly IClock _clock;
    private readonly LockoutTracker _tracker;
    private readonly Action _onUnlock;
    private readonly Action _onSelfDestruct;

    [ObservableProperty] private string _input = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private int _remainingAttempts;

    public LockoutViewModel(
        UnlockCodeVerifier verifier,
        IClock clock,
        LockoutTracker tracker,
        Action onUnlock,
        Action onSelfDestruct)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(tracker);
        ArgumentNullException.ThrowIfNull(onUnlock);
        ArgumentNullException.ThrowIfNull(onSelfDestruct);
        _verifier = verifier;
        _clock = clock;
        _tracker = tracker;
        _onUnlock = onUnlock;
        _onSelfDestruct = onSelfDestruct;
        // Seeds the displayed count from the tracker's current state, so earlier failures show
        // before any attempt here.
        _remainingAttempts = tracker.RemainingAttempts;
    }

    /// <summary>The standing self-destruct warning (ADR-G-C4-001 §7 D 'bloqueado').</summary>
    public string Warning =>
        "Este aplicativo foi aberto em um computador diferente do que foi ativado. Por segurança, o acesso " +
        "está bloqueado. Informe o código de desbloqueio. Você tem 3 tentativas no " +
        "total (elas não se renovam ao reabrir o app) — na última tentativa errada, os dados serão APAGADOS " +
        "deste computador.";

    [RelayCommand]
    private void TryUnlock()
    {
        ErrorMessage = null;
        // Blank input returns before RecordFailure, so it costs no attempt.
        if (string.IsNullOrWhiteSpace(Input))
        {
            ErrorMessage = "Informe o código de desbloqueio.";
            return;
        }

        var ok = _verifier.Verify(Input.Trim(), _clock);
        if (ok)
        {
            // A correct code clears the recorded failures before control passes to the unlock
            // callback.
            _tracker.Reset();
            _onUnlock();
            return;
        }

        _tracker.RecordFailure();
        // Re-read after RecordFailure so the bound count and the message below reflect this
        // failure.
        RemainingAttempts = _tracker.RemainingAttempts;

        // ADR-G-C4-001 §7 D 'stuck_bloqueado': attempts exhausted → self-destruct, no extra free try.
        if (_tracker.IsExhausted)
        {
            _onSelfDestruct();
            return;
        }

        // A count of 1 picks the last-attempt warning; any other non-exhausted count, for example
        // 2, gives "Restam 2 tentativas".
        ErrorMessage = RemainingAttempts == 1
            ? "Código inválido. ATENÇÃO: esta é a ÚLTIMA tentativa — na próxima, os dados serão apagados deste computador."
            : $"Código inválido. Restam {RemainingAttempts} tentativas antes de os dados serem apagados.";
    }
}
