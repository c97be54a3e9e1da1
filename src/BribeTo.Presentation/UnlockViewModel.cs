using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeTo.Domain.Abstractions;
using BribeTo.Security.Fingerprint;
using BribeTo.Security.Unlock;

namespace BribeTo.Presentation;

/// <summary>
/// Soft-gate unlock state machine (epic 006 story 05 + unlock-ui-redesign): holds the
/// committed text of the two inline code boxes, delegates verification to the
/// <see cref="LicenseCodeVerifier"/>, and hooks a caller-provided callback on
/// success (e.g. a logout-to-the-login-gate / page refresh). Keeping the hook out of
/// this assembly avoids a Presentation → Host reference cycle.
/// </summary>
public sealed partial class UnlockViewModel : ObservableObject
{
    private readonly LicenseCodeVerifier _verifier;
    private readonly string _machineInstallId;
    private readonly IClock _clock;
    private readonly Action _onUnlocked;

    [ObservableProperty]
    private string _input = string.Empty;

    [ObservableProperty]
    private bool _isUnlocked;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Creates the unlock ViewModel. The verifier is shared with the login outcome and
    /// the first-run detection (same constructor parameters — keep the DI registration
    /// in sync). <paramref name="onUnlocked"/> runs exactly once, on the first successful
    /// Verify, BEFORE <see cref="IsUnlocked"/> flips — so a caller's teardown (e.g. a
    /// logout) completes before the window swaps pages. Subscribe follow-up behavior to
    /// the <see cref="ObservableObject.PropertyChanged"/> event, never to the callback.
    /// </summary>
    public UnlockViewModel(LicenseCodeVerifier verifier, string machineInstallId, IClock clock, Action onUnlocked)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // A blank install id is rejected up front since every verification depends on it.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineInstallId);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(onUnlocked);

        _verifier = verifier;
        _machineInstallId = machineInstallId;
        _clock = clock;
        _onUnlocked = onUnlocked;
    }

    /// <summary>The raw installation fingerprint identifier this computer is locked to — rendered
    /// into the two inline boxes by the view, which does <b>not</b> bind to this property.</summary>
    public string MachineInstallId => _machineInstallId;

    /// <summary>
    /// <see cref="MachineInstallId"/> formatted as <c>AAAAA-BBBBB-CCCCC-DDDDD-EEEEE</c> for the
    /// redesigned unlock screen's account-status card. Kept additive — the two inline boxes
    /// still render the raw 25-char form into their two-box halves.
    /// </summary>
    public string InstallCodeDisplay => BribeTo.Security.Fingerprint.MachineInstallId.Format(_machineInstallId);

    [RelayCommand]
    private void TryUnlock()
    {
        // Cleared on every attempt so a stale message never survives a successful or different
        // failure.
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(Input))
        {
            ErrorMessage = "Informe a chave de ativação.";
            return;
        }
        // Verification is bound to this machine's install id and the injected clock, so the same
        // key can fail on another computer or at another time.
        if (!_verifier.Verify(Input, _machineInstallId, _clock))
        {
            ErrorMessage = "Chave de ativação inválida para este computador.";
            return;
        }
        // The callback runs before IsUnlocked flips so the caller's teardown finishes before the
        // window reacts to the property change; swapping these two lines changes that order.
        _onUnlocked();
        // Nothing resets this to false, so later successful attempts still invoke the callback
        // again while the flag stays true.
        IsUnlocked = true;
    }
}
