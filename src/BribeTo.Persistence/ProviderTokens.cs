using BribeTo.Domain.Abstractions;

namespace BribeTo.Persistence;

/// <summary>Tokens consumidos por provedor no mês corrente.</summary>
public sealed record ProviderTokens(string Provider, long Consumed);
