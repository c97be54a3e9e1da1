/*
 * Sends each template operation to the first inner engine whose CanFill accepts the template path,
 * so callers see one engine that covers several formats. Every public member repeats that lookup
 * on each call, and the engine list is the only state kept.
 */
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Documents;

namespace BribeTo.Extraction;

/// <summary>Despacha o preenchimento para o motor certo conforme a extensão do modelo.</summary>
public sealed class CompositeTemplateFillEngine : ITemplateFillEngine
{
    private readonly IReadOnlyList<ITemplateFillEngine> _engines;

    public CompositeTemplateFillEngine(params IReadOnlyList<ITemplateFillEngine> engines)
    {
        ArgumentNullException.ThrowIfNull(engines);
        // An empty list falls back to the DOCX, XLSX and PPTX engines in that order; order matters
        // because the first engine that matches wins.
        _engines = engines.Count > 0
            ? engines
            : [new DocxTemplateFillEngine(), new XlsxTemplateFillEngine(), new PptxTemplateFillEngine()];
    }

    private ITemplateFillEngine? For(string templatePath) =>
        _engines.FirstOrDefault(e => e.CanFill(templatePath));

    public bool CanFill(string templatePath) => For(templatePath) is not null;

    public bool SupportsAnnotations(string templatePath) => For(templatePath)?.SupportsAnnotations(templatePath) ?? false;

    public string Outline(string templatePath) => For(templatePath)?.Outline(templatePath) ?? string.Empty;

    /// <summary>
    /// A format with no engine yields one error message instead of an exception, whereas Fill
    /// throws.
    /// </summary>
    public IReadOnlyList<string> Validate(string templatePath, FillSchema schema) =>
        For(templatePath)?.Validate(templatePath, schema) ?? ["Formato sem motor de preenchimento."];

    public void Fill(string templatePath, string outputPath, FillSchema schema, FillPayload payload, IReadOnlyDictionary<string, string> imagePathsByName) =>
        (For(templatePath) ?? throw new InvalidOperationException("Formato sem motor de preenchimento."))
            .Fill(templatePath, outputPath, schema, payload, imagePathsByName);
}
