using Microsoft.Data.Sqlite;

namespace BribeTo.Infrastructure.Windows.Security;

/// <summary>
/// Apaga os dados compartilhados: o banco (com -wal/-shm), a chave do banco e as travas. A
/// ativação, o contador de bloqueio e o segredo de instalação ficam (a licença não é zerada).
/// </summary>
public static class SharedDataReset
{
    public static void Wipe()
    {
        try
        {
            SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(SharedAppData.DatabasePath + suffix);
            new FileDatabaseKeyStore().Delete();
            var locks = Path.Combine(SharedAppData.Root, "locks");
            if (Directory.Exists(locks)) Directory.Delete(locks, recursive: true);
        }
        catch (Exception)
        {
            // Best effort: o que não pôde ser apagado fica para a próxima tentativa.
        }
    }
}
