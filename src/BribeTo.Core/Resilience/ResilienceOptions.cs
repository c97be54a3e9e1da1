namespace BribeTo.Core.Resilience;

/// <summary>Tentativas, espera entre elas e tempo-limite de cada chamada.</summary>
public sealed class ResilienceOptions
{
    public int MaxAttempts { get; init; } = 3;
    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan PerAttemptTimeout { get; init; } = TimeSpan.FromMinutes(5);
}
