using System.Text;
using UglyToad.PdfPig;

namespace BribeTo.Extraction;

/// <summary>Native (PDFPig) text extraction from documents that carry a text layer.</summary>
internal static class PdfText
{
    /// <summary>Full text of the PDF's pages, in order. Empty when the document has no text layer
    /// (scanned/image-only).</summary>
    public static string Extract(string path)
    {
        using var doc = PdfDocument.Open(path);
        var sb = new StringBuilder();
        foreach (var page in doc.GetPages())
        {
            string text = page.Text;
            if (!String.IsNullOrWhiteSpace(text))
                sb.AppendLine(text);
        }
        // Trimming removes the final line break, so a text-free document returns an empty string.
        return sb.ToString().TrimEnd();
    }
}
