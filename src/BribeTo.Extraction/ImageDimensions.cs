/*
 * Reads the whole file, then tries PNG and JPEG in turn. A PNG's dimensions come from fixed IHDR
 * offsets. A JPEG is scanned marker by marker up to the first start-of-frame segment. Unrecognized
 * data, non-positive sizes and IO or access errors all return false with zeros.
 */
using System.Buffers.Binary;

namespace BribeTo.Extraction;

/// <summary>Lê largura e altura em pixels do cabeçalho de um PNG (IHDR) ou JPEG (SOFn).</summary>
internal static class ImageDimensions
{
    public static bool TryRead(string path, out int width, out int height)
    {
        width = height = 0;
        try
        {
            var data = File.ReadAllBytes(path);
            // Needs at least 24 bytes: the 8-byte signature, a 4-byte length and the 4-byte IHDR
            // type put the width at offset 16 and the height at offset 20.
            if (data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
                height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
                return width > 0 && height > 0;
            }
            // A JPEG must start with the SOI marker FF D8.
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            var i = 2;
            // Keeps i+8 inside the array so the frame-size reads below stay in bounds.
            while (i + 9 < data.Length)
            {
                // Bytes that are not a marker prefix are skipped one at a time.
                if (data[i] != 0xFF) { i++; continue; }
                var marker = data[i + 1];
                // SOF0..SOF15, exceto DHT (C4), JPG (C8) e DAC (CC).
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    // In a frame segment, the height follows the marker (2 bytes), the length (2)
                    // and the precision (1) at i+5, and the width comes at i+7.
                    height = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5));
                    width = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7));
                    return width > 0 && height > 0;
                }
                // SOI, TEM and RST0–7 carry no length and are skipped as 2 bytes. A 0xFF fill byte
                // advances by 1.
                if (marker is 0xD8 or 0x01 or >= 0xD0 and <= 0xD7 or 0xFF) { i += marker == 0xFF ? 1 : 2; continue; }
                // The length field counts its own 2 bytes. Example: at i=2 with length 16, the
                // next marker is at i=20.
                i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2));
            }
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
