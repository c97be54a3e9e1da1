/*
 * Runs an operation until it succeeds, throws a non-transient error, reaches the attempt limit or
 * sees caller cancellation. Each attempt gets a token linked to the caller's and cancelled after
 * its own timeout.
 */
namespace BribeTo.Core.Resilience;

/// <summary>
/// Repete falhas transientes com backoff exponencial e jitter; cada tentativa corre com o
/// tempo-limite próprio. O cancelamento de quem chama encerra na hora.
/// </summary>
public sealed class RetryExecutor(ResilienceOptions options)
{
    private readonly ResilienceOptions _options = options ?? throw new ArgumentNullException(nameof(options));

    public async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        Func<Exception, bool> isTransient,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(isTransient);
        // The loop ends only by returning or by an exception that the catch filter lets through.
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The per-attempt timeout cancels only this attempt's token. The resulting exception
            // is retried only if isTransient accepts it and the caller has not cancelled.
            attemptCts.CancelAfter(_options.PerAttemptTimeout);
            try
            {
                return await operation(attemptCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested
                && attempt < _options.MaxAttempts && isTransient(ex))
            {
                // Example: with BaseDelay 1 s, attempt 3 gives 4000 ms. Jitter scales it to
                // 3200–4800 ms, and MaxDelay caps the result.
                var backoff = _options.BaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
                var delay = Math.Min(backoff * (0.8 + Random.Shared.NextDouble() * 0.4), _options.MaxDelay.TotalMilliseconds);
                // Waiting on the caller's token makes cancellation during the backoff throw at
                // once.
                await Task.Delay(TimeSpan.FromMilliseconds(delay), ct).ConfigureAwait(false);
            }
        }
    }
}
