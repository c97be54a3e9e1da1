using System.IO;

namespace BribeTo.Extraction;

/// <summary>
/// Mapa de imagens fornecidas, por nome (com e sem extensão), para os motores de modelo.
/// </summary>
internal static class DocImages
{
    public static Dictionary<string, string> Map(IReadOnlyList<string>? images)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (images is null)
            return map;

        foreach (var imagePath in images)
        {
            if (!File.Exists(imagePath))
                continue;

            // Each image is keyed with and without its extension, ignoring case; TryAdd keeps the
            // first path, so earlier images win name clashes.
            map.TryAdd(Path.GetFileName(imagePath), imagePath);
            map.TryAdd(Path.GetFileNameWithoutExtension(imagePath), imagePath);
        }

        return map;
    }
}
