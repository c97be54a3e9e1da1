using System.Security.Cryptography;
using System.Text;

namespace BribeTo.Core.Templates;

/// <summary>
/// Arquivo de template registrado na varredura recursiva.
/// </summary>
/// <param name="RelativePath">Caminho relativo com separador "/" (ex.: <c>exemplo_estagios/template.dotm</c>).</param>
/// <param name="Size">Tamanho em bytes.</param>
/// <param name="LastWriteUtc">Data da última gravação (UTC).</param>
/// <param name="Sha256">Hash SHA-256 do conteúdo (hex maiúsculo).</param>
public sealed record TemplateFileEntry(
    string RelativePath, long Size, DateTimeOffset LastWriteUtc, string Sha256);

/// <summary>
/// <para>Manifesto da PASTA de templates de saída: varredura recursiva dos arquivos
/// da pasta, usada como assinatura do acervo de formatação.</para>
/// <para>O manifesto é determinístico — arquivos ordenados pelo caminho e mesmo hash
/// de conteúdo geram o mesmo registro byte a byte.</para>
/// </summary>
/// <param name="Entries">Entradas ordenadas por caminho relativo ordinal.</param>
/// <param name="Fingerprint">SHA-256 sobre a lista canônica de entradas ("EMPTY" se vazia).</param>
public sealed record TemplatesManifest(
    IReadOnlyList<TemplateFileEntry> Entries, string Fingerprint)
{
    /// <summary>Fingerprint usado quando a pasta não existe ou está vazia.</summary>
    public const string EmptyFingerprint = "EMPTY";

    /// <summary>
    /// Prefixo <b>reservado ao catálogo CONSOLIDADO</b> do serviço de agendamento (um
    /// por provedor: <c>_catalogo.&lt;provedor&gt;.md</c>); a varredura o exclui para
    /// que o catálogo de uma execução não interfira no manifesto da seguinte.
    /// Documentos-modelo não devem usar o nome reservado.
    /// </summary>
    public const string ReservedPrefix = "_catalogo.";

    /// <summary>
    /// Nome do catálogo consolidado POR PROVEDOR — cada chave tem o SEU arquivo.
    /// </summary>
    /// <param name="providerKey">Chave do provedor (ex.: <c>gemini</c>).</param>
    public static string CatalogFileName(string providerKey) =>
        ReservedPrefix + providerKey + ".md";

    /// <summary>Indica se o arquivo é reservado à consolidação do serviço (excluído).</summary>
    public static bool IsReserved(string path) =>
        Path.GetFileName(path).StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Varre a pasta recursivamente montando o manifesto determinístico.
    /// </summary>
    /// <param name="folderPath">Pasta de templates (pode não existir: manifesto vazio).</param>
    /// <exception cref="ArgumentException">Caminho ausente.</exception>
    public static TemplatesManifest Build(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        // A missing folder yields the same "EMPTY" fingerprint as a folder with no files, so both
        // states look identical to the cache.
        if (!Directory.Exists(folderPath))
            return new TemplatesManifest(Array.Empty<TemplateFileEntry>(), EmptyFingerprint);

        var entries = new List<TemplateFileEntry>();
        foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            // Catálogos consolidados (de qualquer provedor) ficam fora do manifesto.
            if (IsReserved(file)) continue;

            // Separators are normalised to "/" so the same tree fingerprints identically whatever
            // separator the platform returns.
            var relative = Path.GetRelativePath(folderPath, file)
                .Replace('\\', '/');
            var info = new FileInfo(file);
            // Each file is read whole into memory to hash it; the hash is uppercase hex, 64
            // characters.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

            entries.Add(new TemplateFileEntry(
                relative, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), hash));
        }

        // Enumeration order is not guaranteed, so an ordinal sort by path makes the fingerprint
        // depend only on contents, not on directory listing order.
        entries.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

        return new TemplatesManifest(entries, ComputeFingerprint(entries));
    }

    private static string ComputeFingerprint(IReadOnlyList<TemplateFileEntry> entries)
    {
        // An empty list returns the constant rather than a hash, matching the missing-folder case.
        if (entries.Count == 0) return EmptyFingerprint;

        // Fields are joined with NUL and records end with newline so paths cannot run into sizes;
        // e.g. "a/b.dotm\012\0<hash>\n". Last-write time is left out on purpose of the canonical
        // form.
        var canonical = new StringBuilder();
        foreach (var entry in entries)
            canonical.Append(entry.RelativePath).Append('\0')
                     .Append(entry.Size).Append('\0')
                     .Append(entry.Sha256).Append('\n');

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString())));
    }
}
