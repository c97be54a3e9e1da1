namespace BribeTo.Core.Backup;

/// <summary>
/// Grava backups criptografados com rotação (mantém os N mais recentes, descarta os mais antigos),
/// protegendo a carteira contra restore acidental ou corrupção.
/// </summary>
public sealed class EncryptedBackupWriter
{
    private readonly int _maxBackups;

    /// <summary>
    /// With maxBackups = 15, the live file plus rotated .1 through .14 are kept, 15 files in total.
    /// </summary>
    public EncryptedBackupWriter(int maxBackups = 15)
    {
        if (maxBackups < 1) throw new ArgumentOutOfRangeException(nameof(maxBackups));
        _maxBackups = maxBackups;
    }

    /// <summary>
    /// Escreve o envelope em <paramref name="path"/> de forma atômica (grava .tmp, fsync, rename).
    /// Rotaciona: o backup atual vira "path.1", o anterior "path.2"... até o limite.
    /// Confirma que o arquivo recém-gravado decripta com a mesma senha.
    /// </summary>
    public void Write(string path, byte[] plaintext, string passphrase)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(plaintext);

        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var envelope = EncryptedBackupCodec.Encrypt(plaintext, passphrase);

        // A leftover .tmp from an interrupted run is simply overwritten by FileMode.Create.
        var tempPath = fullPath + ".tmp";
        WriteAllBytesDurable(tempPath, envelope);

        // Verificação em disco antes de qualquer troca: backup que não decripta = abort.
        try
        {
            // Reading back from disk, not from memory, catches write errors before any existing
            // backup is touched; only after this succeeds does rotation begin.
            _ = EncryptedBackupCodec.Decrypt(File.ReadAllBytes(tempPath), passphrase);
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            throw new BackupWriteException("Backup temporário inválido, abortado: " + ex.Message);
        }

        // Rotation must happen before the move, so the previous file becomes .1 instead of being
        // overwritten.
        RotateExisting(fullPath);
        File.Move(tempPath, fullPath, overwrite: true);
    }

    private void RotateExisting(string path)
    {
        if (!File.Exists(path)) return;

        // Desliza: .{i} → .{i+1} ... até o limite; o atual vira .1.
        var oldest = _maxBackups - 1;
        // With maxBackups = 1 there is no rotated slot, and the move below simply replaces the
        // current file.
        if (oldest < 1) return;

        var lastPath = Rotated(path, oldest);
        // The oldest slot is freed first so the shift below never loses a newer file; a locked
        // file is left in place and then overwritten.
        TryDelete(lastPath);

        // Iterating from the highest index down keeps each move from clobbering a file not yet
        // shifted.
        for (var i = oldest - 1; i >= 1; i--)
        {
            var current = Rotated(path, i);
            if (File.Exists(current))
                File.Move(current, Rotated(path, i + 1), overwrite: true);
        }

        File.Move(path, Rotated(path, 1), overwrite: true);
    }

    private static string Rotated(string path, int index) => $"{path}.{index}";

    private static void WriteAllBytesDurable(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        // flushToDisk forces the bytes past the OS cache, so the rename never exposes a file whose
        // content is still only in memory.
        stream.Flush(flushToDisk: true);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }
}
