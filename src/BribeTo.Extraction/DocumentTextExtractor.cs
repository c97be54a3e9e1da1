/*
 * Turns an input file into plain text, chosen by its extension. Text and Markdown files are read
 * whole and asynchronously, while Office and PDF files go to per-format extractors that are called
 * without awaiting. CanExtract checks only the extension against the same set the switch handles,
 * so it can return true for a file that does not exist.
 */
using BribeTo.Domain.Abstractions;

namespace BribeTo.Extraction;

public sealed class DocumentTextExtractor : IDocumentTextExtractor
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".docx", ".xlsx", ".pptx", ".pdf"
    };

    public bool CanExtract(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        return SupportedExtensions.Contains(Path.GetExtension(filePath));
    }

    public async Task<string> ExtractTextAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Arquivo de insumo não encontrado.", filePath);

        // Lowercasing lets the case-sensitive switch patterns match names like REPORT.DOCX, just
        // as the case-insensitive set does.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        return extension switch
        {
            ".txt" or ".md" => await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false),
            ".docx" => DocxText.Extract(filePath),
            ".xlsx" => XlsxText.Extract(filePath),
            ".pptx" => PptxText.Extract(filePath),
            ".pdf" => PdfText.Extract(filePath),
            _ => throw new NotSupportedException($"Extensão não suportada para extração: '{extension}'.")
        };
    }
}
