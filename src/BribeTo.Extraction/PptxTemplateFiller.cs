/*
 * Fills a PowerPoint template from a schema of named fields, repeating groups and photo slots,
 * using the values, collections and photo ids in a payload. Validate opens the template read-only
 * and lists every anchor that does not resolve and every sample text that is not found. Fill works
 * on a temporary copy and resolves every anchor against the template's slide order before changing
 * anything. It then repeats slide groups by cloning slides and row groups by cloning table rows,
 * replaces named fields, swaps or removes photo placeholders, and adds a note listing the blank
 * fields. Text is replaced inside the existing runs so their formatting survives, and the copy is
 * moved to the output path only after everything is saved.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using BribeTo.Domain.Documents;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace BribeTo.Extraction;

/// <summary>
/// Preenche o modelo .pptx por schema de campos e grupos e integra as fotos das vagas.
/// Grupos de slides repetem os slides âncora preservando o estilo do modelo; grupos em linha
/// de tabela repetem a linha. Campos sem dado recebem o marcador de em-branco.
/// </summary>
public sealed class PptxTemplateFiller
{
    /// <summary>Marcador de lacuna em-branco.</summary>
    public const string BlankMarker = "____________";

    /// <summary>
    /// Confere que o schema bate com o modelo: todas as âncoras devem resolver e o texto de
    /// exemplo deve estar lá; devolve a lista de problemas encontrados.
    /// </summary>
    public static IReadOnlyList<string> Validate(string templatePath, FillSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        var problems = new List<string>();
        // The template is opened read-only, so validation never changes it.
        using var doc = PresentationDocument.Open(templatePath, false);
        var presentation = doc.PresentationPart;
        // A package without a presentation part yields this single problem, and no other check
        // runs.
        if (presentation is null) return new[] { "Apresentação sem PresentationPart." };
        // Anchors carry a slide index into this ordered list.
        var slides = PptxStructureIndexer.OrderedSlides(presentation);

        foreach (var field in schema.Fields)
        {
            // A field passes only if its anchor resolves and the element's inner text contains the
            // sample text, compared ordinally and case-sensitively. An empty sample text is always
            // reported because ReplaceInScope never matches it.
            var el = ResolveElement(slides, field.Anchor);
            if (el is null) problems.Add($"Campo '{field.Name}': âncora '{field.Anchor}' não resolve.");
            else if (field.Find.Length == 0 || !el.InnerText.Contains(field.Find, StringComparison.Ordinal))
                problems.Add($"Campo '{field.Name}': texto de exemplo não encontrado em '{field.Anchor}'.");
        }
        foreach (var group in schema.Groups)
        {
            // Only the start anchor decides the group kind.
            var kind = KindOf(group.AnchorStart);
            if (kind == GroupKind.Invalid)
            {
                problems.Add($"Grupo '{group.Collection}': âncora '{group.AnchorStart}' não é slide nem linha de tabela.");
                continue;
            }
            // Slide groups are checked against the joined text of their first-instance slides. Row
            // groups are checked only against the text of the start row.
            var unitText = kind == GroupKind.Slide ? SlideRangeText(slides, group) : RowUnitText(slides, group);
            if (unitText is null) { problems.Add($"Grupo '{group.Collection}': unidade '{group.AnchorStart}'..'{group.AnchorEnd}' não resolve.");
                continue; }
            foreach (var field in group.Fields)
                if (field.Find.Length == 0 || !unitText.Contains(field.Find, StringComparison.Ordinal))
                    problems.Add($"Grupo '{group.Collection}', campo '{field.Name}': texto de exemplo não encontrado na unidade.");
        }
        // A slot must resolve to a P.Picture, the element that SwapImage and ApplyCenterCrop work
        // on.
        foreach (var slot in schema.Slots)
            if (ResolveElement(slides, slot.Anchor) is not P.Picture)
                problems.Add($"Vaga '{slot.Name}': âncora '{slot.Anchor}' não resolve para uma imagem.");
        // An empty list means every anchor and sample text matched.
        return problems;
    }

    /// <summary>
    /// Copia o modelo, preenche grupos, campos e vagas de foto, anexa a nota de pendentes no
    /// último slide e move o resultado para o destino.
    /// </summary>
    public void Fill(
        string templatePath,
        string outputPath,
        FillSchema schema,
        FillPayload payload,
        IReadOnlyDictionary<string, string> imagePathsByName)
    {
        // All arguments are checked before any file is touched.
        ArgumentException.ThrowIfNullOrEmpty(templatePath);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(imagePathsByName);

        // Any missing output directory is created first, so the copy and the move below have
        // somewhere to go.
        var fullOutput = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullOutput);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The temporary file sits next to the output, so "out/deck.pptx" is built as
        // "out/deck.pptx.tmp". A leftover file with that name is overwritten.
        var tmpPath = fullOutput + ".tmp";
        File.Copy(templatePath, tmpPath, overwrite: true);
        try
        {
            // Disposing the document at the end of this block writes the package to disk, and this
            // must happen before the File.Move below.
            using (var doc = PresentationDocument.Open(tmpPath, true))
            {
                var presentation = doc.PresentationPart
                    ?? throw new InvalidOperationException("Apresentação sem PresentationPart.");

                // Resolve todos os alvos ANTES de mexer: clonar ou remover slides de um grupo muda os
                // índices dos slides seguintes.
                var slides = PptxStructureIndexer.OrderedSlides(presentation);
                // A row group whose start or end anchor is not a table row gets null here, and
                // FillRowGroup then leaves that group unchanged.
                var rowTargets = schema.Groups.Where(g => KindOf(g.AnchorStart) == GroupKind.Row)
                    .Select(g => (Group: g, First: ResolveElement(slides, g.AnchorStart) as A.TableRow, Last: ResolveElement(slides, g.AnchorEnd) as A.TableRow))
                    .ToList();
                // A field anchor that does not resolve aborts the whole fill. The finally block
                // then deletes the temporary file, so no output is written.
                var fieldTargets = schema.Fields.Select(f => (Field: f, Scope: ResolveElement(slides, f.Anchor)
                    ?? throw new InvalidOperationException($"Âncora '{f.Anchor}' não resolve."))).ToList();
                // A slot whose anchor is not a picture gets null and is skipped in step 4.
                var slotTargets = schema.Slots.Select(s => (Slot: s, Picture: ResolveElement(slides, s.Anchor) as P.Picture)).ToList();

                // 1) Grupos em slides repetem os slides âncora.
                foreach (var group in schema.Groups.Where(g => KindOf(g.AnchorStart) == GroupKind.Slide))
                {
                    // A collection missing from the payload is treated as empty, which removes the
                    // group's slides.
                    var items = payload.Collections.TryGetValue(group.Collection, out var it) ? it : Array.Empty<FillItem>();
                    // Every slide group receives the same list, captured before any group cloned
                    // or removed slides.
                    FillSlideGroup(presentation, slides, group, items, imagePathsByName);
                }

                // 2) Grupos em linha de tabela repetem a linha dentro do slide.
                foreach (var (group, first, last) in rowTargets)
                {
                    // As with slide groups, a missing collection removes the group's rows.
                    var items = payload.Collections.TryGetValue(group.Collection, out var it) ? it : Array.Empty<FillItem>();
                    FillRowGroup(first, last, group, items);
                }

                // 3) Campos nomeados; em-branco (ou sem dado) → marcador de lacuna.
                var blankFields = new HashSet<string>(payload.Blanks, StringComparer.OrdinalIgnoreCase);
                // Collects the names of the fields that received the blank marker, in schema
                // order, for the note in step 5.
                var pendentes = new List<string>();
                foreach (var (field, scope) in fieldTargets)
                {
                    // A field with no entry in the payload is handled as blank.
                    var value = payload.Fields.TryGetValue(field.Name, out var v) ? v : null;
                    // A name listed in Blanks (matched case-insensitively) is blanked even when
                    // the payload has a value for it.
                    if (blankFields.Contains(field.Name) || string.IsNullOrWhiteSpace(value))
                    {
                        // The marker has no line break, so the single-line replacement is enough.
                        ReplaceInScope(scope, field.Find, BlankMarker);
                        pendentes.Add(field.Name);
                    }
                    else ReplaceMultiline(scope, field.Find, value);
                }

                // 4) Vagas: troca a imagem do placeholder; sem foto disponível, remove o placeholder.
                foreach (var (slot, target) in slotTargets)
                {
                    // Skips the slots whose anchor did not resolve to a picture.
                    if (target is not P.Picture picture) continue;
                    // The slide index comes from the template order. Every slot reaching this line
                    // resolved a picture, so the index is in range.
                    var slide = SlideOf(slides, slot.Anchor);
                    // The lookup has two steps: slot name to photo id in the payload, then photo
                    // id to file path. A miss at either step removes the placeholder.
                    if (payload.Photos.TryGetValue(slot.Name, out var photoId)
                        && imagePathsByName.TryGetValue(photoId, out var imagePath))
                        SwapImage(slide, picture, imagePath);
                    else picture.Remove();
                }

                // 5) Pendentes → nota em caixa de texto no último slide (destacar para revisão).
                if (pendentes.Count > 0) AppendPendingNote(presentation, pendentes);

                // Saves the slide id list and then every slide in the current order, which
                // includes the cloned slides.
                presentation.Presentation!.Save();
                foreach (var s in PptxStructureIndexer.OrderedSlides(presentation)) s.Slide!.Save();
            }
            // Reached only if every step succeeded. Any existing output file is replaced.
            File.Move(tmpPath, fullOutput, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a failure it is
            // deleted here, so no partial file remains.
            if (File.Exists(tmpPath)) File.Delete(tmpPath);
        }
    }

    private enum GroupKind { Invalid, Slide, Row }

    /// <summary>
    /// An anchor with a valid slide index and no element part names a whole slide. An element part
    /// containing ".r" names a table row. Anything else is invalid.
    /// </summary>
    private static GroupKind KindOf(string anchor)
    {
        var (index, element) = PptxStructureIndexer.SplitSlide(anchor);
        if (index < 0) return GroupKind.Invalid;
        if (element.Length == 0) return GroupKind.Slide;
        return element.Contains(".r", StringComparison.Ordinal) ? GroupKind.Row : GroupKind.Invalid;
    }

    /// <summary>
    /// Keeps the first unit of slides in the anchor range as the prototype and deletes the rest of
    /// the range. It then clones the prototype once for each further item and fills each instance
    /// with its item.
    /// </summary>
    private void FillSlideGroup(
        PresentationPart pp,
        IReadOnlyList<SlidePart> slides,
        FillGroup group,
        IReadOnlyList<FillItem> items,
        IReadOnlyDictionary<string, string> imagePathsByName)
    {
        // slides é a ordem do modelo, lida antes de qualquer grupo clonar ou remover slides.
        var (start, _) = PptxStructureIndexer.SplitSlide(group.AnchorStart);
        var (end, _) = PptxStructureIndexer.SplitSlide(group.AnchorEnd);
        // A group whose range lies outside the template is skipped silently.
        if (start < 0 || end < start || end >= slides.Count) return;

        // With a range of slides 3..6 and UnitSize 2, slides 3 and 4 are kept and slides 5 and 6
        // are removed. UnitSize 0 keeps one slide, and UnitSize 9 is capped at 4.
        var firstInstance = group.UnitSize > 0 ? Math.Min(group.UnitSize, end - start + 1) : 1; // slides da 1ª instância
        var original = new List<SlidePart>();                 // ordem do modelo
        for (var i = 0; i < firstInstance; i++) original.Add(slides[start + i]);
        for (var i = start + firstInstance; i <= end; i++)    // sobras do placeholder
            RemoveSlide(pp, slides[i]);

        // With no items the prototype slides are removed too, so the group disappears from the
        // deck.
        if (items.Count == 0)
        {
            foreach (var slide in original) RemoveSlide(pp, slide);
            return;
        }

        // The first item reuses the original slides, and each later item gets fresh clones.
        var instances = new List<List<SlidePart>> { original };
        // The insertion point moves to each new clone. For three items and a two-slide unit A,B,
        // the order becomes A,B,A',B',A'',B''.
        var anchor = original[^1];
        for (var item = 1; item < items.Count; item++)
        {
            var clone = new List<SlidePart>(firstInstance);
            foreach (var source in original)
            {
                var copy = CloneSlideAfter(pp, source, anchor);
                anchor = copy;
                clone.Add(copy);
            }
            instances.Add(clone);
        }

        // The instance at position i is filled with item i.
        for (var i = 0; i < items.Count; i++)
            FillInstance(instances[i], group.Fields, items[i], imagePathsByName);
    }

    private void FillInstance(
        IReadOnlyList<SlidePart> instance,
        IReadOnlyList<FillGroupField> fields,
        FillItem item,
        IReadOnlyDictionary<string, string> imagePathsByName)
    {
        // Each field is replaced only in the first slide of the instance that contains its sample
        // text. Later occurrences keep the sample text.
        foreach (var field in fields)
        {
            var value = item.Values.TryGetValue(field.Name, out var v) ? v : null;
            var text = string.IsNullOrWhiteSpace(value) ? BlankMarker : value;
            foreach (var slide in instance)
                if (ReplaceMultiline(slide.Slide!, field.Find, text)) break;
        }

        // Pictures are taken across the instance's slides in document order. The list is built
        // before any Remove, so removing a picture does not disturb the loop.
        var pictures = instance
            .SelectMany(sp => sp.Slide!.Descendants<P.Picture>().Select(pic => (slide: sp, pic)))
            .ToList();
        // The i-th picture gets the item's i-th photo. A picture beyond the photo list, or whose
        // photo id has no file path, is removed.
        for (var i = 0; i < pictures.Count; i++)
        {
            if (i < item.Photos.Count && imagePathsByName.TryGetValue(item.Photos[i], out var imagePath))
                SwapImage(pictures[i].slide, pictures[i].pic, imagePath);
            else
                pictures[i].pic.Remove();
        }
    }

    /// <summary>
    /// Deep-copies the slide XML and re-attaches the source's parts, hyperlinks and external
    /// relationships under the same relationship ids. This keeps every r:id reference in the copied
    /// XML resolvable.
    /// </summary>
    private static SlidePart CloneSlideAfter(PresentationPart pp, SlidePart source, SlidePart afterSlide)
    {
        var clone = pp.AddNewPart<SlidePart>();
        clone.Slide = (P.Slide)source.Slide!.CloneNode(deep: true);
        foreach (var pair in source.Parts)
            clone.AddPart(pair.OpenXmlPart, pair.RelationshipId);
        // Hyperlinks and other external targets keep their ids as well.
        foreach (var link in source.HyperlinkRelationships)
            clone.AddHyperlinkRelationship(link.Uri, link.IsExternal, link.Id);
        foreach (var external in source.ExternalRelationships)
            clone.AddExternalRelationship(external.RelationshipType, external.Uri, external.Id);

        var list = pp.Presentation!.SlideIdList!;
        // The new id is one more than the largest existing id: ids 256, 257 and 260 give 261. An
        // empty list gives 256.
        var nextId = (list.Elements<P.SlideId>().Select(x => x.Id!.Value).DefaultIfEmpty(255U).Max()) + 1;
        var newId = new P.SlideId { Id = nextId, RelationshipId = pp.GetIdOfPart(clone) };
        var anchorId = FindSlideId(pp, afterSlide);
        // If the anchor slide has no id entry, the clone is appended at the end of the list.
        if (anchorId is null) list.Append(newId);
        else list.InsertAfter(newId, anchorId);
        return clone;
    }

    /// <summary>
    /// Removes the slide's entry from the slide id list and then deletes the part. A slide without
    /// an entry is still deleted.
    /// </summary>
    private static void RemoveSlide(PresentationPart pp, SlidePart slide)
    {
        var id = FindSlideId(pp, slide);
        id?.Remove();
        pp.DeletePart(slide);
    }

    /// <summary>
    /// Finds the slide id entry whose relationship id points at this part, or returns null.
    /// </summary>
    private static P.SlideId? FindSlideId(PresentationPart pp, SlidePart slide)
    {
        var rel = pp.GetIdOfPart(slide);
        return pp.Presentation!.SlideIdList?.Elements<P.SlideId>().FirstOrDefault(x => x.RelationshipId?.Value == rel);
    }

    private static void FillRowGroup(A.TableRow? first, A.TableRow? last, FillGroup group, IReadOnlyList<FillItem> items)
    {
        // The group is left unchanged if either anchor is not a row or the two rows belong to
        // different parents.
        if (first is null || last is null || first.Parent != last.Parent) return;

        // Linhas da âncora inicial até a final, na ordem do documento.
        var chain = new List<A.TableRow>();
        // Walks the siblings from the first row to the last, collecting only table rows. If the
        // last row is never met, the chain runs to the end of the parent.
        for (OpenXmlElement? node = first; node is not null; node = node.NextSibling())
        {
            if (node is A.TableRow tableRow) chain.Add(tableRow);
            if (ReferenceEquals(node, last)) break;
        }

        // For a chain of 5 rows and UnitSize 2, the first 2 rows form the prototype and the other
        // 3 are removed.
        var unitSize = group.UnitSize > 0 ? Math.Min(group.UnitSize, chain.Count) : 1;
        var slots = chain.Take(unitSize).ToList();
        foreach (var extra in chain.Skip(unitSize)) extra.Remove();

        // With no items the prototype rows are removed as well.
        if (items.Count == 0)
        {
            foreach (var row in slots) row.Remove();
            return;
        }

        var instances = new List<List<A.TableRow>> { slots };
        var anchor = slots[^1];
        for (var item = 1; item < items.Count; item++)
        {
            var clone = new List<A.TableRow>(unitSize);
            foreach (var source in slots)
            {
                var copy = (A.TableRow)source.CloneNode(deep: true);
                // Each clone is inserted after the previous one, so the items keep their order in
                // the table.
                anchor.InsertAfterSelf(copy);
                anchor = copy;
                clone.Add(copy);
            }
            instances.Add(clone);
        }

        // Follows the same rule as slide instances: a field is replaced only in the first row of
        // the instance that contains its sample text.
        for (var i = 0; i < items.Count; i++)
            foreach (var field in group.Fields)
            {
                var value = items[i].Values.TryGetValue(field.Name, out var v) ? v : null;
                var text = string.IsNullOrWhiteSpace(value) ? BlankMarker : value;
                foreach (var row in instances[i])
                    if (ReplaceMultiline(row, field.Find, text)) break;
            }
    }

    /// <summary>Substitui pelo valor; '\n' vira parágrafo(s) clonados do alvo. Retorna false se o texto de exemplo não existir no escopo.</summary>
    private static bool ReplaceMultiline(OpenXmlElement scope, string find, string value)
    {
        // For "Rua A\r\nApto 2" the lines are "Rua A" and "Apto 2". The first replaces the sample
        // text in place, and the second becomes a cloned paragraph after it.
        var lines = value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // Parágrafo do trecho substituído é clone-protótipo: cadeia abaixo preserva formatação. Ele é
        // achado pelo texto de exemplo antes da troca (a 1ª linha pode ser vazia ou repetir outra).
        var proto = lines.Length > 1 ? ParagraphsOf(scope).FirstOrDefault(p => p.InnerText.Contains(find, StringComparison.Ordinal)) : null;
        // If the sample text is missing, returns false without adding any paragraphs.
        if (!ReplaceInScope(scope, find, lines[0])) return false;
        if (lines.Length > 1)
        {
            // Each new paragraph is inserted after the previous one, so the lines keep their
            // order.
            OpenXmlElement after = proto ?? scope;
            // When no paragraph containing the sample text can be found, the extra lines are
            // dropped.
            for (var i = 1; i < lines.Length && proto is not null; i++)
            {
                // The clone keeps the prototype's paragraph and run properties. Only its text is
                // replaced.
                var clone = (A.Paragraph)proto.CloneNode(deep: true);
                SetParagraphText(clone, lines[i]);
                after.InsertAfterSelf(clone);
                after = clone;
            }
        }
        return true;
    }

    /// <summary>Substitui no texto concatenado do escopo, preservando os runs ao redor (14-A: estilo do modelo).</summary>
    private static bool ReplaceInScope(OpenXmlElement scope, string find, string value)
    {
        // An empty sample text never matches, so the scope is left unchanged.
        if (find.Length == 0) return false;
        // Only the first paragraph containing the sample text is changed, and only the first
        // occurrence within it. A match spanning two paragraphs is never found.
        foreach (var paragraph in ParagraphsOf(scope))
        {
            var texts = paragraph.Descendants<A.Text>().ToList();
            if (texts.Count == 0) continue;
            // Records each text element with its start and end offsets in the paragraph's joined
            // text.
            var ranges = new List<(A.Text Text, int Start, int End)>();
            var position = 0;
            foreach (var t in texts)
            {
                ranges.Add((t, position, position + t.Text!.Length));
                position += t.Text.Length;
            }
            var full = string.Concat(texts.Select(t => t.Text));
            var matchStart = full.IndexOf(find, StringComparison.Ordinal);
            if (matchStart < 0) continue;
            var matchEnd = matchStart + find.Length;
            var firstReplaced = true;
            foreach (var (text, start, end) in ranges)
            {
                // Take runs "Cliente: " (0–9), "XX" (9–11) and "YY" (11–13) with sample "XXYY":
                // the match spans 9–13. The first run is untouched, "XX" becomes the value and
                // "YY" becomes empty. The value therefore takes the formatting of the run where
                // the match starts.
                if (end <= matchStart || start >= matchEnd) continue;
                var raw = text.Text!;
                var keepAt = Math.Max(0, matchStart - start);
                var skipTo = Math.Clamp(matchEnd - start, 0, raw.Length);
                text.Text = raw[..keepAt] + (firstReplaced ? value : string.Empty) + raw[skipTo..];
                firstReplaced = false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// A paragraph scope yields itself, because Descendants does not include the element itself.
    /// </summary>
    private static IEnumerable<A.Paragraph> ParagraphsOf(OpenXmlElement scope) =>
        scope is A.Paragraph p ? new[] { p } : scope.Descendants<A.Paragraph>();

    /// <summary>
    /// Puts the line into the first text element and empties the rest. A paragraph with no text
    /// gets a new run without run properties.
    /// </summary>
    private static void SetParagraphText(A.Paragraph p, string text)
    {
        var texts = p.Descendants<A.Text>().ToList();
        if (texts.Count == 0)
        {
            p.AppendChild(new A.Run(new A.Text(text)));
            return;
        }
        texts[0].Text = text;
        foreach (var extra in texts.Skip(1)) extra.Text = string.Empty;
    }

    /// <summary>A.10 — troca o blip da vaga pela foto e ajusta o crop para preencher o frame sem deformar (center-crop).</summary>
    private static void SwapImage(SlidePart slide, P.Picture pic, string imagePath)
    {
        // Só PNG e JPEG são aceitos; outros formatos deixam o placeholder como está.
        var partType = Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".png" => (PartTypeInfo?)ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            _ => null,                       // sem parte para GIF/BMP/etc.
        };
        // Only the first blip in the picture is replaced.
        var blip = pic.Descendants<A.Blip>().FirstOrDefault();
        // An unsupported extension, a missing blip or a missing file leaves the placeholder as it
        // was.
        if (partType is not { } vt || blip is null || !File.Exists(imagePath)) return;
        var part = slide.AddImagePart(vt);
        using (var input = File.OpenRead(imagePath))
            part.FeedData(input);
        // The blip now points at the new image part through its relationship id on the slide.
        blip.Embed = slide.GetIdOfPart(part);
        ApplyCenterCrop(pic, blip, imagePath);
    }

    /// <summary>Recorta a imagem ao centro (a:srcRect em 1/100000) quando a proporção difere da do frame.</summary>
    private static void ApplyCenterCrop(P.Picture pic, A.Blip blip, string imagePath)
    {
        var extents = pic.ShapeProperties?.Transform2D?.Extents;
        // Without frame extents on the picture the crop is skipped.
        if (extents?.Cx?.Value is not { } frameWidth || extents.Cy?.Value is not { } frameHeight) return;
        if (frameWidth <= 0 || frameHeight <= 0
            || !ImageDimensions.TryRead(imagePath, out var imageWidth, out var imageHeight)
            || imageWidth <= 0 || imageHeight <= 0
            || blip.Parent is not P.BlipFill blipFill) return;
        var frameRatio = (double)frameWidth / frameHeight;
        var imageRatio = (double)imageWidth / imageHeight;
        // Ratios within 0.01 of each other are left uncropped.
        if (Math.Abs(imageRatio - frameRatio) < 0.01) return;
        // Any existing crop is removed first, so crops never stack.
        blipFill.RemoveAllChildren<A.SourceRectangle>();
        var rectangle = new A.SourceRectangle();
        if (imageRatio > frameRatio)
        {
            // A 2:1 image in a 4:3 frame gives (1 − 1.333/2)/2 × 100000 ≈ 16667, so about 16.7% is
            // cut from each side.
            var crop = (int)Math.Round((1 - frameRatio / imageRatio) / 2 * 100000);
            rectangle.Left = crop;
            rectangle.Right = crop;
        }
        else
        {
            // A 4:3 image in a 16:9 frame gives (1 − 0.75)/2 × 100000 = 12500, so 12.5% is cut
            // from the top and the bottom.
            var crop = (int)Math.Round((1 - imageRatio / frameRatio) / 2 * 100000);
            rectangle.Top = crop;
            rectangle.Bottom = crop;
        }
        // The source rectangle is placed directly after the blip, the position DrawingML requires
        // inside blipFill.
        blipFill.InsertAfter(rectangle, blip);
    }

    /// <summary>Nota de pendentes injetada em caixa de texto no slide final.</summary>
    private static void AppendPendingNote(PresentationPart pp, IReadOnlyList<string> pendentes)
    {
        // The slides are re-read here, so the note lands on the last slide after all clones and
        // removals.
        var slides = PptxStructureIndexer.OrderedSlides(pp);
        if (slides.Count == 0) return;
        var shapeTree = slides[^1].Slide?.CommonSlideData?.ShapeTree;
        if (shapeTree is null) return;
        // The shape id is one more than the largest id on the slide: ids 1, 2 and 5 give 6. A
        // slide with no ids gives 2.
        var nextId = shapeTree.Descendants<P.NonVisualDrawingProperties>()
            .Select(n => n.Id?.Value ?? 0U).DefaultIfEmpty(1U).Max() + 1;
        var text = "Observação — campos pendentes (sem dado nos insumos): " + string.Join(", ", pendentes) + ".";
        // Sizes are in EMU (914400 per inch): the box sits 0.5 in from the left and 6.75 in from
        // the top, and measures 9 in by 0.5 in.
        var shape = new P.Shape(
            new P.NonVisualShapeProperties(
                new P.NonVisualDrawingProperties { Id = nextId, Name = "Pendencias" },
                new P.NonVisualShapeDrawingProperties(),
                new P.ApplicationNonVisualDrawingProperties()),
            new P.ShapeProperties(
                new A.Transform2D(
                    new A.Offset { X = 457_200L, Y = 6_172_200L },
                    new A.Extents { Cx = 8_229_600L, Cy = 457_200L })),
            new P.TextBody(
                new A.BodyProperties(),
                new A.ListStyle(),
                new A.Paragraph(
                    new A.Run(new A.RunProperties { Language = "pt-BR" }, new A.Text(text)))));
        shapeTree.Append(shape);
    }

    private static OpenXmlElement? ResolveElement(IReadOnlyList<SlidePart> slides, string anchor)
    {
        var (index, element) = PptxStructureIndexer.SplitSlide(anchor);
        // A negative or out-of-range slide index gives null, and the element part is resolved
        // within the chosen slide.
        return index >= 0 && index < slides.Count ? PptxStructureIndexer.ResolveInSlide(slides[index], element) : null;
    }

    /// <summary>
    /// There is no range check here, so callers must pass an anchor whose slide index already
    /// resolved.
    /// </summary>
    private static SlidePart SlideOf(IReadOnlyList<SlidePart> slides, string anchor) =>
        slides[PptxStructureIndexer.SplitSlide(anchor).SlideIndex];

    private static string? SlideRangeText(IReadOnlyList<SlidePart> slides, FillGroup group)
    {
        var (start, _) = PptxStructureIndexer.SplitSlide(group.AnchorStart);
        var (end, _) = PptxStructureIndexer.SplitSlide(group.AnchorEnd);
        if (start < 0 || end < start || end >= slides.Count) return null;
        // Uses the same first-instance size as FillSlideGroup, so validation checks exactly the
        // slides that fill will keep.
        var count = group.UnitSize > 0 ? Math.Min(group.UnitSize, end - start + 1) : 1;
        return string.Concat(Enumerable.Range(start, count).Select(i => slides[i].Slide!.InnerText));
    }

    private static string? RowUnitText(IReadOnlyList<SlidePart> slides, FillGroup group)
    {
        // Returns the text of the start row only, or null when the anchor is not a table row.
        if (ResolveElement(slides, group.AnchorStart) is not A.TableRow first) return null;
        return first.InnerText;
    }
}
