using System;
using System.Buffers.Binary;

namespace GondolaCableCar;

/// <summary>
/// Fixed twenty-five byte action for wheel five in the shared control stack:
/// a version, the cabin, and its last decoded world-loop revision. Like the
/// hall console it carries no ramp or exterior destination, so it cannot be
/// converted into a launch request. The server applies an action only when
/// the revision still matches; a mistimed press is quietly ignored, never a
/// failure sound.
/// </summary>
internal readonly record struct LargeCabinControlRequest(
    Guid Cabin, long Revision);

internal static class LargeCabinControlWire
{
    /// <summary>
    /// The next control-stack index after the hall menu's 7655.
    /// </summary>
    internal const int Toggle = 7656;

    /// <summary>
    /// Layout: byte 0 version 1, bytes 1-16 the cabin Guid, bytes 17-24 the revision as
    /// little-endian Int64.
    /// </summary>
    internal static byte[] Encode(LargeCabinControlRequest request)
    {
        byte[] bytes = new byte[25];
        bytes[0] = 1;
        request.Cabin.TryWriteBytes(bytes.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(17), request.Revision);
        return bytes;
    }

    internal static bool TryRead(byte[] bytes, out LargeCabinControlRequest request)
    {
        request = default;
        // Length is checked before byte 0 is read, so an empty array returns false instead of
        // throwing.
        if (bytes is null or { Length: not 25 } || bytes[0] != 1)
        {
            return false;
        }
        request = new(
            new Guid(bytes.AsSpan(1, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(17)));
        // An empty cabin, a negative revision or long.MaxValue rejects the request even though its
        // bytes decode.
        return request.Cabin != Guid.Empty
            && request.Revision is >= 0L and < long.MaxValue;
    }
}
