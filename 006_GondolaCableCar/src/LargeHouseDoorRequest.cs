using System;
using System.Buffers.Binary;

namespace GondolaCableCar;

/// <summary>
/// Fixed twenty-six byte action: a version, the cabin, the operator-visible
/// door, and the last decoded world-loop revision.  Unlike deck controls it
/// does not contain a target and therefore cannot initiate or arm a ramp.
/// The server accepts an action only if the revision still matches, so a
/// mistimed press is quietly ignored rather than retracting a leaf that has
/// not definitely closed.
/// </summary>
internal readonly record struct LargeHouseDoorRequest(
    Guid Cabin, LargeHouseDoor Door, long Revision);

internal static class LargeHouseDoorWire
{
    internal const int Toggle = 7653;

    /// <summary>
    /// Layout: byte 0 version 1, bytes 1-16 the cabin, byte 17 the door, bytes 18-25 the revision,
    /// little-endian.
    /// </summary>
    internal static byte[] Encode(LargeHouseDoorRequest request)
    {
        byte[] bytes = new byte[26];
        bytes[0] = 1;
        request.Cabin.TryWriteBytes(bytes.AsSpan(1, 16));
        bytes[17] = (byte)request.Door;
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(18), request.Revision);
        return bytes;
    }

    internal static bool TryRead(byte[] bytes, out LargeHouseDoorRequest request)
    {
        request = default;
        // A door byte above 10 is rejected, keeping the cast below within the eleven leaves that
        // Index and TryDoor map.
        if (bytes is null or { Length: not 26 } || bytes[0] != 1 || bytes[17] > 10)
        {
            return false;
        }
        request = new(new(bytes.AsSpan(1, 16)), (LargeHouseDoor)bytes[17],
            BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(18)));
        // As with the control request, an empty cabin and a revision outside 0..long.MaxValue-1
        // are refused.
        return request.Cabin != Guid.Empty && request.Revision is >= 0 and < long.MaxValue;
    }
}
