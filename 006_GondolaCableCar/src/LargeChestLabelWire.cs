/*
 * Packs a chest label edit into a fixed binary layout and reads it back: a 16-byte cabin Guid, a
 * 16-byte module Guid, an 8-byte little-endian revision, a 4-byte little-endian float font size,
 * then UTF-8 text to the end. Encode throws for any command that TryRead would reject, and TryRead
 * returns false instead of throwing for malformed bytes.
 */
using System;
using System.Text;

namespace GondolaCableCar;

/// <summary>Serializable final state commanded by the owning sign block.</summary>
internal readonly record struct LargeChestLabelCommand(
    Guid Cabin,
    Guid Module,
    long Revision,
    string Text,
    float FontSize);

internal static class LargeChestLabelWire
{
    internal const int Edit = 7663;

    internal static byte[] Encode(LargeChestLabelCommand command)
    {
        if (command.Cabin == Guid.Empty || command.Module == Guid.Empty ||
            !LargeLabeledChest.Valid(command.Text, command.FontSize, command.Revision))
            throw new ArgumentException("Invalid mobile chest label.");
        // The strict encoder throws here on unpaired surrogates rather than replacing them.
        byte[] text = Utf8.GetBytes(command.Text);
        // Example: text "Tools" gives 44 + 5 = 49 bytes, with the text starting at offset 44.
        byte[] output = new byte[16 + 16 + 8 + 4 + text.Length];
        command.Cabin.TryWriteBytes(output);
        command.Module.TryWriteBytes(output.AsSpan(16));
        System.Buffers.Binary.BinaryPrimitives
            .WriteInt64LittleEndian(output.AsSpan(32), command.Revision);
        System.Buffers.Binary.BinaryPrimitives
            .WriteSingleLittleEndian(output.AsSpan(40), command.FontSize);
        text.CopyTo(output, 44);
        return output;
    }

    internal static bool TryRead(byte[] bytes, out LargeChestLabelCommand command)
    {
        command = default;
        // 44 bytes is a header with empty text; 4140 leaves 4096 text bytes, four for each of the
        // 1024 characters Valid allows.
        if (bytes is null || bytes.Length is < 44 or > 4140) return false;
        try
        {
            Guid cabin = new(bytes.AsSpan(0, 16));
            Guid module = new(bytes.AsSpan(16, 16));
            long revision = System.Buffers.Binary.BinaryPrimitives
                .ReadInt64LittleEndian(bytes.AsSpan(32));
            float size = System.Buffers.Binary.BinaryPrimitives
                .ReadSingleLittleEndian(bytes.AsSpan(40));
            // Invalid UTF-8 raises DecoderFallbackException, caught below, instead of producing
            // replacement characters.
            string text = Utf8.GetString(bytes.AsSpan(44));
            if (cabin == Guid.Empty || module == Guid.Empty ||
                !LargeLabeledChest.Valid(text, size, revision))
                return false;
            command = new(cabin, module, revision, text, size);
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// No byte-order mark, and invalid bytes throw.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
}
