using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BribeTo.Extraction;

/// <summary>Extrai o texto do corpo de um DOCX, um parágrafo por linha.</summary>
internal static class DocxText
{
    public static string Extract(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return string.Empty;
        var lines = body.Descendants<Paragraph>().Select(p => p.InnerText).Where(t => !string.IsNullOrWhiteSpace(t));
        return string.Join(Environment.NewLine, lines);
    }
}
