// Stand-in for Syncfusion DocIO, its DOCX-to-PDF renderer and its licensing (a paid library that
// cannot be had here): just the members BribeTo.Extraction calls. The renderer is plain: it writes
// each paragraph's text of the DOCX header parts, body (table cells row by row) and footer parts
// into a real PDF through MigraDocCore, without the document's layout. It verifies no licence key
// (none is made or accepted here), so, as the library does without a valid licence, every PDF it
// renders carries one line saying the converter ran without a verified licence.
using DocumentFormat.OpenXml.Packaging;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The stand-in cannot verify a key: it keeps none, and every PDF says it is unlicensed.</summary>
        public static void RegisterLicense(string licenseKey) { }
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
            var main = doc.MainDocumentPart;
            var body = main?.Document?.Body;
            Paragraphs = body is null ? [] : body.Descendants<W.Paragraph>().Select(p => p.InnerText).ToList();
            Headers = main is null ? [] : main.HeaderParts.SelectMany(h => h.Header?.Descendants<W.Paragraph>() ?? []).Select(p => p.InnerText).ToList();
            Footers = main is null ? [] : main.FooterParts.SelectMany(f => f.Footer?.Descendants<W.Paragraph>() ?? []).Select(p => p.InnerText).ToList();
        }

        internal IReadOnlyList<string> Paragraphs { get; }
        internal IReadOnlyList<string> Headers { get; }
        internal IReadOnlyList<string> Footers { get; }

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
            foreach (var text in document.Headers) section.Headers.Primary.AddParagraph(text);
            section.AddParagraph("Convertido para PDF sem licença verificada do conversor.");
            foreach (var text in document.Paragraphs) section.AddParagraph(text);
            foreach (var text in document.Footers) section.Footers.Primary.AddParagraph(text);
            return new Syncfusion.Pdf.PdfDocument(pdf);
        }

        public void Dispose() { }
    }
}
