using Syncfusion.DocIO.DLS;
using Syncfusion.DocIORenderer;
using Syncfusion.Licensing;
using Syncfusion.Pdf;

namespace BribeTo.Extraction;

/// <summary>
/// Resolução da chave Syncfusion: parâmetro de usuário (`syncfusion_license_key`) tem
/// prioridade; senão o padrão de distribuição embutido.
/// </summary>
public static class SyncfusionLicense
{
    /// <summary>Chave do param_config que sobrepõe a chave de distribuição.</summary>
    public const string SettingKey = "syncfusion_license_key";

    /// <summary>Chave Syncfusion padrão de distribuição do app.</summary>
    public const string EmbeddedKey =
        "YOUR_SYNCFUSION_LICENSE_KEY";

    /// <summary>
    /// Blank or whitespace-only overrides fall back to the embedded key, so the result is never
    /// blank.
    /// </summary>
    public static string Resolve(string userOverride)
        => string.IsNullOrWhiteSpace(userOverride) ? EmbeddedKey : userOverride;

    /// <summary>Registra a chave globalmente. Retorna <c>false</c> se nada para registrar.</summary>
    public static bool Register(string licenseKey)
    {
        // Registration is skipped for blank keys and reports false instead of calling the
        // provider.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return false;
        }

        SyncfusionLicenseProvider.RegisterLicense(licenseKey);
        return true;
    }
}

/// <summary>
/// Converte DOCX em PDF pelo renderer DocIO, publicando por troca de arquivo temporário.
/// <see cref="IsAvailable"/> reflete se há licença registrada.
/// </summary>
public sealed class SyncfusionDocxToPdfConverter : BribeTo.Domain.Abstractions.IDocxToPdfConverter
{
    public SyncfusionDocxToPdfConverter(bool licensed)
    {
        // Availability is fixed at construction and does not check registration again at
        // conversion time.
        IsAvailable = licensed;
    }

    public bool IsAvailable { get; }

    public void Convert(string docxPath, string pdfPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(docxPath);
        ArgumentException.ThrowIfNullOrEmpty(pdfPath);

        // The destination is normalised to a full path so the temporary file sits beside it in the
        // same directory.
        var destination = System.IO.Path.GetFullPath(pdfPath);
        var dir = System.IO.Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(dir))
        {
            System.IO.Directory.CreateDirectory(dir);
        }

        // Writing to "<destination>.tmp" means a failed render never leaves a half-written PDF at
        // the destination.
        var temp = destination + ".tmp";
        using (var source = System.IO.File.OpenRead(docxPath))
        using (var document = new WordDocument(source, Syncfusion.DocIO.FormatType.Docx))
        using (var renderer = new DocIORenderer())
        using (var pdf = renderer.ConvertToPDF(document))
        using (var target = System.IO.File.Create(temp))
        {
            // Every stream and document is disposed before the move; an open handle on the
            // temporary file would make the move fail.
            pdf.Save(target);
        }

        // Overwrite replaces an existing PDF; on an exception before this point the temporary file
        // remains and the destination is untouched.
        System.IO.File.Move(temp, destination, overwrite: true);
    }
}
