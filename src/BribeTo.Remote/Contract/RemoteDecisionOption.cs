namespace BribeTo.Remote.Contract;

/// <summary>Opção seleccionável de uma decisão remota.</summary>
public sealed record RemoteDecisionOption(string Id, string Label);
