/*
 * Names the closed, open and half-open states of a circuit breaker.
 */
namespace BribeTo.Core.Resilience;

public enum CircuitState { Closed, Open, HalfOpen }
