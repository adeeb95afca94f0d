/*
 * Serialises anvil commands from client to server and state replies back, using binary layouts
 * that start with a format byte of 1. Requests have a fixed size and go through the same Valid
 * rules on both encode and decode. A malformed command therefore throws when sent and is dropped
 * when received. Replies carry a length-prefixed serialized TreeAttribute capped at 1 MiB.
 * TryReply refuses any bytes it cannot account for exactly.
 */
namespace GondolaCableCar;

using System;
using System.IO;
using System.Text;
using Vintagestory.API.Datastructures;

internal static class LargeAnvilWire
{
    internal const int Command = 7620, State = 7621;
    /// <summary>
    /// 1 format byte + two 16-byte Guids + 8-byte revision + 1-byte action + four 4-byte ints = 58.
    /// </summary>
    private const int RequestSize = 58;

    internal static byte[] Encode(LargeAnvilRequest request)
    {
        if (!Valid(request)) throw new ArgumentException("Invalid anvil command.");
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((byte)1);
            writer.Write(request.Cabin.ToByteArray());
            writer.Write(request.Module.ToByteArray());
            writer.Write(request.Revision);
            writer.Write((byte)request.Action);
            writer.Write(request.X);
            writer.Write(request.Y);
            writer.Write(request.Z);
            writer.Write(request.Recipe);
        }
        return stream.ToArray();
    }
    internal static bool TryDecode(byte[] bytes, out LargeAnvilRequest request)
    {
        request = default;
        if (bytes == null || bytes.Length != RequestSize || bytes[0] != 1) return false;
        using var reader = new BinaryReader(new MemoryStream(bytes, false));
        reader.ReadByte();
        var decoded = new LargeAnvilRequest(
            new Guid(reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)),
            reader.ReadInt64(), (LargeAnvilAction)reader.ReadByte(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        if (!Valid(decoded)) return false;
        request = decoded;
        return true;
    }
    /// <summary>
    /// Strike needs coordinates inside the 16 by 6 by 16 grid and recipe 0, and the uint casts also
    /// reject negatives. SelectRecipe needs zero coordinates and a non-negative recipe id. Every
    /// other action needs zero coordinates, and ToolMode carries its mode, 0 to 5, in the Recipe
    /// field.
    /// </summary>
    private static bool Valid(LargeAnvilRequest r) =>
        r.Cabin != Guid.Empty && r.Module != Guid.Empty && r.Revision >= 0 &&
            r.Revision < long.MaxValue && Enum.IsDefined(r.Action) &&
        (r.Action == LargeAnvilAction.Strike ? (uint)r.X < 16 && (uint)r.Y < 6 &&
            (uint)r.Z < 16 && r.Recipe == 0 :
        r.Action == LargeAnvilAction.SelectRecipe ? r.X == 0 && r.Y == 0 && r.Z == 0 && r.Recipe >= 0 :
        r.X == 0 && r.Y == 0 && r.Z == 0 && (r.Action == LargeAnvilAction.ToolMode
            ? (uint)r.Recipe < 6 : r.Recipe == 0));
    internal static byte[] EncodeReply(LargeAnvilReply reply)
    {
        if (reply.Cabin == Guid.Empty || reply.Module == Guid.Empty || reply.Revision < 0)
        {
            throw new ArgumentException("Invalid anvil state.");
        }
        using var attributes = new MemoryStream();
        // The writer leaves the stream open so its length can be checked and copied after the
        // writer is disposed.
        using (var writer = new BinaryWriter(attributes, Encoding.UTF8, true))
        {
            reply.State.ToBytes(writer);
        }
        if (attributes.Length > 1048576)
        {
            throw new ArgumentException("Anvil state is too large.");
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((byte)1);
            writer.Write(reply.Cabin.ToByteArray());
            writer.Write(reply.Module.ToByteArray());
            writer.Write(reply.Revision);
            writer.Write(reply.Accepted);
            // The header before this payload is 1 + 16 + 16 + 8 + 1 + 4 = 46 bytes, which TryReply
            // relies on.
            writer.Write((int)attributes.Length);
            writer.Write(attributes.ToArray());
        }
        return stream.ToArray();
    }
    internal static bool TryReply(byte[] bytes, out LargeAnvilReply reply)
    {
        reply = null;
        // Allows the 46-byte header plus between 1 byte and 1 MiB of state, matching the limit in
        // EncodeReply.
        if (bytes == null || bytes.Length < 1 + 16 + 16 + 8 + 1 + 4 + 1 ||
            bytes.Length > 1 + 16 + 16 + 8 + 1 + 4 + 1048576 ||
            bytes[0] != 1)
        {
            return false;
        }
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes, false));
            reader.ReadByte();
            Guid cabin = new(reader.ReadBytes(16));
            Guid module = new(reader.ReadBytes(16));
            long revision = reader.ReadInt64();
            byte accepted = reader.ReadByte();
            int length = reader.ReadInt32();
            // The stored length must equal exactly what follows the header, and the accepted byte
            // must be the 0 or 1 that BinaryWriter writes for a bool.
            if (cabin == Guid.Empty || module == Guid.Empty || revision < 0 ||
                accepted > 1 || length != bytes.Length - 46)
            {
                return false;
            }
            var attributes = new TreeAttribute();
            attributes.FromBytes(reader);
            // Trailing bytes after the tree mean the payload does not match its length, so the
            // reply is refused.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                return false;
            }
            reply = new LargeAnvilReply(cabin, module, revision, accepted != 0, attributes);
            return true;
        }
        catch (Exception exception) when (exception is not
            (OutOfMemoryException or StackOverflowException))
        {
            return false;
        }
    }
}

internal sealed record LargeAnvilReply(Guid Cabin, Guid Module,
    long Revision, bool Accepted, TreeAttribute State);
