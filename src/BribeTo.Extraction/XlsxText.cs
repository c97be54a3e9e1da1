/*
 * Opens the workbook read-only and walks its sheets in workbook order. For each row it keeps only
 * non-empty cell texts, using the cell reader of the template filler and the shared string table,
 * and writes one tab-joined line.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace BribeTo.Extraction;

/// <summary>Extrai o texto de uma planilha, uma linha por linha preenchida (células separadas por tabulação).</summary>
internal static class XlsxText
{
    public static string Extract(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var workbook = doc.WorkbookPart;
        // A workbook without sheets yields an empty string.
        if (workbook?.Workbook?.Sheets is null) return string.Empty;
        var sst = workbook.SharedStringTablePart?.SharedStringTable;
        var sb = new System.Text.StringBuilder();
        foreach (var sheet in workbook.Workbook.Sheets.Elements<Sheet>())
        {
            // Sheets whose relationship id is missing or does not point to a worksheet part are
            // skipped.
            if (sheet.Id?.Value is not { } id || workbook.GetPartById(id) is not WorksheetPart part) continue;
            foreach (var row in part.Worksheet.Descendants<Row>())
            {
                // Empty cells are dropped, so columns do not line up: cells A, blank, C become
                // "A\tC".
                var cells = row.Elements<Cell>().Select(c => XlsxTemplateFiller.CellText(c, sst)).Where(t => t.Length > 0).ToList();
                if (cells.Count > 0) sb.AppendLine(string.Join('\t', cells));
            }
        }
        // TrimEnd drops the trailing newline from the last line.
        return sb.ToString().TrimEnd();
    }
}
