/*
 * Writes a report into a one-sheet XLSX workbook whose sheet is named "Documento". The content is
 * first tried as a structured document model, where tables become multi-cell rows, lists become
 * bullet rows and other blocks become single text rows. If that parse yields nothing, the content
 * is split into lines through ReportLayout: marker lines show as "[Imagem: name]", and images no
 * marker references are listed under an "Anexos" heading. Every cell is an inline string, so no
 * shared-string table is built. The file is written to a ".tmp" sibling first and then moved over
 * the destination.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace BribeTo.Extraction;

/// <summary>
/// Escritor de XLSX (OpenXml) do contrato IReportWriter.
/// A planilha recebe o texto do relatório (linha a linha, na 1ª coluna) e referência
/// às imagens observadas; imagens em si não são embutidas (apenas referenciadas).
/// Publica por troca de arquivo temporário com caminho completo normalizado.
/// </summary>
public sealed class XlsxReportWriter : BribeTo.Domain.Abstractions.IReportWriter
{
    public string Extension => ".xlsx";

    public void Write(string path, string content, IReadOnlyList<string> attachmentImages = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);

        var destination = System.IO.Path.GetFullPath(path);
        var dir = System.IO.Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(dir))
        {
            System.IO.Directory.CreateDirectory(dir);
        }

        // The workbook is fully built and closed in the temporary file before the move, so a
        // failure while building leaves any existing destination file as it was.
        var temp = destination + ".tmp";
        BuildXlsx(temp, content, attachmentImages);
        System.IO.File.Move(temp, destination, overwrite: true);
    }

    private static void BuildXlsx(string path, string content, IReadOnlyList<string> attachmentImages)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        worksheetPart.Worksheet = new Worksheet(sheetData);

        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        sheets.Append(new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1,
            Name = "Documento"
        });

        // Attachment images are used only on the text path; FillFromModel never receives them.
        var model = BribeTo.Domain.Documents.DocumentModel.TryParse(content);
        if (model is not null)
        {
            FillFromModel(sheetData, model);
        }
        else
        {
            FillFromText(sheetData, content, attachmentImages);
        }

        workbookPart.Workbook.Save();
    }

    /// <summary>Rica: tabela vira grade (uma célula por coluna), lista vira tópicos, parágrafo vira linha.</summary>
    private static void FillFromModel(SheetData sheetData, BribeTo.Domain.Documents.DocumentModel model)
    {
        foreach (var block in model.Blocks)
        {
            // Type is matched case-insensitively. A null or unknown Type, or a "table" or "list"
            // whose Rows or Items are null, falls to default and is written from the block's runs,
            // which gives an empty row when Runs is null as well.
            switch (block.Type?.ToLowerInvariant())
            {
                case "image":
                    sheetData.Append(TextRow(block.Image is { } img ? $"[Imagem: {img}]" : "[Imagem]"));
                    break;
                case "table" when block.Rows is { } rows:
                    foreach (var row in rows)
                    {
                        sheetData.Append(CellsRow(row));
                    }
                    break;
                case "list" when block.Items is { } items:
                    foreach (var item in items)
                    {
                        sheetData.Append(TextRow("• " + RunsText(item)));
                    }
                    break;
                default:
                    sheetData.Append(TextRow(RunsText(block.Runs)));
                    break;
            }
        }
    }

    /// <summary>Compat: texto conta-fatos (imagens como marcador intercalado) e rodapé de anexos.</summary>
    private static void FillFromText(SheetData sheetData, string content, IReadOnlyList<string> attachmentImages)
    {
        // After CRLF is normalized, lines are split on \n and every line, blank ones included,
        // becomes its own row; for example "a\r\n\r\nb" gives the rows "a", "" and "b".
        var layout = ReportLayout.Build(content, attachmentImages);
        foreach (var block in layout.Blocks)
        {
            var text = block switch
            {
                ImageBlock image => $"[Imagem: {System.IO.Path.GetFileName(image.Path)}]",
                TextBlock textBlock => textBlock.Text,
                _ => string.Empty
            };

            sheetData.Append(TextRow(text));
        }

        if (layout.UnreferencedImages.Count > 0)
        {
            sheetData.Append(TextRow("Anexos"));
            foreach (var image in layout.UnreferencedImages)
            {
                sheetData.Append(TextRow($"[Anexo: {System.IO.Path.GetFileName(image)}]"));
            }
        }
    }

    private static string RunsText(IReadOnlyList<BribeTo.Domain.Documents.DocRun> runs)
        => runs is null ? string.Empty : string.Concat(runs.Select(r => r.Text));

    /// <summary>
    /// The row has no RowIndex and the cell has no CellReference, so rows keep their append order.
    /// Space=Preserve keeps the text's leading and trailing spaces.
    /// </summary>
    private static Row TextRow(string text)
        => new(new Cell
        {
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
        });

    /// <summary>
    /// Writes one cell per value, in the given order. Null values become empty cells instead of
    /// being skipped, so the columns stay aligned.
    /// </summary>
    private static Row CellsRow(IReadOnlyList<string> values)
    {
        var row = new Row();
        foreach (var cell in values)
        {
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(cell ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
            });
        }

        return row;
    }
}
