/*
 * Lets background workers ask the operator a BatchQuestion through whatever presenter the UI has
 * installed. Concurrent asks for the same decision are merged into one window. Until SetPresenter
 * runs, every ask returns null at once, so callers get the same null for "no presenter yet" and
 * "dismissed". Open windows are tracked in _active, keyed by DecisionId and guarded by _gate.
 */
using BribeTo.Domain.Decisions;

namespace BribeTo.Presentation;

/// <summary>
/// Bridge between a worker's cross-thread call and the UI. The worker calls
/// <see cref="ShowOrDeferAsync"/> from a background thread; the Presentation layer plugs the
/// modal window in via <see cref="SetPresenter"/>.
/// </summary>
/// <remarks>
/// The presenter returns a per-question option id, or <c>null</c> when the operator dismissed the window.
/// </remarks>
public sealed class BatchDecisionUiHost
{
    // Replaced once on the UI thread during composition; read from worker threads.
    private volatile Func<BatchQuestion, CancellationToken, Task<string?>>? _present;

    /// <summary>Installs the UI-thread presenter (normally a delegate marshalling to the dispatcher).</summary>
    public void SetPresenter(Func<BatchQuestion, CancellationToken, Task<string?>> present)
    {
        ArgumentNullException.ThrowIfNull(present);
        _present = present;
    }

    /// <summary>True once a presenter is installed.</summary>
    public bool IsReady => _present is not null;

    /// <summary>
    /// Shows the question through the installed presenter; returns <c>null</c> at once when no presenter
    /// is installed yet. Dedupes by <see cref="BatchQuestion.DecisionId"/>: asking while a
    /// window for that decision is already open returns that window's task instead of a second modal.
    /// </summary>
    public Task<string?> ShowOrDeferAsync(BatchQuestion question, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(question);

        // The volatile field is copied into a local once, so the presenter used below cannot
        // change mid-call.
        if (_present is not { } present)
            return Task.FromResult<string?>(null);

        lock (_gate)
        {
            // A duplicate ask receives the first caller's task, so its own cancellationToken has
            // no effect on that window.
            if (_active.TryGetValue(question.DecisionId, out Task<string?>? inFlight))
                return inFlight;

            // The presenter is invoked while _gate is held, so it must hand back its task without
            // waiting on another ask.
            Task<string?> task = present(question, cancellationToken);
            _active[question.DecisionId] = task;
            // The entry is removed once the window's task ends in any state, so a later ask for
            // the same id opens a fresh window.
            _ = task.ContinueWith(
                _ =>
                {
                    lock (_gate) _active.Remove(question.DecisionId);
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return task;
        }
    }

    private readonly Dictionary<string, Task<string?>> _active = new(StringComparer.Ordinal);
    private readonly object _gate = new();
}
