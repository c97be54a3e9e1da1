/*
 * Serves PPTX templates by delegation: the outline is built by PptxStructureIndexer over a
 * presentation opened read-only, while validation and filling go to PptxTemplateFiller. CanFill
 * accepts only existing files whose extension is .pptx, in any letter case.
 */
using DocumentFormat.OpenXml.Packaging;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Documents;

namespace BribeTo.Extraction;

/// <summary>Motor de preenchimento de templates PPTX: suporte, outline do
/// contrato de índices, validação e preenchimento.</summary>
public sealed class PptxTemplateFillEngine : ITemplateFillEngine
{
    private readonly PptxTemplateFiller _filler = new();

    /// <summary>templatePath é caminho no FILESYSTEM.</summary>
    public bool CanFill(string templatePath)
        => Path.GetExtension(templatePath).Equals(".pptx", StringComparison.OrdinalIgnoreCase)
           && File.Exists(templatePath);

    /// <summary>
    /// Annotations are reported unsupported for every template path.
    /// </summary>
    public bool SupportsAnnotations(string templatePath) => false;

    public string Outline(string templatePath)
    {
        // The using disposes the package once the outline string is built, so no opened element
        // outlives this call.
        using var doc = PresentationDocument.Open(templatePath, isEditable: false);
        var presentationPart = doc.PresentationPart;
        // A package without a presentation part yields an empty outline instead of throwing.
        return presentationPart is null ? string.Empty : PptxStructureIndexer.Outline(presentationPart);
    }

    public IReadOnlyList<string> Validate(string templatePath, FillSchema schema)
        => PptxTemplateFiller.Validate(templatePath, schema);

    public void Fill(
        string templatePath,
        string outputPath,
        FillSchema schema,
        FillPayload payload,
        IReadOnlyDictionary<string, string> imagePathsByName)
        => _filler.Fill(templatePath, outputPath, schema, payload, imagePathsByName);
}
