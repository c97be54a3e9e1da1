using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Logging;

namespace BribeTo.Persistence;

/// <summary>
/// <see cref="IAppLogger"/> com canal bounded + worker em background: a gravação do
/// log nunca bloqueia a thread que registrou. Quando o canal enche, descarta a entrada
/// nova (FullMode.DropWrite) — melhor perder linha de log que travar a geração do
/// relatório. Conteúdo grande (ex.: prompt completo) é truncado antes do INSERT, pois
/// o log é para depuração.
/// </summary>
public sealed class ChannelAppLogger : IAppLogger, IAsyncDisposable
{
    private const int MaxDetailLength = 2000;

    private readonly LogStore _store;
    private readonly Channel<LogEntry> _channel;
    private readonly Task _worker;

    public ChannelAppLogger(LogStore store, int capacity = 1000)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // With DropWrite, TryWrite returns true even when the entry is discarded, so Log cannot
        // tell the caller an entry was lost.
        _channel = Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true
        });
        _worker = Task.Run(DrainAsync);
    }

    public void Log(LogEntry entry)
    {
        if (entry is null)
        {
            return;
        }

        _channel.Writer.TryWrite(Truncate(entry));
    }

    private async Task DrainAsync()
    {
        try
        {
            // The loop ends only after TryComplete in DisposeAsync and the remaining buffered
            // entries are written.
            await foreach (LogEntry entry in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    _store.Insert(entry);
                }
                catch (Exception)
                {
                    // Falha de log nunca derruba a aplicação. A entrada é perdida.
                }
            }
        }
        catch (Exception)
        {
            // Reader encerrado em disposal. Sem ação.
        }
    }

    private static LogEntry Truncate(LogEntry entry)
    {
        string? detail = entry.Detail;
        if (detail is not null && detail.Length > MaxDetailLength)
        {
            // The kept text is exactly 2000 characters; a 5000-character detail becomes 2000
            // characters plus the suffix.
            return entry with { Detail = detail[..MaxDetailLength] + "… (truncado)" };
        }

        return entry;
    }

    public async ValueTask DisposeAsync()
    {
        // Completing before awaiting lets the worker drain what is queued and exit; awaiting first
        // would never return.
        _channel.Writer.TryComplete();
        try
        {
            await _worker.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Falha durante drain. Aceitável no disposal.
        }
    }
}
