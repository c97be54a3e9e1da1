namespace BribeTo.Infrastructure.Windows;

/// <summary>
/// A pasta de dados comum ao serviço e ao app (dados de programa da máquina + BribeTo): banco,
/// chave do banco, travas de execução e registros de ativação.
/// </summary>
public static class SharedAppData
{
    private const string InitMutexName = @"Global\BribeTo.Init";

    public static string Root
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BribeTo");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string DatabasePath => Path.Combine(Root, "bribeto.db");

    /// <summary>Trava entre processos (mutex global) mantida até o Dispose.</summary>
    public static IDisposable AcquireInitLock()
    {
        var mutex = new Mutex(false, InitMutexName);
        try
        {
            mutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
            // O dono anterior morreu segurando a trava: ela passa a ser nossa.
        }
        return new InitLock(mutex);
    }

    private sealed class InitLock(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
