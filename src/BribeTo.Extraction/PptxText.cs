/*
 * Opens a PPTX read-only and walks its slides in presentation order, following each slide id's
 * relationship to its slide part and appending every non-blank DrawingML paragraph as its own
 * line. The final newline is trimmed, and an empty string is returned when the presentation has no
 * slide list.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace BribeTo.Extraction;

/// <summary>Extrai texto dos slides de um PPTX, slide a slide.</summary>
internal static class PptxText
{
    public static string Extract(string path)
    {
        using var doc = PresentationDocument.Open(path, false);
        var presentationPart = doc.PresentationPart;
        if (presentationPart?.Presentation?.SlideIdList == null)
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var slideId in presentationPart.Presentation.SlideIdList.Elements<SlideId>())
        {
            var relationshipId = slideId.RelationshipId?.Value;
            if (relationshipId == null)
            {
                continue;
            }

            // Ids whose relationship is missing, or that point to a part that is not a slide, are
            // skipped rather than thrown on.
            if (!presentationPart.TryGetPartById(relationshipId, out var part) || part is not SlidePart slidePart)
            {
                continue;
            }

            foreach (var paragraph in slidePart.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
            {
                var text = paragraph.InnerText;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sb.AppendLine(text);
                }
            }
        }

        return sb.ToString().TrimEnd();
    }
}
