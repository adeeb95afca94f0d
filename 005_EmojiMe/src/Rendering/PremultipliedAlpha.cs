/*
 * Multiplies each pixel's color channels by its alpha in place, reading the buffer as 32-bit
 * values with alpha in the top byte.
 */
using System.Runtime.InteropServices;

namespace EmojiMe.Rendering;

internal static class PremultipliedAlpha
{
    public static void Convert(byte[] pixelData)
    {
        Span<uint> pixels = MemoryMarshal.Cast<byte, uint>(pixelData.AsSpan());

        for (int i = 0; i < pixels.Length; i++)
        {
            uint packed = pixels[i];
            uint alpha = packed >> 24;

            // Opaque pixels are left unchanged, and fully transparent pixels become all zero.
            if (alpha == 255u) continue;
            if (alpha == 0u)
            {
                pixels[i] = 0u;
                continue;
            }

            uint b = packed & 0xFF;
            uint g = (packed >> 8) & 0xFF;
            uint r = (packed >> 16) & 0xFF;

            // Rounds to the nearest value: alpha 128 and a channel value of 255 give (32640 + 127)
            // / 255 = 128.
            b = (b * alpha + 127u) / 255u;
            g = (g * alpha + 127u) / 255u;
            r = (r * alpha + 127u) / 255u;

            pixels[i] = b | (g << 8) | (r << 16) | (alpha << 24);
        }
    }
}
