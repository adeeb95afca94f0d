/*
 * Encodes and decodes a large-workplace placement request as a fixed little-endian byte layout.
 * The layout holds a version byte, the 16-byte cabin id, the revision, three cell coordinates, the
 * rotation and, in version 2, an upper flag. Decoding accepts the 38-byte version-1 form, which
 * always reads Upper as false, or the 39-byte version-2 form, and then validates the field values.
 */
using System;
using System.Buffers.Binary;

namespace GondolaCableCar;

internal static class LargeWorkplacePlacementWire
{
    internal const int Place = 7650;

    internal static byte[] Encode(LargeWorkplacePlacementRequest request)
    {
        // Byte layout: 0 is the version, 1–16 the Guid, 17–24 the revision, 25–36 the deck, X and
        // Z as int32, 37 the rotation and 38 the upper flag.
        var data = new byte[39];
        data[0] = 2;
        request.Cabin.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(17), request.Revision);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(25), request.Cell.Deck);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(29), request.Cell.X);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(33), request.Cell.Z);
        // If Rotation is wider than a byte, the checked cast throws OverflowException instead of
        // silently wrapping an out-of-range value.
        data[37] = checked((byte)request.Rotation);
        data[38] = request.Upper ? (byte)1 : (byte)0;
        return data;
    }

    internal static bool TryRead(byte[] bytes, out LargeWorkplacePlacementRequest request)
    {
        request = default;
        // The input passes if it matches either layout: 38 bytes with version 1, or 39 bytes with
        // version 2 and a flag byte of 0 or 1. A null array fails both tests, and a 39-byte
        // version-2 array with a flag of 2 is rejected.
        if ((bytes?.Length != 38 || bytes[0] != 1)
            && (bytes is not { Length: 39 } || bytes[0] != 2 || bytes[38] > 1))
            return false;
        request = new LargeWorkplacePlacementRequest(
            new Guid(bytes.AsSpan(1, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(17)),
            new LargeHouseCell(
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(25)),
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(29)),
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(33))),
            bytes[37],
            bytes.Length == 39 && bytes[38] == 1);
        // When this returns false, request is still filled with the decoded fields, so callers
        // must check the result before using it.
        return request.Cabin != Guid.Empty && request.Revision is >= 0 and < long.MaxValue
            && request.Rotation < 4 && LargeHouseLayout.CanPlace(request.Cell);
    }
}
