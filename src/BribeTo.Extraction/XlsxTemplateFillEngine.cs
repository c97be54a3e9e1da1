/*
 * Adapts the XLSX filler to the template-engine contract. A template qualifies only when it has an
 * .xlsx extension and the file exists, and annotations are never supported. Outline and validation
 * go to static filler methods, while filling goes to one shared filler instance that receives no
 * image paths.
 */
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Documents;

namespace BribeTo.Extraction;

/// <summary>Motor de preenchimento para modelos XLSX, via OpenXml.</summary>
public sealed class XlsxTemplateFillEngine : ITemplateFillEngine
{
    private readonly XlsxTemplateFiller _filler = new();

    public bool CanFill(string templatePath) =>
        System.IO.Path.GetExtension(templatePath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
        System.IO.File.Exists(templatePath);

    public bool SupportsAnnotations(string templatePath) => false;

    public string? Outline(string templatePath) => XlsxTemplateFiller.Outline(templatePath);

    public IReadOnlyList<string> Validate(string templatePath, FillSchema schema) =>
        XlsxTemplateFiller.Validate(templatePath, schema);

    public void Fill(string templatePath, string outputPath, FillSchema schema, FillPayload payload,
        IReadOnlyDictionary<string, string>? imagePathsByName)
        => _filler.Fill(templatePath, outputPath, schema, payload);
}
