using BribeTo.Domain.Documents;

namespace BribeTo.Extraction;

public sealed partial class DocxModelReader
{
    /// <summary>True when the template set any default worth sending to the AI.</summary>
    private static bool Meaningful(DocDefaults d) =>
        d.Font is not null || d.SizePt is not null || d.SpaceAfterPt is not null || d.LineSpacing is not null
        || d.PageSize is not null || d.MarginTopCm is not null || d.MarginRightCm is not null
        || d.MarginBottomCm is not null || d.MarginLeftCm is not null;
}
