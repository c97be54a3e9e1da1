/*
 * Converts backup documents to text and back, reporting failures through an error string.
 */
namespace BribeTo.Core.Backup;

public interface IBackupSerializer
{
    string Serialize(BackupDocument document);

    bool TryDeserialize(string text, out BackupDocument? document, out string? error);
}
