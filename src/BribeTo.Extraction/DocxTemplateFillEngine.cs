/*
 * Adapts .docx templates to ITemplateFillEngine: outlines open the file read-only and go through
 * DocxStructureIndexer, while validation and filling are handed to DocxTemplateFiller, filling
 * through the one instance each engine holds.
 */
using System.Collections.Generic;
using System.IO;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Documents;

namespace BribeTo.Extraction;

/// <summary>Motor de placeholders para .docx: delega no <see cref="DocxTemplateFiller" />.</summary>
public sealed class DocxTemplateFillEngine : ITemplateFillEngine
{
    private readonly DocxTemplateFiller _filler = new();

    /// <summary>
    /// A template is fillable only if its extension is .docx in any letter case and the file
    /// exists.
    /// </summary>
    public bool CanFill(string templatePath) =>
        Path.GetExtension(templatePath).Equals(".docx", System.StringComparison.OrdinalIgnoreCase)
        && File.Exists(templatePath);

    public bool SupportsAnnotations(string templatePath) => true;

    public string Outline(string templatePath)
    {
        // Opened without write access and disposed when the method returns.
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(templatePath, false);
        return DocxStructureIndexer.Outline(doc);
    }

    public IReadOnlyList<string> Validate(string templatePath, FillSchema schema) =>
        DocxTemplateFiller.Validate(templatePath, schema);

    public void Fill(
        string templatePath,
        string outputPath,
        FillSchema schema,
        FillPayload payload,
        IReadOnlyDictionary<string, string> imagePathsByName) =>
        _filler.Fill(templatePath, outputPath, schema, payload, imagePathsByName);
}
