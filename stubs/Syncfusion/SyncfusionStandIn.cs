// Stand-in for Syncfusion DocIO, its DOCX-to-PDF renderer and its licensing (a paid library that
// cannot be had here): just the members BribeTo.Extraction calls. The renderer is plain: it writes
// each paragraph's text of the DOCX body (table cells row by row) into a real PDF through
// MigraDocCore, without the document's layout.
using DocumentFormat.OpenXml.Packaging;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The last key registered; the stand-in only records it.</summary>
        public static string? RegisteredKey { get; private set; }

        public static void RegisterLicense(string licenseKey) => RegisteredKey = licenseKey;
    }
}

namespace Syncfusion.DocIO
{
    public enum FormatType { Docx }
}

namespace Syncfusion.DocIO.DLS
{
    public sealed class WordDocument : IDisposable
    {
        public WordDocument(Stream stream, FormatType type)
        {
            using var doc = WordprocessingDocument.Open(stream, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            Paragraphs = body is null ? [] : body.Descendants<W.Paragraph>().Select(p => p.InnerText).ToList();
        }

        internal IReadOnlyList<string> Paragraphs { get; }

        public void Dispose() { }
    }
}

namespace Syncfusion.Pdf
{
    public sealed class PdfDocument : IDisposable
    {
        private readonly Document _document;

        internal PdfDocument(Document document) => _document = document;

        public void Save(Stream stream)
        {
            var renderer = new PdfDocumentRenderer(true) { Document = _document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(stream, false);
        }

        public void Dispose() { }
    }
}

namespace Syncfusion.DocIORenderer
{
    public sealed class DocIORenderer : IDisposable
    {
        public Syncfusion.Pdf.PdfDocument ConvertToPDF(Syncfusion.DocIO.DLS.WordDocument document)
        {
            var pdf = new Document();
            var section = pdf.AddSection();
            foreach (var text in document.Paragraphs) section.AddParagraph(text);
            return new Syncfusion.Pdf.PdfDocument(pdf);
        }

        public void Dispose() { }
    }
}
