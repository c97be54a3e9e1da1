using BribeTo.Domain.Abstractions;

namespace BribeTo.Core.Resilience;

/// <summary>
/// Abre após falhas consecutivas; depois do intervalo no relógio deixa passar uma chamada de
/// teste (meio-aberto), que fecha o circuito no sucesso ou o reabre na falha.
/// </summary>
public sealed class CircuitBreaker(IClock clock, int failureThreshold = 5, TimeSpan? breakDuration = null)
{
    private readonly Lock _gate = new();
    private readonly TimeSpan _breakDuration = breakDuration ?? TimeSpan.FromMinutes(1);
    private int _failures;
    private DateTimeOffset _openedAt;
    private CircuitState _state = CircuitState.Closed;

    public CircuitState State
    {
        get { lock (_gate) return _state; }
    }

    public bool CanExecute()
    {
        lock (_gate)
        {
            if (_state == CircuitState.Open && clock.UtcNow - _openedAt >= _breakDuration)
            {
                _state = CircuitState.HalfOpen;
                return true;
            }
            return _state == CircuitState.Closed;
        }
    }

    public void RecordSuccess()
    {
        lock (_gate)
        {
            _failures = 0;
            _state = CircuitState.Closed;
        }
    }

    public void RecordFailure()
    {
        lock (_gate)
        {
            _failures++;
            if (_state == CircuitState.HalfOpen || _failures >= failureThreshold)
            {
                _state = CircuitState.Open;
                _openedAt = clock.UtcNow;
            }
        }
    }
}
