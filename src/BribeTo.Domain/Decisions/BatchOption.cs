namespace BribeTo.Domain.Decisions;

/// <summary>Uma opção válida de resposta a uma <see cref="BatchQuestion"/>.</summary>
public sealed record BatchOption(string Id, string Label);
