namespace BribeTo.Presentation.Updates;

/// <summary>
/// The outcome of an update check for ONE manifest. Unlike the
/// install path (whose failure is a <see cref="Result"/> carrying a reason string), the
/// <b>no-update</b> path is not a failure — there's a dedicated <see cref="NoUpdate"/> value
/// instead of a <c>null</c> that would obscure the meaningful outcomes.
/// </summary>
/// <param name="Availability">Which of the outcomes this is.</param>
/// <param name="Version">The offered version, for display/skip logic; <c>null</c> when <see cref="UpdateAvailability.None"/>.</param>
/// <param name="Url">Where to download, when <see cref="HasUpdate"/> is <c>true</c>; <c>null</c> otherwise.</param>
/// <param name="Notes">What's-new text from the manifest; <c>null</c> when not applicable/absent.</param>
public sealed record UpdateDecision(
    UpdateAvailability Availability,
    string? Version = null,
    string? Url = null,
    string? Notes = null)
{
    /// <summary>The terminal "already up to date" outcome — reused (never reallocated) by the check service.</summary>
    public static readonly UpdateDecision NoUpdate = new(UpdateAvailability.None);

    /// <summary><c>true</c> for any outcome other than <see cref="UpdateAvailability.None"/>.</summary>
    public bool HasUpdate => Availability != UpdateAvailability.None;
}
