/*
 * Converts a LargeToolRackRequest to and from a fixed 50-byte array at the offsets given in the
 * summary. TryRead returns a request only when the length, the version byte and the slot byte are
 * valid, neither identity is empty, and neither revision is negative or long.MaxValue.
 */
using System;
using System.Buffers.Binary;

namespace GondolaCableCar;

internal readonly record struct LargeToolRackRequest(
    Guid Cabin,
    Guid Module,
    long Layout,
    long Revision,
    int Slot = 0);

/// <summary>
/// Exactly 50 bytes: version; cabin identity; module identity; layout and
/// placed-state revisions as signed little-endian long integers; selected
/// slot plus one (0 picks the first free slot).
/// </summary>
internal static class LargeToolRackWire
{
    internal const int Transfer = 7657;
    internal static byte[] Encode(LargeToolRackRequest request)
    {
        var data = new byte[50];
        data[0] = 1;
        request.Cabin.TryWriteBytes(data.AsSpan(1, 16));
        request.Module.TryWriteBytes(data.AsSpan(17, 16));
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(33), request.Layout);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(41), request.Revision);
        // Shifting by one makes slot -1 encode as 0; slots 0 to 2 encode as 1 to 3.
        data[49] = (byte)(request.Slot + 1);
        return data;
    }

    internal static bool TryRead(
        byte[] bytes,
        out LargeToolRackRequest request)
    {
        request = default;
        // A slot byte above 3 is rejected, so every decoded slot lies between -1 and 2.
        if (bytes == null || bytes.Length != 50 ||
            bytes[0] != 1 || bytes[49] > 3)
        {
            return false;
        }
        request = new LargeToolRackRequest(
            new Guid(bytes.AsSpan(1, 16)),
            new Guid(bytes.AsSpan(17, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(33)),
            BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(41)),
            bytes[49] - 1);
        return request.Cabin != Guid.Empty &&
               request.Module != Guid.Empty &&
               request.Layout >= 0 && request.Layout < long.MaxValue &&
               request.Revision >= 0 && request.Revision < long.MaxValue;
    }
}
