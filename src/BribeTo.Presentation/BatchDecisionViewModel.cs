/*
 * Turns one BatchQuestion into bindable text plus an option list, and exposes the operator's
 * answer as a task a presenter can await from another thread. Choose and Dismiss both complete the
 * same TaskCompletionSource through TrySetResult, so only the first call counts and later ones are
 * ignored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeTo.Domain.Decisions;

namespace BribeTo.Presentation;

/// <summary>
/// One selectable option of the batch-decision modal: a stable <see cref="Id"/>
/// plus the text shown to the operator.
/// </summary>
public sealed record BatchDecisionOption(string Id, string Label);

/// <summary>
/// View model for the batch-decision modal. Wraps one <see cref="BatchQuestion"/>
/// and exposes the operator's choice as a <see cref="Task"/> so the
/// UI-side presenter can await it across threads.
/// </summary>
public sealed class BatchDecisionViewModel
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting presenter's continuation from running
    /// inline on the thread that calls Choose or Dismiss.
    /// </summary>
    private readonly TaskCompletionSource<string?> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BatchDecisionViewModel(BatchQuestion question)
    {
        ArgumentNullException.ThrowIfNull(question);

        DecisionId = question.DecisionId;
        AgentName = question.AgentName;
        Header = $"Agente: {question.AgentName}";
        Title = question.Title;
        Message = question.Message;
        // ToList copies the options at construction, so later changes to the question's options do
        // not reach the view.
        Options = question.Options.Select(o => new BatchDecisionOption(o.Id, o.Label)).ToList();
    }

    public string DecisionId { get; }

    /// <summary>Name of the agent that emitted the question (title bar / header).</summary>
    public string AgentName { get; }

    /// <summary>Window header, <c>Agente: </c> followed by the agent name.</summary>
    public string Header { get; }

    public string Title { get; }
    public string Message { get; }
    public IReadOnlyList<BatchDecisionOption> Options { get; }

    /// <summary>Awaited by the presenter; resolved by <see cref="Choose"/> or <see cref="Dismiss"/>.</summary>
    public Task<string?> Completion => _completion.Task;

    /// <summary>
    /// Records the operator's choice.
    /// Completes <see cref="Completion"/> with the option id.
    /// </summary>
    public void Choose(string optionId) => _completion.TrySetResult(optionId);

    /// <summary>
    /// Closes without choosing: completes <see cref="Completion"/> with <c>null</c>.
    /// </summary>
    public void Dismiss() => _completion.TrySetResult(null);
}
