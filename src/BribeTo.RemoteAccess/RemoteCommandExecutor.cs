/*
 * Turns one device command into one response by switching on its type. List and stats commands
 * call the read model directly, while trigger and decision commands go through helpers that check
 * their inputs first. Every response echoes the command's CommandId. Success carries the payload
 * serialized by RemoteJson and a null error; failure carries "{}" and a message. Cancellation
 * still propagates to the caller, but any other exception becomes a generic failure, so the device
 * always gets an answer.
 */
using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>
/// Executa os comandos do dispositivo contra os colaboradores do servidor. Toda falha
/// (exceto cancelamento) vira uma resposta de erro.
/// </summary>
public sealed class RemoteCommandExecutor
{
    private readonly IRemoteReadModel _read;
    private readonly IRemoteTrigger _trigger;
    /// <summary>
    /// May be null; in that case AnswerDecision commands get a failure response instead of an
    /// exception.
    /// </summary>
    private readonly IRemoteDecisionApplier? _decisions;

    public RemoteCommandExecutor(IRemoteReadModel read, IRemoteTrigger trigger,
                                 IRemoteDecisionApplier? decisions = null)
    {
        _read = read;
        _trigger = trigger;
        _decisions = decisions;
    }

    public async Task<RemoteCommandResponse> ExecuteAsync(RemoteCommand command, CancellationToken cancellationToken)
    {
        // This check sits outside the try, so a null command throws instead of becoming a failure
        // response, which would itself need command.CommandId.
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            // Command types without a case, including future enum values, fall to the default arm
            // and fail as unsupported.
            return command.Type switch
            {
                RemoteCommandType.ListSchedules =>
                    Ok(command, await _read.ListSchedulesAsync(cancellationToken)),
                RemoteCommandType.ListJobs =>
                    Ok(command, await _read.ListJobsAsync(cancellationToken)),
                RemoteCommandType.ListLogs =>
                    Ok(command, await _read.ListLogsAsync(cancellationToken)),
                RemoteCommandType.GetStats =>
                    Ok(command, await _read.GetStatsAsync(cancellationToken)),
                RemoteCommandType.TriggerSchedule =>
                    await TriggerAsync(command, cancellationToken),
                RemoteCommandType.AnswerDecision =>
                    AnswerDecision(command),
                _ => Fail(command, "Comando não suportado.")
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees the stop instead of a generic error
            // reply.
            throw;
        }
        catch (Exception)
        {
            // The message is fixed and the exception itself is not copied into the response.
            return Fail(command, "Não foi possível processar o comando agora.");
        }
    }

    private async Task<RemoteCommandResponse> TriggerAsync(RemoteCommand command, CancellationToken cancellationToken)
    {
        // TargetId carries the schedule id, and a null or empty value is rejected before the
        // trigger is called.
        if (string.IsNullOrEmpty(command.TargetId))
            return Fail(command, "Comando de disparo sem agente alvo.");

        var result = await _trigger.TriggerAsync(command.TargetId, cancellationToken);
        // Error and any other value without its own arm get the generic "could not trigger"
        // message.
        return result switch
        {
            RemoteTriggerResult.Started => Ok(command, new TriggerAck(true)),
            RemoteTriggerResult.NotFound => Fail(command, "Agente não encontrado."),
            RemoteTriggerResult.NotAllowed => Fail(command, "Este agente não permite acesso remoto."),
            RemoteTriggerResult.Busy => Fail(command, "O agente já está em execução. Tente novamente em instantes."),
            _ => Fail(command, "Não foi possível disparar o agente agora.")
        };
    }

    private RemoteCommandResponse AnswerDecision(RemoteCommand command)
    {
        if (_decisions is null)
            return Fail(command, "Decisões remotas indisponíveis.");
        // TargetId is the decision id and Argument the chosen option id; both must be non-empty.
        if (string.IsNullOrEmpty(command.TargetId) || string.IsNullOrEmpty(command.Argument))
            return Fail(command, "Resposta de decisão incompleta.");
        var answered = _decisions.Apply(command.TargetId, command.Argument);
        // A null result from Apply is reported as not found or expired.
        return answered is null ? Fail(command, "Decisão não encontrada ou expirada.") : Ok(command, answered);
    }

    private static RemoteCommandResponse Ok<T>(RemoteCommand command, T payload) =>
        new(command.CommandId, true, RemoteJson.Serialize(payload), null);

    /// <summary>
    /// Failures still carry "{}", so the payload field is always a JSON object.
    /// </summary>
    private static RemoteCommandResponse Fail(RemoteCommand command, string error) =>
        new(command.CommandId, false, "{}", error);

    /// <summary>
    /// Serialized as the success payload of a trigger command that started.
    /// </summary>
    private sealed record TriggerAck(bool Started);
}
