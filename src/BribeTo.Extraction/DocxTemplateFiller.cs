/*
 * Copies a Word template to a temporary file beside the output, fills that copy, then moves it
 * onto the output path. Validate and Fill locate their targets the same way, through
 * DocxStructureIndexer.Resolve and ResolveUnit; Validate reports each problem as a message, while
 * Fill throws on the first target that does not resolve. Fill resolves every field, group unit,
 * slot and annotation anchor before changing anything. It then clones group instances, replaces
 * field sample text, swaps or removes pictures, inserts annotations, renumbers drawing ids and
 * drops image parts no longer referenced. Replacement matches on the joined text of a paragraph's
 * Text elements, so sample text split across runs still matches.
 */
namespace BribeTo.Extraction;

using BribeTo.Domain.Documents;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

/// <summary>Preenche um DOCX modelo: por campo (âncora→texto de exemplo), por grupo (unidade estrutural →1ª instância + N clones), por vaga (troca de imagem por desenho). Sem dado: &quot;____________&quot;.</summary>
public sealed class DocxTemplateFiller
{
    /// <summary>Traço do modelo-branco quando não há dado.</summary>
    public const string BlankMarker = "____________";

    /// <summary>Valida no modelo: cada âncora resolve, cada texto-de-exemplo está no local, cada unidade de grupo existe.</summary>
    public static IReadOnlyList<string> Validate(string templatePath, FillSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        var issues = new List<string>();
        // Opened read-only; validation never writes to the template.
        using var document = WordprocessingDocument.Open(templatePath, false);
        var main = document.MainDocumentPart;
        var body = main?.Document?.Body;
        // Without a main part or body, this single message replaces every other check.
        if (main is null || body is null)
        {
            return new[] { "Documento sem corpo." };
        }

        foreach (var field in schema.Fields)
        {
            // Field anchors are resolved from the main part, whereas group and slot anchors are
            // resolved from the body.
            var anchor = DocxStructureIndexer.Resolve(main, field.Anchor);
            if (anchor is null)
            {
                issues.Add($"Campo '{field.Name}': âncora '{field.Anchor}' não resolve.");
            }
            else if (field.Find.Length == 0 || !anchor.InnerText.Contains(field.Find, StringComparison.Ordinal))
            {
                // An empty Find is reported as missing, in line with ReplaceInScope, which refuses
                // to replace an empty string.
                issues.Add($"Campo '{field.Name}': texto de exemplo não encontrado em '{field.Anchor}'.");
            }
        }

        foreach (var group in schema.Groups)
        {
            // An unresolved unit skips the remaining checks for this group, since they all need
            // its elements.
            var unit = ResolveUnit(body, group);
            if (unit is null)
            {
                issues.Add($"Grupo '{group.Collection}': unidade '{group.AnchorStart}'..'{group.AnchorEnd}' não resolve ou não é contígua.");
                continue;
            }

            var unitElements = UnitElements(unit.Value);
            // UnitSize must fit inside the anchored range; zero or less means the whole range is
            // one instance.
            if (group.UnitSize > unitElements.Count)
            {
                issues.Add($"Grupo '{group.Collection}': UnitSize={group.UnitSize} > elementos no intervalo ({unitElements.Count}).");
                continue;
            }

            // For example, a range of 6 elements with UnitSize 2 gives elements 0 and 1 as the
            // first instance; UnitSize 0 gives all 6.
            var firstInstance = group.UnitSize > 0 ? unitElements.Take(group.UnitSize).ToList() : unitElements;
            // Group fields and shared texts are checked only against the joined inner text of the
            // first instance, because Fill keeps only that instance and clones it.
            var firstInnerText = string.Concat(firstInstance.Select(e => e.InnerText));
            foreach (var field in group.Fields)
            {
                if (field.Find.Length == 0 || !firstInnerText.Contains(field.Find, StringComparison.Ordinal))
                {
                    issues.Add($"Grupo '{group.Collection}', campo '{field.Name}': texto de exemplo não encontrado na unidade.");
                }
            }

            foreach (var shared in group.SharedTexts)
            {
                if (shared.Length == 0 || !firstInnerText.Contains(shared, StringComparison.Ordinal))
                {
                    issues.Add($"Grupo '{group.Collection}': texto compartilhado '{shared}' não encontrado na unidade.");
                }
            }

            // Drawings are counted in the first instance only, since only those receive photos
            // when the group is filled.
            var drawingsInInstance = firstInstance.Sum(e => e.Descendants<Drawing>().Count());
            if (group.PhotoSlots > drawingsInInstance)
            {
                issues.Add($"Grupo '{group.Collection}': PhotoSlots={group.PhotoSlots} > desenhos na unidade ({drawingsInInstance}).");
            }

            // Catches ranges whose later exemplars differ in shape from the first, which would
            // signal the anchors or UnitSize are off.
            if (!GroupBordersAreUniform(unitElements, group.UnitSize))
            {
                issues.Add($"Grupo '{group.Collection}': exemplares do intervalo não são uniformes (grupo mal-delimitado).");
            }
        }

        foreach (var slot in schema.Slots)
        {
            // The slot anchor must resolve to the Drawing element itself, not to a paragraph or
            // run that holds one.
            if (DocxStructureIndexer.Resolve(body, slot.Anchor) is not Drawing)
            {
                issues.Add($"Vaga '{slot.Name}': âncora '{slot.Anchor}' não resolve para um desenho.");
            }
        }

        // An empty list means the template matches the schema.
        return issues;
    }

    /// <summary>Gera a cópia preenchida do modelo em <paramref name="outputPath"/> (grava só no fim, via arquivo temporário).</summary>
    public void Fill(string templatePath, string outputPath, FillSchema schema, FillPayload payload, IReadOnlyDictionary<string, string> imagePathsByName)
    {
        ArgumentException.ThrowIfNullOrEmpty(templatePath);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(imagePathsByName);

        // The full path makes GetDirectoryName return the real parent even for a relative
        // outputPath.
        var finalOutput = Path.GetFullPath(outputPath);
        var outputDir = Path.GetDirectoryName(finalOutput);
        // Null only when the full path is a root, in which case there is no directory to create.
        if (!string.IsNullOrEmpty(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // The working copy sits next to the output, so the final move stays on the same volume; an
        // existing .tmp file is overwritten.
        var workingCopy = finalOutput + ".tmp";
        File.Copy(templatePath, workingCopy, true);
        try
        {
            // The using block closes the package, which writes it to disk, before File.Move below
            // touches the file.
            using (var document = WordprocessingDocument.Open(workingCopy, true))
            {
                var main = document.MainDocumentPart ?? throw new InvalidOperationException("Modelo sem parte principal.");
                var body = main.Document?.Body ?? throw new InvalidOperationException("Modelo sem corpo.");

                // 1) Resolve todos os alvos ANTES de mexer — clonagem de grupos insere elementos novos no corpo.
                var fieldTargets = new List<(FillField Field, OpenXmlElement Scope)>();
                foreach (var field in schema.Fields)
                {
                    // Unlike Validate, a missing anchor aborts the whole fill and leaves no output
                    // file.
                    var scope = DocxStructureIndexer.Resolve(main, field.Anchor)
                        ?? throw new InvalidOperationException($"Âncora '{field.Anchor}' não resolve.");
                    fieldTargets.Add((field, scope));
                }

                var groupTargets = new List<(FillGroup Group, OpenXmlElement Start, OpenXmlElement End)>();
                foreach (var group in schema.Groups)
                {
                    var unit = ResolveUnit(body, group) ?? throw new InvalidOperationException($"Unidade do grupo '{group.Collection}' não resolve.");
                    groupTargets.Add((group, unit.Start, unit.End));
                }

                var slotTargets = new List<(FillSlot Slot, Drawing Drawing)>();
                foreach (var slot in schema.Slots)
                {
                    // An anchor that resolves to anything other than a Drawing also throws here.
                    var drawing = DocxStructureIndexer.Resolve(body, slot.Anchor) as Drawing
                        ?? throw new InvalidOperationException($"Vaga '{slot.Name}' não resolve.");
                    slotTargets.Add((slot, drawing));
                }

                var annotationTargets = new List<(FillAnnotation Annotation, OpenXmlElement Block)>();
                foreach (var ann in payload.Annotations)
                {
                    var target = DocxStructureIndexer.Resolve(body, ann.Anchor)
                        ?? throw new InvalidOperationException($"Âncora de anotação '{ann.Anchor}' não resolve.");
                    // Annotations are tied to the top-level block of the body, so an anchor inside
                    // a table cell places the note after the whole table.
                    annotationTargets.Add((ann, BlockLevelOf(target, body)));
                }

                // 2) Grupos primeiro: clonam a unidade com o payload atual da coleção.
                foreach (var (group, start, end) in groupTargets)
                {
                    // A collection absent from the payload counts as zero items, which removes the
                    // group's unit from the output.
                    var items = payload.Collections.TryGetValue(group.Collection, out var rows) ? rows : Array.Empty<FillItem>();
                    FillGroupInstances(main, group, start, end, items, imagePathsByName);
                }

                // 3) Campos no estado final (ancoras podem estar dentro de instâncias clonadas). Em branco explícito ou vazio → marcador.
                var blanks = new HashSet<string>(payload.Blanks, StringComparer.OrdinalIgnoreCase);
                // Collects field names written as BlankMarker, for the pending note added at the
                // end.
                var blankedFields = new List<string>();
                foreach (var (field, scope) in fieldTargets)
                {
                    // A field name missing from the payload yields null and is treated as blank.
                    var value = payload.Fields.TryGetValue(field.Name, out var v) ? v : null;
                    // A name listed in Blanks (case-insensitive) is blanked even when the payload
                    // also has a value for it.
                    if (blanks.Contains(field.Name) || string.IsNullOrWhiteSpace(value))
                    {
                        // The name is recorded as pending even if the sample text was not found in
                        // its scope.
                        ReplaceInScope(scope, field.Find, BlankMarker);
                        blankedFields.Add(field.Name);
                        continue;
                    }

                    // Multi-line values become extra paragraphs after the one holding the sample
                    // text; a false return is ignored.
                    ReplaceMultiline(scope, field.Find, value);
                }

                // 4) Vagas: troca de imagem ou, sem foto/arquivo, remove (sem moldura sobrando).
                foreach (var (slot, drawing) in slotTargets)
                {
                    // Both the slot-to-photo lookup and the photo-to-path lookup must succeed;
                    // otherwise the template picture is removed.
                    if (payload.Photos.TryGetValue(slot.Name, out var photoName) && imagePathsByName.TryGetValue(photoName, out var photoPath))
                    {
                        SwapImage(main, drawing, photoPath);
                    }
                    else
                    {
                        RemoveDrawing(drawing);
                    }
                }

                // 5) Anotações em destaque (amarelo/vermelho) após o bloco onde ocorre o achado. Em ordem
                // inversa: cada uma entra logo após o bloco, e as do mesmo bloco ficam na ordem do payload.
                foreach (var (ann, anchorBlock) in Enumerable.Reverse(annotationTargets))
                {
                    // For annotations A then B on the same block, B is inserted first, then A goes
                    // directly after the block, giving block, A, B.
                    InsertAnnotationAfter(anchorBlock, ann);
                }

                // The note is added only when at least one field fell back to BlankMarker.
                if (blankedFields.Count > 0)
                {
                    // Em negrito — executivo vê de imediato o que o sistema NÃO extraiu.
                    AppendPendingNote(body, blankedFields);
                }

                // Cloned group instances copy their drawings' ids, so ids are reassigned once all
                // insertions and removals are done.
                RenumberDrawingIds(body);
                main.Document!.Save();
                // Header and footer roots are saved too, so any change made to them through a
                // resolved scope is written.
                foreach (var header in main.HeaderParts)
                {
                    header.Header?.Save();
                }

                foreach (var footer in main.FooterParts)
                {
                    footer.Footer?.Save();
                }

                // Runs after saving so the attribute scan sees the final relationship ids,
                // including those set by SwapImage.
                GarbageCollectImageParts(main);
            }

            // The package is closed by now; the move replaces any existing output file.
            File.Move(workingCopy, finalOutput, true);
        }
        finally
        {
            // Only a failed fill leaves the working copy here, since a successful move has already
            // taken it away.
            if (File.Exists(workingCopy))
            {
                File.Delete(workingCopy);
            }
        }
    }

    /// <summary>Intervalo [start..end] no elemento-pai (sentinelas incluídas); null se alguma âncora não resolve ou não são irmãos contíguos.</summary>
    private static (OpenXmlElement Start, OpenXmlElement End)? ResolveUnit(Body body, FillGroup group)
    {
        // An identical start and end anchor reuses the start element, giving a unit of one
        // element.
        var start = DocxStructureIndexer.Resolve(body, group.AnchorStart);
        var end = string.Equals(group.AnchorStart, group.AnchorEnd, StringComparison.Ordinal)
            ? start
            : DocxStructureIndexer.Resolve(body, group.AnchorEnd);
        // Both anchors must resolve and share a parent; the walk below also requires end to be at
        // or after start.
        if (start is null || end is null || !ReferenceEquals(start.Parent, end.Parent))
        {
            return null;
        }

        // Walks forward from start over siblings; reaching the last sibling without meeting end
        // means end comes first.
        for (var node = start; node is not null; node = node.NextSibling())
        {
            if (ReferenceEquals(node, end))
            {
                return (start, end);
            }
        }

        return null; // fim antes do início
    }

    /// <summary>
    /// Lists start through end inclusive, in document order; callers pass a unit already checked by
    /// ResolveUnit.
    /// </summary>
    private static List<OpenXmlElement> UnitElements((OpenXmlElement Start, OpenXmlElement End) unit)
    {
        var list = new List<OpenXmlElement>();
        for (OpenXmlElement? node = unit.Start; node is not null; node = node.NextSibling())
        {
            list.Add(node);
            if (ReferenceEquals(node, unit.End))
            {
                break;
            }
        }

        return list;
    }

    /// <summary>Valida bordas do grupo: cada exemplar do intervalo tem a mesma assinatura estrutural (contagem de linhas de tabela e colunas, desenhos) — detecta delimitação errada.</summary>
    private static bool GroupBordersAreUniform(IReadOnlyList<OpenXmlElement> range, int unitSize)
    {
        // With no UnitSize, or fewer than two full instances, there is nothing to compare, so the
        // range counts as uniform.
        if (unitSize <= 0 || range.Count < unitSize * 2)
        {
            return true;
        }

        // Integer division drops a trailing partial instance: 7 elements with UnitSize 3 give 2
        // chunks, and element 6 is never compared.
        var chunks = range.Count / unitSize;
        // A chunk's signature joins its elements' signatures with '|', so order and shape of each
        // element both matter.
        string Signature(int chunk) => string.Join('|', Enumerable.Range(0, unitSize).Select(k => StructuralSignature(range[(chunk * unitSize) + k])));
        var first = Signature(0);
        for (var i = 1; i < chunks; i++)
        {
            if (!string.Equals(Signature(i), first, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static string StructuralSignature(OpenXmlElement el)
    {
        // For example, a table with 3 rows, 2 cells in its first row and one picture gives
        // "T3x2d1"; a plain paragraph gives "Paragraphd0".
        var drawings = el.Descendants<Drawing>().Count();
        if (el is DocumentFormat.OpenXml.Wordprocessing.Table table)
        {
            var rows = table.Elements<TableRow>().ToList();
            var cols = rows.Count > 0 ? rows[0].Elements<TableCell>().Count() : 0;
            return $"T{rows.Count}x{cols}d{drawings}";
        }

        return $"{el.GetType().Name}d{drawings}";
    }

    private void FillGroupInstances(MainDocumentPart main, FillGroup g, OpenXmlElement start, OpenXmlElement end, IReadOnlyList<FillItem> items, IReadOnlyDictionary<string, string> imagePathsByName)
    {
        // Same clamping as Validate, but here an oversized UnitSize is cut down to the range
        // instead of being reported.
        var range = UnitElements((start, end));
        var unitSize = g.UnitSize > 0 ? Math.Min(g.UnitSize, range.Count) : range.Count;
        var firstInstance = range.Take(unitSize).ToList();
        // Every exemplar past the first is deleted, so later template exemplars never appear in
        // the output.
        foreach (var extra in range.Skip(unitSize))
        {
            extra.Remove(); // subunidade acima do unit size → corta (nada sobra após o fechamento do grupo)
        }

        // The end sentinel may have been removed above, so clones are anchored after the last kept
        // element.
        end = firstInstance[^1];

        // No items removes the first instance too, so the group leaves nothing behind.
        if (items.Count == 0)
        {
            foreach (var e in firstInstance)
            {
                e.Remove();
            }

            return;
        }

        var instances = new List<IReadOnlyList<OpenXmlElement>> { firstInstance };
        var insertAfter = end;
        // Each new instance is inserted after the previous one; with 3 items and a 2-element unit
        // A,B the order becomes A,B,A',B',A'',B''.
        for (var i = 1; i < items.Count; i++)
        {
            var clones = new List<OpenXmlElement>(firstInstance.Count);
            foreach (var source in firstInstance)
            {
                // Clones are taken before any replacement, so each still carries the sample text
                // that the loop below searches for.
                var clone = source.CloneNode(true);
                insertAfter.InsertAfterSelf(clone);
                insertAfter = clone;
                clones.Add(clone);
            }

            instances.Add(clones);
        }

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var scope = instances[i];
            foreach (var gf in g.Fields)
            {
                var value = item.Values.TryGetValue(gf.Name, out var v) ? v : null;
                // Only the first occurrence of each sample text within an instance is replaced; an
                // empty or whitespace value becomes BlankMarker.
                ReplaceInUnit(scope, gf.Find, string.IsNullOrWhiteSpace(value) ? BlankMarker : value);
            }

            // Drawings are listed in document order before any removal, so the d-th drawing gets
            // the d-th photo and extra drawings are removed.
            var drawings = scope.SelectMany(e => e.Descendants<Drawing>()).ToList();
            for (var d = 0; d < drawings.Count; d++)
            {
                if (d < item.Photos.Count && imagePathsByName.TryGetValue(item.Photos[d], out var path))
                {
                    SwapImage(main, drawings[d], path);
                }
                else
                {
                    RemoveDrawing(drawings[d]);
                }
            }
        }
    }

    private static void ReplaceInUnit(IReadOnlyList<OpenXmlElement> scope, string find, string value)
    {
        // Stops at the first element that contains the sample text, leaving later elements of the
        // instance untouched.
        foreach (var el in scope)
        {
            if (ReplaceMultiline(el, find, value))
            {
                return;
            }
        }
    }

    /// <summary>Substitui <c>find</c> por <c>value</c> tratando quebras de linha: 1ª linha no run existente; demais viram parágrafos irmãos (clone do parágrafo) no mesmo ponto. false = âncora não encontrada em <paramref name="scope"/>.</summary>
    private static bool ReplaceMultiline(OpenXmlElement scope, string find, string value)
    {
        // CRLF is folded to LF before splitting, so "a\r\nb" gives two lines while a lone CR stays
        // inside a line.
        var parts = value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // The paragraph is found by the sample text before it is replaced, so a first line that is
        // empty or also appears earlier in the scope still leads to the replaced paragraph.
        var paragraph = parts.Length > 1 ? FindParagraphContaining(scope, find) : null;
        // A false return means nothing was changed and no extra paragraphs are added.
        if (!ReplaceInScope(scope, find, parts[0]))
        {
            return false;
        }

        if (parts.Length > 1)
        {
            // Extra lines follow the paragraph in order, each after the previously inserted one.
            OpenXmlElement insertAfter = paragraph ?? scope;
            for (var i = 1; i < parts.Length; i++)
            {
                // Without a paragraph to clone, only the first line is written.
                if (paragraph is null)
                {
                    break;
                }

                // The clone keeps paragraph and run formatting; for "Nome: XXX" with value
                // "Ana\nBia", the result is "Nome: Ana" followed by a paragraph reading only
                // "Bia".
                var clone = (Paragraph)paragraph.CloneNode(true);
                SetParagraphText(clone, parts[i]);
                insertAfter.InsertAfterSelf(clone);
                insertAfter = clone;
            }
        }

        return true;
    }

    private static Paragraph? FindParagraphContaining(OpenXmlElement scope, string text)
    {
        // A scope that is itself the matching paragraph is returned before searching descendants.
        if (scope is Paragraph p && p.InnerText.Contains(text, StringComparison.Ordinal))
        {
            return p;
        }

        return scope.Descendants<Paragraph>().FirstOrDefault(p => p.InnerText.Contains(text, StringComparison.Ordinal));
    }

    /// <summary>Substitui <paramref name="find"/> por <paramref name="value"/> cruzando runs do mesmo parágrafo (o texto vira: run→run com o valor+resíduo; runs consumidos ficam vazios). true se achou.</summary>
    private static bool ReplaceInScope(OpenXmlElement scope, string find, string value)
    {
        // An empty find would match at position 0 of every paragraph, so it is rejected.
        if (find.Length == 0)
        {
            return false;
        }

        // Only the first paragraph containing find is changed, and only at its first occurrence.
        foreach (var paragraph in ParagraphsOf(scope))
        {
            var texts = paragraph.Descendants<Text>().ToList();
            var spans = new List<(Text Text, int Start, int End)>();
            // Each span records the Text element's offsets in the paragraph's joined text;
            // "AB","CD","EF" gives spans 0-2, 2-4 and 4-6.
            var acc = 0;
            foreach (var t in texts)
            {
                var len = t.Text.Length;
                spans.Add((t, acc, acc + len));
                acc += len;
            }

            var full = string.Concat(texts.Select(t => t.Text));
            var i = full.IndexOf(find, StringComparison.Ordinal);
            if (i < 0)
            {
                continue;
            }

            // With "AB","CD","EF", find "BCDE" and value "z": i=1, end=5; the runs become "Az", ""
            // and "F", joining to "AzF".
            var end = i + find.Length;
            var inserted = false;
            foreach (var (text, s, e) in spans)
            {
                // Text elements wholly before or after the match keep their content.
                if (e <= i || s >= end)
                {
                    continue;
                }

                var t = text.Text;
                // Head is the part of this Text before the match; tail is the part after it, empty
                // when the match runs past this element.
                var head = t[..Math.Max(0, i - s)];
                var tail = t[Math.Max(0, Math.Min(end, e) - s)..];
                text.Text = head + (inserted ? string.Empty : value) + tail;
                // Preserve keeps leading or trailing spaces of the new text from being dropped by
                // Word.
                text.Space = SpaceProcessingModeValues.Preserve;
                inserted = true;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// A paragraph scope is searched on its own; any other scope is searched through its descendant
    /// paragraphs.
    /// </summary>
    private static IEnumerable<Paragraph> ParagraphsOf(OpenXmlElement scope) =>
        scope is Paragraph p ? new[] { p } : scope.Descendants<Paragraph>();

    /// <summary>Paragraph para recloneado--mesma formatação), depois preenche o texto.</summary>
    private static void SetParagraphText(Paragraph p, string text)
    {
        // The first Text takes the whole line and the rest are emptied, so the line keeps the
        // formatting of the first run.
        var texts = p.Descendants<Text>().ToList();
        if (texts.Count == 0)
        {
            // A paragraph with no Text gets a new unformatted run holding the line.
            p.AppendChild(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            return;
        }

        texts[0].Text = text;
        texts[0].Space = SpaceProcessingModeValues.Preserve;
        foreach (var extra in texts.Skip(1))
        {
            extra.Text = string.Empty;
        }
    }

    private static void SwapImage(MainDocumentPart main, Drawing drawing, string imagePath)
    {
        // The part type comes from the file extension only; any extension other than .png, .jpg or
        // .jpeg is not swapped.
        var partType = System.IO.Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".png" => (PartTypeInfo?)ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            _ => null,
        };
        var blip = drawing.Descendants<A.Blip>().FirstOrDefault();
        // In these cases the template picture stays as it is.
        if (partType is null || blip is null || !File.Exists(imagePath))
        {
            return;
        }

        // The old image part is left in place; GarbageCollectImageParts removes it once nothing
        // refers to it.
        var newPart = main.AddImagePart(partType.Value);
        using (var stream = File.OpenRead(imagePath))
        {
            newPart.FeedData(stream);
        }

        // The relationship id is taken from the main part, where the new image part was added.
        blip.Embed = main.GetIdOfPart(newPart);
        ApplyCenterCrop(drawing, blip, imagePath);
    }

    /// <summary>Moldura (wp:extent) define relação; crop centralizado mantém a foto sem menor que o quadro (equivalente a <c>a:fillRect</c>). Pula quando as proporções já batem.</summary>
    private static void ApplyCenterCrop(Drawing drawing, A.Blip blip, string imagePath)
    {
        // wp:extent gives the frame size in EMUs, which sets the aspect ratio the picture must
        // fill.
        var extent = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
        if (extent?.Cx?.Value is not { } cx || extent.Cy?.Value is not { } cy || cx <= 0 || cy <= 0
            || !ImageDimensions.TryRead(imagePath, out var imgW, out var imgH) || imgW <= 0 || imgH <= 0)
        {
            return;
        }

        var containerRatio = (double)cx / cy;
        var imageRatio = (double)imgW / imgH;
        // Ratios within 0.01 of each other are left uncropped, as is a blip not held directly by a
        // pic:blipFill.
        if (blip.Parent is not BlipFill fill || Math.Abs(imageRatio - containerRatio) < 0.01)
        {
            return;
        }

        // Any crop already in the template is dropped so crops never stack.
        fill.RemoveAllChildren<A.SourceRectangle>();
        var crop = new A.SourceRectangle();
        if (imageRatio > containerRatio)
        {
            // srcRect values use 100000 for 100%; a 4:3 frame with a 16:9 image gives (1-0.75)/2 =
            // 0.125, so 12500 is cut from each side.
            var edge = (int)Math.Round((1 - (containerRatio / imageRatio)) / 2 * 100000); // frações em milésimos de %
            crop.Left = edge;
            crop.Right = edge;
        }
        else
        {
            // A taller image is cut top and bottom instead; a 4:3 frame with a square image also
            // gives 12500 on each edge.
            var edge = (int)Math.Round((1 - (imageRatio / containerRatio)) / 2 * 100000);
            crop.Top = edge;
            crop.Bottom = edge;
        }

        fill.InsertAfter(crop, blip); // sequência do CT_BlipFillProperties: stretch/srcRect logo após o blip
    }

    private static void RemoveDrawing(Drawing drawing)
    {
        // run que contém só o desenho vai embora inteiro; senão só o desenho.
        if (drawing.Parent is Run run && run.ChildElements.Count((e) => e is not RunProperties) == 1)
        {
            run.Remove();
        }
        else
        {
            drawing.Remove();
        }
    }

    private static void RenumberDrawingIds(Body body)
    {
        // Ids restart at 1 in body order, so cloned drawings stop sharing ids; headers and footers
        // are not renumbered.
        uint next = 1;
        foreach (var props in body.Descendants<DocProperties>())
        {
            props.Id = next++;
        }

        // Picture non-visual properties get their own counter, numbered independently of the docPr
        // ids.
        var picId = 1u;
        foreach (var nvPr in body.Descendants<NonVisualDrawingProperties>())
        {
            nvPr.Id = picId++;
        }
    }

    /// <summary>Remove ImageParts sem referência (imagem antiga do modelo).</summary>
    private static void GarbageCollectImageParts(MainDocumentPart main)
    {
        try
        {
            // Only the main, header and footer parts are scanned for references and pruned.
            var roots = new List<OpenXmlPart> { main };
            roots.AddRange(main.HeaderParts);
            roots.AddRange(main.FooterParts);
            var referenced = new HashSet<ImagePart>();
            foreach (var part in roots)
            {
                if (part.RootElement is null)
                {
                    continue;
                }

                // Every attribute in the relationships namespace is read, whatever element carries
                // it.
                foreach (var attribute in part.RootElement.Descendants().SelectMany(e => e.GetAttributes()))
                {
                    // Any relationship id in the main, header and footer parts counts as a reference
                    // (a:blip, its SVG extension, VML v:imagedata). An image used only from another
                    // part would be treated as an orphan.
                    var relId = attribute.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/relationships" ? attribute.Value : null;
                    // The id is resolved against the part it appears in, since relationship ids
                    // are local to each part.
                    if (!string.IsNullOrEmpty(relId) && part.TryGetPartById(relId, out var related) && related is ImagePart imagePart)
                    {
                        referenced.Add(imagePart);
                    }
                }
            }

            foreach (var owner in roots)
            {
                // Orphans are copied to a list first so the part collection is not changed while
                // it is enumerated.
                foreach (var orphan in owner.GetPartsOfType<ImagePart>().Where(p => !referenced.Contains(p)).ToList())
                {
                    owner.DeletePart(orphan);
                }
            }
        }
        catch (Exception)
        {
            // cleanup de imagem órfã é best-effort: arquivo continua válido, só fica “gordo”.
        }
    }

    /// <summary>Sobe até o elemento de bloco que é filho direto do corpo.</summary>
    private static OpenXmlElement BlockLevelOf(OpenXmlElement el, Body body)
    {
        // Climbs until the parent is the body; an element not under the body returns its topmost
        // ancestor.
        var cur = el;
        while (cur.Parent is not null && !ReferenceEquals(cur.Parent, body))
        {
            cur = cur.Parent;
        }

        return cur;
    }

    private static void InsertAnnotationAfter(OpenXmlElement blockEl, FillAnnotation ann)
    {
        // The kind "remove", compared trimmed and case-insensitive, gives red highlight; any other
        // kind gives yellow.
        var color = ann.Kind.Trim().ToLowerInvariant() == "remove" ? HighlightColorValues.Red : HighlightColorValues.Yellow;
        var p = new Paragraph(new Run(
            new RunProperties(new Highlight { Val = color }),
            new Text(ann.Text) { Space = SpaceProcessingModeValues.Preserve }));
        // The annotation goes directly after the block, and the optional "Original:" line directly
        // after the annotation.
        blockEl.InsertAfterSelf(p);
        if (!string.IsNullOrWhiteSpace(ann.Original))
        {
            var o = new Paragraph(new Run(new Text($"Original: {ann.Original}") { Space = SpaceProcessingModeValues.Preserve }));
            p.InsertAfterSelf(o);
        }
    }

    /// <summary>Bloco em negrito antes dos SectionProperties — lista campos que ficaram para o executivo.</summary>
    private static void AppendPendingNote(Body body, IReadOnlyList<string> pendentes)
    {
        // The pending field names are joined with ", " into one bold sentence.
        var note = new Paragraph(new Run(
            new RunProperties(new Bold()),
            new Text($"Observação — campos pendentes de preenchimento (sem dado nos insumos): {string.Join(", ", pendentes)}.") { Space = SpaceProcessingModeValues.Preserve }));
        // The body's final sectPr must stay its last child, so the note goes just before it when
        // present.
        var sectPr = body.Elements<SectionProperties>().LastOrDefault();
        if (sectPr is not null)
        {
            sectPr.InsertBeforeSelf(note);
        }
        else
        {
            body.AppendChild(note);
        }
    }
}
