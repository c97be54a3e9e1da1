using BribeTo.Domain.Abstractions;

namespace BribeTo.Pipeline;

/// <summary>
/// Trava de execução por agendamento entre processos: <c>&lt;pasta&gt;/&lt;id&gt;.lock</c> aberto em
/// uso exclusivo (e apagado ao fechar), para o app e o serviço nunca rodarem o mesmo agente juntos.
/// </summary>
public sealed class FileScheduleRunLock(string directory) : IScheduleRunLock
{
    public IDisposable? TryAcquire(string scheduleId)
    {
        ArgumentException.ThrowIfNullOrEmpty(scheduleId);
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(Path.Combine(directory, scheduleId + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
