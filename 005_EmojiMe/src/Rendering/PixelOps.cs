/*
 * Swaps bytes 0 and 2 of every 4-byte pixel in place, exchanging red and blue.
 */
namespace EmojiMe.Rendering;

internal static class PixelOps
{
    public static void SwapRedBlue(byte[] pixels)
    {
        for (int i = 0; i < pixels.Length - 2; i += 4)
        {
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        }
    }
}
