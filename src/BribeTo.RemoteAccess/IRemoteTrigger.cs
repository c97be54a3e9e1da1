namespace BribeTo.RemoteAccess;

/// <summary>Disparo remoto de um agente.</summary>
public interface IRemoteTrigger
{
    /// <summary>
    /// Expected to report failures through the result rather than by throwing.
    /// </summary>
    Task<RemoteTriggerResult> TriggerAsync(string scheduleId, CancellationToken cancellationToken);
}
