/*
 * Packs forge commands into fixed-layout little-endian byte messages and parses them back,
 * applying the same validity rules on both sides. The first 49 bytes hold the client address in
 * the form LargeWorkshopWire reads back. A 64-bit sequence follows at offset 49 and the action
 * byte at 57. Hit and Fix commands carry three more floats at 58, 62 and 66, so they take 70
 * bytes; every other action takes 58.
 */
using System;
using System.Buffers.Binary;
namespace GondolaCableCar;

internal static class LargeForgeWire
{
    internal const int Open = 7_630;
    internal const int Command = 7_631;
    internal const int State = 7_632;

    internal static byte[] Encode(LargeForgeCommand command)
    {
        // Negative sequences and long.MaxValue are refused here, and TryDecode refuses them too,
        // so every encoded command also decodes.
        if (command.Sequence < 0 || command.Sequence == long.MaxValue
            || !Enum.IsDefined(command.Action))
            throw new ArgumentException("Invalid forge command.");
        var hit = command.Action is LargeForgeAction.Hit or LargeForgeAction.Fix;
        if (hit && !ValidPoint(command.X, command.Y, command.Z))
            throw new ArgumentException("Invalid utility hit.");
        // Hit and Fix take 58 + 3 × 4 = 70 bytes. Other actions stop after the action byte at 57.
        var result = new byte[hit ? 70 : 58];
        LargeWorkshopWire.EncodeClose(command.Address).CopyTo(result, 0);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(49), command.Sequence);
        result[57] = (byte)command.Action;
        if (hit)
        {
            BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(58), command.X);
            BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(62), command.Y);
            BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(66), command.Z);
        }
        return result;
    }

    internal static bool TryDecode(byte[] bytes, out LargeForgeCommand command)
    {
        command = default;
        // The length check comes first, so the slices and reads below can never run past the end
        // of the array.
        if (bytes is null || bytes.Length is not 58 and not 70
            || !LargeWorkshopWire.TryClose(bytes[..49], out var address)) return false;
        var sequence = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(49));
        var action = (LargeForgeAction)bytes[57];
        if (sequence < 0 || sequence == long.MaxValue || !Enum.IsDefined(action)) return false;
        // A 58-byte message leaves the point at the cube centre (0.5, 0.5, 0.5). This applies even
        // to a 58-byte Hit or Fix, which decodes as a hit at the centre.
        var x = .5f;
        var y = .5f;
        var z = .5f;
        if (bytes.Length == 70)
        {
            // Only Hit and Fix may carry a point. A 70-byte message with any other action is
            // refused.
            if (action is not LargeForgeAction.Hit and not LargeForgeAction.Fix) return false;
            x = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(58));
            y = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(62));
            z = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(66));
            if (!ValidPoint(x, y, z)) return false;
        }
        command = new(address, sequence, action, x, y, z);
        return true;
    }

    /// <summary>
    /// Each coordinate must be finite and inside [0, 1] on every axis. NaN and infinities fail
    /// float.IsFinite before the range test is reached.
    /// </summary>
    private static bool ValidPoint(float x, float y, float z) =>
        float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)
        && x is >= 0 and <= 1 && y is >= 0 and <= 1 && z is >= 0 and <= 1;
}

internal readonly record struct LargeForgeCommand(
    LargeWorkshopClientAddress Address, long Sequence, LargeForgeAction Action,
    float X = .5f, float Y = .5f, float Z = .5f);
