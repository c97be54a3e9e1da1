namespace BribeTo.Core.Prompting;

/// <summary>Resultado da revisão do modelo revisor: aprovado ou problemas encontrados.</summary>
public sealed record DocumentReview(bool Approved, string Problems);
