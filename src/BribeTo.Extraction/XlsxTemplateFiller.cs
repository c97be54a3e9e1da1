/*
 * Reads and fills .xlsx workbooks through the Open XML SDK, addressing cells by schema anchors of
 * the form s{sheet index}!{column}{row} and group bounds s{sheet index}!r{row}. Outline lists each
 * non-empty cell's text or formula so anchors and sample texts can be picked, and Validate reports
 * every field or group whose anchor does not resolve or whose sample text is missing. Fill works
 * on a staging copy of the template. It resolves field cells first, then grows or shrinks repeated
 * row groups from the lowest one up, shifting the rows, formulas, merges and dimension below each
 * group. Last, it replaces sample texts with typed values or a blank marker, appends a note naming
 * the missing fields, and asks Excel to recalculate on load.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BribeTo.Domain.Documents;

namespace BribeTo.Extraction;

/// <summary>
/// Preenche planilhas .xlsx — paridade do preenchimento em PDF/DOCX. A estrutura original
/// (tabelas, mesclagens, larguras, fórmulas, validações) permanece intacta: só os VALORES das
/// células-âncora do esquema mudam. Substituição de texto preserva o restante da célula; status
/// e rótulos pendentes entram como valores em células determinadas pelo modelo, nunca ao acaso.
/// </summary>
public sealed class XlsxTemplateFiller
{
    /// <summary>
    /// Groups 1 and 3 capture optional $ signs, group 2 the column letters and group 4 the row. The
    /// pattern runs over raw formula text, so each run of one to three capitals followed by digits
    /// is handled as a reference: in "SUM(B3:B5)" it matches B3 and B5.
    /// </summary>
    private static readonly Regex CellRefRegex = new("(\\$?)([A-Z]{1,3})(\\$?)(\\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Field anchor such as "s0!B3": sheet index 0, column B, row 3. Lowercase s, no $ signs,
    /// nothing before or after.
    /// </summary>
    private static readonly Regex AnchorCellRegex = new("^s(\\d+)!([A-Z]{1,3})(\\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Group bound such as "s1!r12": sheet index 1, row 12.
    /// </summary>
    private static readonly Regex AnchorRowRegex = new("^s(\\d+)!r(\\d+)$", RegexOptions.Compiled);

    /// <summary>Repertório de células (texto/fórmula) por planilha e linha.</summary>
    public static string Outline(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var sb = new StringBuilder();
        var sheets = SheetParts(doc).ToArray();
        for (var s = 0; s < sheets.Length; s++)
        {
            // Sheet indexes follow the workbook's sheet order from SheetParts, the same order
            // ResolveCell uses, so an index printed here can be used directly in an anchor.
            sb.Append('s').Append(s).Append(" [planilha]").AppendLine();
            var sst = doc.WorkbookPart?.SharedStringTablePart?.SharedStringTable;
            foreach (var row in sheets[s].Worksheet.Descendants<Row>())
            {
                var parts = new List<string>();
                foreach (var cell in row.Elements<Cell>())
                {
                    var text = CellText(cell, sst);
                    var formula = cell.CellFormula?.Text;
                    // Cells with neither text nor a formula are skipped. A row left with no parts
                    // prints no line at all.
                    if (text.Length == 0 && string.IsNullOrEmpty(formula)) continue;
                    // A formula is shown instead of its cached result, as "B7={=SUM(B5:B6)}".
                    // Plain text is quoted and cut to 300 characters, formulas to 200.
                    parts.Add(formula is { Length: > 0 }
                        ? $"{cell.CellReference}={{={Truncate(formula, 200)}}}"
                        : $"{cell.CellReference}=\"{Truncate(text, 300)}\"");
                }
                if (parts.Count > 0) sb.Append('s').Append(s).Append("!r").Append(row.RowIndex!.Value).Append(": ").AppendLine(string.Join(" | ", parts));
            }
        }

        return sb.ToString();
    }

    /// <summary>Âncoras de célula e texto de exemplo: 's{planilha idx}!{coluna}{linha}' para campos e 's{planilha idx}!r{linha}' para início/fim de grupos.</summary>
    public static IReadOnlyList<string> Validate(string path, FillSchema schema)
    {
        // Returns readable issues, not exceptions, for schema problems; an empty list means every
        // check passed.
        ArgumentNullException.ThrowIfNull(schema);
        var issues = new List<string>();
        using var doc = SpreadsheetDocument.Open(path, false);
        var sheets = SheetParts(doc).ToArray();
        var sst = doc.WorkbookPart?.SharedStringTablePart?.SharedStringTable;
        foreach (var f in schema.Fields)
        {
            var cell = ResolveCell(sheets, f.Anchor);
            if (cell is null) { issues.Add($"Campo '{f.Name}': âncora '{f.Anchor}' não resolve."); continue; }
            // An empty Find counts as an issue, because Fill needs a sample text to locate and
            // replace.
            if (f.Find.Length == 0 || !CellText(cell, sst).Contains(f.Find, StringComparison.Ordinal))
                issues.Add($"Campo '{f.Name}': texto de exemplo não encontrado em '{f.Anchor}'.");
        }

        foreach (var g in schema.Groups)
        {
            if (g.PhotoSlots > 0) { issues.Add($"Grupo '{g.Collection}': fotos em grupos não são suportadas em planilhas."); continue; }
            var span = ResolveRowAnchor(g.AnchorStart);
            var end = ResolveRowAnchor(g.AnchorEnd);
            // Rejects bounds that do not parse, bounds on different sheets, a sheet index past the
            // last sheet, or an end row above the start row.
            if (span is null || end is null || span.Value.Sheet != end.Value.Sheet
                || span.Value.Sheet >= sheets.Length || end.Value.Index < span.Value.Index)
            { issues.Add($"Grupo '{g.Collection}': intervalo '{g.AnchorStart}'..'{g.AnchorEnd}' inválido."); continue; }
            // Only the first unit is searched. With r5..r7 and no UnitSize, the unit is 3 rows.
            // With UnitSize 1, it is row 5 alone.
            var size = g.UnitSize > 0 ? g.UnitSize : end.Value.Index - span.Value.Index + 1;
            // Cell texts are joined with newlines, so a sample text split across two cells cannot
            // match.
            var unit = RowsText(sheets[span.Value.Sheet], span.Value.Index, span.Value.Index + size - 1, sst);
            foreach (var field in g.Fields)
                if (field.Find.Length == 0 || !unit.Contains(field.Find, StringComparison.Ordinal))
                    issues.Add($"Grupo '{g.Collection}', campo '{field.Name}': texto de exemplo não encontrado na unidade.");
        }

        if (schema.Slots.Count > 0) issues.Add("Vagas de imagem não são suportadas em planilhas.");
        return issues;
    }

    public void Fill(string templatePath, string outputPath, FillSchema schema, FillPayload payload)
    {
        ArgumentException.ThrowIfNullOrEmpty(templatePath);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(payload);
        // Staging sits beside the destination as "<name>.tmp", and the template itself is never
        // opened for writing.
        var destination = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var staging = destination + ".tmp";
        File.Copy(templatePath, staging, overwrite: true);
        try
        {
            // The using block disposes the package before the move below, so the file is complete
            // and unlocked when it is renamed.
            using (var doc = SpreadsheetDocument.Open(staging, true))
            {
                var sheets = SheetParts(doc).ToArray();
                var sst = doc.WorkbookPart?.SharedStringTablePart?.SharedStringTable;
                // Field cells are resolved before any group shifts rows, so an anchor below a
                // repeated group still names the cell the outline showed.
                var fieldCells = schema.Fields.Select(f => ResolveCell(sheets, f.Anchor)
                    ?? throw new InvalidOperationException($"Âncora '{f.Anchor}' não resolve.")).ToList();
                // Groups run from the highest start row down. Shifting one group moves only rows
                // below it, so each group still sits at the rows its anchors name when its turn
                // comes. A start anchor that does not parse sorts as row 0 and then throws in the
                // loop.
                var groupsWithItems = schema.Groups.OrderByDescending(g =>
                    ResolveRowAnchor(g.AnchorStart) is { Index: var i } ? i : 0);
                foreach (var g in groupsWithItems)
                {
                    var span = ResolveRowAnchor(g.AnchorStart)
                        ?? throw new InvalidOperationException($"Grupo '{g.Collection}': âncora inválida.");
                    var end = ResolveRowAnchor(g.AnchorEnd)!.Value;
                    // A missing collection counts as zero items. The template block is then
                    // removed, and the rows below move up by its height.
                    var items = payload.Collections.TryGetValue(g.Collection, out var it) ? it : [];
                    FillGroupRows(sheets[span.Sheet], g, span.Index, end.Index, items, sst);
                }

                // Names in Blanks get the marker even when the payload has a value, and matching
                // ignores case.
                var blanks = new HashSet<string>(payload.Blanks, StringComparer.OrdinalIgnoreCase);
                var pendentes = new List<string>();
                var noteSheet = 0;
                // Zip pairs each field with the cell resolved for it earlier. ShiftRow moves Cell
                // elements in place, so these references still reach the same cells after the
                // groups are filled.
                foreach (var (f, cell) in schema.Fields.Zip(fieldCells))
                {
                    var value = payload.Fields.TryGetValue(f.Name, out var v) ? v : null;
                    if (blanks.Contains(f.Name) || string.IsNullOrWhiteSpace(value))
                    {
                        // Only the sample text becomes the marker, the rest of the cell's text is
                        // kept, and the cell becomes an inline string with any formula dropped.
                        SetCellText(cell, CellText(cell, sst).Replace(f.Find, "____________", StringComparison.Ordinal));
                        pendentes.Add(f.Name);
                    }
                    else
                    {
                        var current = CellText(cell, sst);
                        var replaced = current.Replace(f.Find, value, StringComparison.Ordinal);
                        // The whole resulting text is typed. A cell holding only "01/01/2000" as
                        // its sample becomes a date serial, while "Data: 15/03/2024" stays text.
                        SetCellValueSmart(cell, replaced);
                    }
                    var match = AnchorCellRegex.Match(f.Anchor);
                    // The note goes to the sheet of the last field with a well-formed anchor, and
                    // to sheet 0 if none has one.
                    noteSheet = match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : noteSheet;
                }

                // Only top-level fields are listed. Blank group values are marked in their own
                // cells instead.
                if (pendentes.Count > 0 && sheets.Length > 0) AppendPendingNote(sheets[noteSheet], pendentes);
                var workbook = doc.WorkbookPart!.Workbook;
                var calc = workbook.GetFirstChild<CalculationProperties>() ?? workbook.AppendChild(new CalculationProperties());
                // Shifted formulas lost their cached values and new inputs may feed other
                // formulas, so Excel is asked to recompute everything when the file opens.
                calc.FullCalculationOnLoad = true;
                foreach (var ws in sheets) ws.Worksheet.Save();
                workbook.Save();
            }

            // The destination is replaced only after the whole fill succeeds.
            File.Move(staging, destination, overwrite: true);
        }
        finally
        {
            // On success the move has already consumed the staging file. On failure this removes
            // the partial copy.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    /// <summary>
    /// Grupo em linhas de uma aba: o bloco do template (fórmulas/estilos/valores de exemplo) é o padrão. A 1ª
    /// unidade reencena a unidade inteira na posição original; 2ª+ recebem cópias com referências rebaseadas.
    /// </summary>
    private static void FillGroupRows(WorksheetPart sheet, FillGroup g, int startRow, int endRow,
        IReadOnlyList<FillItem> items, SharedStringTable? sst)
    {
        var data = sheet.Worksheet.GetFirstChild<SheetData>()
            ?? throw new InvalidOperationException("Planilha sem sheetData.");

        // Rows are keyed by RowIndex, so duplicate indexes make ToDictionary throw.
        var rows = data.Elements<Row>().ToDictionary(r => (int)r.RowIndex!.Value);
        var templateCount = endRow - startRow + 1;
        var unit = g.UnitSize > 0 ? Math.Min(g.UnitSize, templateCount) : templateCount;
        // Template r5..r7 with no UnitSize and 4 items gives unit 3 and delta 12 - 3 = 9. With
        // UnitSize 1, unit is 1 and delta is 4 - 3 = 1, and rows 6..7 of the template are dropped.
        var delta = items.Count * unit - templateCount;
        var fieldSlot = new Dictionary<string, (string Column, int Offset)>(StringComparer.OrdinalIgnoreCase);
        // Each field gets the first row offset, and the first cell in that row, whose text
        // contains its sample. Fields with no match get no slot and are never written.
        foreach (var field in g.Fields)
            for (var off = 0; off < unit && !fieldSlot.ContainsKey(field.Name); off++)
                if (rows.TryGetValue(startRow + off, out var tplRow))
                    foreach (var cell in tplRow.Elements<Cell>())
                        if (CellText(cell, sst).Contains(field.Find, StringComparison.Ordinal))
                        {
                            fieldSlot[field.Name] = (ColumnOf(cell.CellReference!.Value), off);
                            break;
                        }

        if (delta != 0)
        {
            var following = rows.Keys.Where(k => k > endRow).OrderBy(k => k).ToList();
            // Rows move bottom-up when growing and top-down when shrinking, so no row takes an
            // index still held by a row waiting to move.
            if (delta > 0) following.Reverse();
            foreach (var idx in following)
                ShiftRow(rows[idx], idx + delta, endRow, delta);
            ShiftMergedCells(sheet.Worksheet, endRow, delta);
            ShiftDimension(sheet.Worksheet, delta);
        }

        // The template rows are deep-cloned before the originals are removed. Only the first unit
        // of rows is kept, and rows absent from sheetData are skipped.
        var templateStyled = new List<Row>();
        for (var off = 0; off < unit; off++)
            if (rows.TryGetValue(startRow + off, out var tplRow))
                templateStyled.Add((Row)tplRow.CloneNode(deep: true));
        for (var idx = startRow; idx <= endRow; idx++)
            if (rows.TryGetValue(idx, out var stale)) stale.Remove();
        // Clones are chained after the last row above the block so that sheetData stays in row
        // order. With no row above, the first clone goes to the front.
        var anchorRow = data.Elements<Row>().LastOrDefault(r => r.RowIndex!.Value < (uint)startRow);

        for (var item = 0; item < items.Count; item++)
            for (var slot = 0; slot < templateStyled.Count; slot++)
            {
                // With startRow 5 and unit 3, item 2 slot 1 lands on row 5 + 6 + 1 = 12.
                var rowIndex = startRow + item * unit + slot;
                var clone = (Row)templateStyled[slot].CloneNode(deep: true);
                // For item 1, a template cell "=B5*C5" on row 5 becomes "=B8*C8", while a
                // reference to B2, outside the unit, is kept.
                RebaseRow(clone, startRow + slot, rowIndex, startRow, startRow + unit - 1);
                // Sample values and cached formula results are cleared, so only values from the
                // payload or the recalculation appear.
                ClearValuesKeepFormulas(clone);
                if (anchorRow is null) data.InsertAt(clone, 0);
                else data.InsertAfter(clone, anchorRow);
                anchorRow = clone;

                foreach (var field in g.Fields)
                    if (fieldSlot.TryGetValue(field.Name, out var place) && place.Offset == slot)
                    {
                        var value = items[item].Values.TryGetValue(field.Name, out var v) ? v : null;
                        // A missing or whitespace item value writes the blank marker. CellAt
                        // creates the cell if the template row had none in that column.
                        SetCellValueSmart(CellAt(clone, place.Column, rowIndex), string.IsNullOrWhiteSpace(value) ? "____________" : value);
                    }
            }
    }

    /// <summary>Reposiciona um <c>Row</c> inteiro: referências das células e linhas citadas nas fórmulas
    /// abaixo do limite; o valor em cache das fórmulas é descartado.</summary>
    private static void ShiftRow(Row row, int newIndex, int boundaryRow, int delta)
    {
        row.RowIndex = (uint)newIndex;
        foreach (var cell in row.Elements<Cell>())
        {
            cell.CellReference = ColumnOf(cell.CellReference!.Value) + newIndex.ToString(CultureInfo.InvariantCulture);
            var formula = cell.CellFormula?.Text;
            if (formula is { Length: > 0 })
            {
                cell.CellFormula!.Text = ShiftFormulaRows(formula, boundaryRow, delta);
                // The stale cached result is dropped, and the recalculation on load restores it.
                cell.CellValue?.Remove();
            }
        }
    }

    private static void RebaseRow(Row row, int oldIndex, int newIndex, int unitStart, int unitEnd)
    {
        // References inside the template unit move by the same offset as the row, and $ signs are
        // kept but do not stop the move.
        var offset = newIndex - oldIndex;
        row.RowIndex = (uint)newIndex;
        foreach (var cell in row.Elements<Cell>())
        {
            cell.CellReference = ColumnOf(cell.CellReference!.Value) + newIndex.ToString(CultureInfo.InvariantCulture);
            var formula = cell.CellFormula?.Text;
            if (formula is { Length: > 0 })
                cell.CellFormula!.Text = CellRefRegex.Replace(formula, m =>
                {
                    var row = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                    return row < unitStart || row > unitEnd ? m.Value : m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + (row + offset);
                });
        }
    }

    private static void ClearValuesKeepFormulas(Row row)
    {
        foreach (var cell in row.Elements<Cell>())
        {
            cell.CellValue?.Remove();
            // Non-formula cells lose their type and end up empty. Formula cells keep theirs, such
            // as a string result type.
            if (cell.CellFormula is null && cell.DataType is not null) cell.DataType = null;
        }
    }

    /// <summary>
    /// With boundary 7 and delta 9, "=SUM(B5:B7)+B20" becomes "=SUM(B5:B16)+B29", and a reference
    /// to B3 is unchanged.
    /// </summary>
    private static string ShiftFormulaRows(string formula, int boundaryRow, int delta)
        => CellRefRegex.Replace(formula, m =>
        {
            var row = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
            // Only rows after the boundary move, and the end of a range on the block's last row
            // (a total's SUM(B3:B3)), so the range grows or shrinks with the block. Other rows
            // inside or above the block keep their numbers. Any $ signs are kept.
            var rangeEnd = row == boundaryRow && m.Index > 0 && formula[m.Index - 1] == ':';
            return row <= boundaryRow && !rangeEnd ? m.Value : m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + (row + delta);
        });

    private static void ShiftMergedCells(Worksheet worksheet, int boundaryRow, int delta)
    {
        var mergeCells = worksheet.GetFirstChild<MergeCells>();
        if (mergeCells is null) return;
        foreach (var merge in mergeCells.Elements<MergeCell>())
        {
            var parts = merge.Reference!.Value!.Split(':');
            merge.Reference = string.Join(':', parts.Select(p =>
            {
                var m = CellRefRegex.Match(p);
                var row = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                // Endpoints below the boundary move. A merge from inside the block to below it
                // stretches with the block, and moved endpoints are rebuilt from column and row
                // only.
                return row <= boundaryRow ? p : m.Groups[2].Value + (row + delta);
            }));
        }
    }

    private static void ShiftDimension(Worksheet worksheet, int delta)
    {
        var dimension = worksheet.GetFirstChild<SheetDimension>();
        var reference = dimension?.Reference?.Value;
        // A single-cell dimension such as "A1" is left as is. Otherwise only the end row moves,
        // clamped to 1, so "A1:F20" with delta -3 becomes "A1:F17".
        if (reference is null || !reference.Contains(':')) return;
        var parts = reference.Split(':');
        var match = CellRefRegex.Match(parts[1]);
        var row = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) + delta;
        dimension!.Reference = $"{parts[0]}:{match.Groups[2].Value}{Math.Max(1, row)}";
    }

    /// <summary>Rótulos/observação pendentes como valores em células reais, depois do último dado.</summary>
    private static void AppendPendingNote(WorksheetPart sheet, IReadOnlyList<string> pendentes)
    {
        var data = sheet.Worksheet.GetFirstChild<SheetData>()!;
        // A sheet with no rows gives 0, so the note lands on row 2. Otherwise it goes two rows
        // below the last, leaving one empty row.
        var last = data.Elements<Row>().Select(r => r.RowIndex?.Value ?? 0U).DefaultIfEmpty(0U).Max();
        var row = new Row { RowIndex = last + 2 };
        var cell = new Cell { CellReference = "A" + (last + 2), DataType = CellValues.InlineString };
        cell.AppendChild(new InlineString(new Text($"Observação — campos pendentes de preenchimento (sem dado nos insumos): {string.Join(", ", pendentes)}.")));
        row.AppendChild(cell);
        // Appending at the end keeps row order, since the new index is above every existing one.
        data.AppendChild(row);
        ShiftDimension(sheet.Worksheet, 0);
    }

    private static IReadOnlyList<WorksheetPart> SheetParts(SpreadsheetDocument doc)
    {
        var wb = doc.WorkbookPart ?? throw new InvalidOperationException("Planilha sem workbook.");
        // Each sheet's relationship id must point to a worksheet part; anything else fails the
        // cast.
        return wb.Workbook.Sheets!.Elements<Sheet>().Select(s => (WorksheetPart)wb.GetPartById(s.Id!.Value!)).ToList();
    }

    private static Cell? ResolveCell(IReadOnlyList<WorksheetPart> sheets, string anchor)
    {
        var m = AnchorCellRegex.Match(anchor);
        if (!m.Success) return null;
        var idx = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        if (idx >= sheets.Count) return null;
        var reference = m.Groups[2].Value + m.Groups[3].Value;
        // Matching is by exact reference text. A cell with no stored element, which is common for
        // empty cells, resolves to null.
        return sheets[idx].Worksheet.Descendants<Cell>().FirstOrDefault(c => c.CellReference?.Value == reference);
    }

    private static (int Sheet, int Index)? ResolveRowAnchor(string anchor)
    {
        var m = AnchorRowRegex.Match(anchor);
        if (!m.Success) return null;
        // The sheet index is not checked here, so callers compare it to the sheet count
        // themselves.
        return (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    private static string RowsText(WorksheetPart sheet, int from, int to, SharedStringTable? sst)
    {
        var sb = new StringBuilder();
        foreach (var row in sheet.Worksheet.Descendants<Row>())
            if ((int)(row.RowIndex?.Value ?? 0U) >= from && (int)(row.RowIndex?.Value ?? 0U) <= to)
                foreach (var cell in row.Elements<Cell>()) sb.Append(CellText(cell, sst)).Append('\n');
        return sb.ToString();
    }

    internal static string CellText(Cell cell, SharedStringTable? sst)
    {
        // A shared string returns its item's text, rich-text runs included. An index that does not
        // parse or has no item falls through to the raw value.
        if (cell.DataType?.Value == CellValues.SharedString
            && int.TryParse(cell.CellValue?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ssi)
            && sst is not null && sst.ElementAtOrDefault(ssi) is { } si)
            return si.InnerText;
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InnerText;
        // Numbers and dates come back in stored invariant form such as "1234.5" or a serial, and
        // formula cells return their cached result.
        return cell.CellValue?.Text ?? string.Empty;
    }

    private static void SetCellText(Cell cell, string text)
    {
        cell.CellFormula?.Remove();
        cell.CellValue?.Remove();
        cell.RemoveAllChildren<InlineString>();
        cell.DataType = CellValues.InlineString;
        // Preserve keeps leading and trailing spaces in the written text.
        cell.AppendChild(new InlineString(new Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
    }

    private static void SetCellValueSmart(Cell cell, string value)
    {
        cell.CellFormula?.Remove();
        cell.CellValue?.Remove();
        cell.RemoveAllChildren<InlineString>();
        // Types are tried in this order: "08:30" becomes 8.5 / 24 ≈ 0.354 of a day. No number
        // format is set, so the display depends on the cell's existing style.
        if (TimeSpan.TryParseExact(value, "hh\\:mm", CultureInfo.InvariantCulture, out var time))
        {
            cell.DataType = null;
            cell.CellValue = new CellValue((time.TotalHours / 24d).ToString(CultureInfo.InvariantCulture));
            return;
        }
        // "01/01/2000" or "2000-01-01" becomes the OLE serial 36526.
        if (DateTime.TryParseExact(value, ["dd/MM/yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            cell.DataType = null;
            cell.CellValue = new CellValue(date.ToOADate().ToString(CultureInfo.InvariantCulture));
            return;
        }
        var normalized = value.Replace("R$", string.Empty, StringComparison.Ordinal).Trim();
        // A comma is read as the decimal separator and dots as thousands separators, so "R$
        // 1.234,56" becomes 1234.56 and "1,234" becomes 1.234.
        if (normalized.Contains(',', StringComparison.Ordinal)
            && double.TryParse(normalized.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var moeda))
        {
            cell.DataType = null;
            cell.CellValue = new CellValue(moeda.ToString(CultureInfo.InvariantCulture));
            return;
        }
        // Without a comma, parsing is invariant, so "1234.5" becomes 1234.5. Anything still
        // unparsed falls through to inline text.
        if (double.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
        {
            cell.DataType = null;
            cell.CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture));
            return;
        }
        cell.DataType = CellValues.InlineString;
        cell.AppendChild(new InlineString(new Text(value) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
    }

    private static Cell CellAt(Row row, string column, int rowIndex)
    {
        var reference = column + rowIndex.ToString(CultureInfo.InvariantCulture);
        var existing = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == reference);
        if (existing is not null) return existing;
        var cell = new Cell { CellReference = reference };
        var anchor = row.Elements<Cell>().FirstOrDefault(c =>
            string.CompareOrdinal(PadRef(c.CellReference!.Value!), PadRef(reference)) > 0);
        if (anchor is null) row.AppendChild(cell); else row.InsertBefore(cell, anchor);
        return cell;
    }

    private static string PadRef(string reference)
    {
        var col = ColumnOf(reference);
        // A length prefix makes shorter columns sort first: "B" becomes "1B" and "AA" becomes
        // "2AA", so B comes before AA.
        return col.Length.ToString(CultureInfo.InvariantCulture) + col;
    }

    /// <summary>
    /// Takes the leading letters: "AB12" gives "AB".
    /// </summary>
    private static string ColumnOf(string reference) => new(reference.TakeWhile(char.IsLetter).ToArray());

    /// <summary>
    /// A cut string gets an ellipsis, so the result can be max + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
