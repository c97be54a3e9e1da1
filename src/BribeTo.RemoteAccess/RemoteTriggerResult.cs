namespace BribeTo.RemoteAccess;

/// <summary>
/// Resultado do disparo remoto de um agente.
/// </summary>
public enum RemoteTriggerResult
{
    /// <summary>
    /// Each value maps to its own reply message in the executor; Error and any unknown value get
    /// the generic one.
    /// </summary>
    Started,    // execução iniciada
    NotFound,   // agente inexistente
    NotAllowed, // agente não permite acesso remoto
    Busy,       // já há uma execução em curso
    Error       // falha ao iniciar
}
