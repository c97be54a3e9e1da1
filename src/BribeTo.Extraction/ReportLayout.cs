using System.Text.RegularExpressions;

namespace BribeTo.Extraction;

public abstract record ReportBlock;
public sealed record TextBlock(string Text) : ReportBlock;
public sealed record ImageBlock(string Path) : ReportBlock;

/// <summary>
/// Resolve, de forma determinística, como um passo de extração intercala TEXTO e IMAGENS.
/// Uma linha que é um marcador de imagem (<c>[[img:nome]]</c>, ou o nome do arquivo da
/// imagem sozinho na linha) vira <see cref="ImageBlock"/>; todo o resto vira
/// <see cref="TextBlock"/>, preservando a ordem original. Imagens sem marcador ficam em
/// <see cref="UnreferencedImages"/> (anexadas ao final, nunca descartadas).
/// </summary>
public sealed record ReportLayout(
    IReadOnlyList<ReportBlock> Blocks,
    IReadOnlyList<string> UnreferencedImages)
{
    /// <summary>
    /// Matches a whole line such as "[[ img : foto.png ]]", tolerating spaces and any case; the
    /// lazy group keeps trailing spaces out of the name.
    /// </summary>
    private static readonly Regex MarkerRegex = new(
        @"^\s*\[\[\s*img\s*:\s*(?<name>.+?)\s*\]\]\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static ReportLayout Build(string content, IReadOnlyList<string> images)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Each existing image is registered under its file name and its name without extension,
        // both case-insensitive, so "foto.png" and "FOTO" resolve to the same path.
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (images != null)
        {
            foreach (var img in images)
            {
                // Missing files are ignored here and again when collecting leftovers, so they
                // never reach either list.
                if (!System.IO.File.Exists(img))
                {
                    continue;
                }

                var fileName = System.IO.Path.GetFileName(img);
                // TryAdd keeps the first image for a repeated name; later duplicates can still
                // appear only as unreferenced images.
                byName.TryAdd(fileName, img);
                byName.TryAdd(System.IO.Path.GetFileNameWithoutExtension(img), img);
            }
        }

        var blocks = new List<ReportBlock>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // CRLF is normalised first so a marker line never ends with a stray carriage return that
        // would break the exact match.
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

        foreach (var line in lines)
        {
            if (TryResolveImage(line, byName, out var path))
            {
                blocks.Add(new ImageBlock(path));
                // An image referenced several times produces several blocks but counts once as
                // used.
                used.Add(path);
            }
            else
            {
                blocks.Add(new TextBlock(line));
            }
        }

        var extra = new List<string>();
        if (images != null)
        {
            // Leftovers keep the order of the input list.
            foreach (var img in images)
            {
                if (System.IO.File.Exists(img) && !used.Contains(img))
                {
                    extra.Add(img);
                }
            }
        }

        return new ReportLayout(blocks, extra);
    }

    private static bool TryResolveImage(string line, Dictionary<string, string> byName, out string path)
    {
        path = string.Empty;
        // With no usable images every line stays text, even one that looks like a marker.
        if (byName.Count == 0)
        {
            return false;
        }

        string referenced;
        var match = MarkerRegex.Match(line);
        if (match.Success)
        {
            referenced = match.Groups["name"].Value.Trim();
        }
        else
        {
            // Without a marker, a line equal to an image's name after trimming is treated as that
            // image.
            referenced = line.Trim();
        }

        if (byName.TryGetValue(referenced, out var found))
        {
            path = found;
            return true;
        }

        return false;
    }
}
