/*
 * Serializes and parses the binary payloads of mobile workshop messages: open requests, open
 * replies carrying a workshop snapshot, client commands, close notices, inventory snapshots and
 * progress updates. Each Encode method writes a leading version byte and then fixed-size GUIDs and
 * fields through a BinaryWriter. Its Try counterpart checks the length bounds and the version
 * byte, reads the fields back in the same order, and returns false on malformed input instead of
 * throwing. Tree attributes travel as an Int32 length prefix followed by their own bytes, capped
 * at 1 MiB. Every identity GUID must be non-empty on both the writing and the reading side.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    // Opaque custom packet bytes for mobile workshop messages.
    internal static class LargeWorkshopWire
    {
        /// <summary>
        /// Message type identifiers, one for each payload kind handled below; none of them is
        /// written into the payload bytes.
        /// </summary>
        internal const int Open = 7600, Command = 7601, Close = 7602, Opened = 7610, Inventory = 7611, Progress = 7612;
        /// <summary>
        /// Written as the first byte of every payload; each decoder rejects any other leading byte.
        /// </summary>
        private const byte Version = 1;
        /// <summary>
        /// An address is three 16-byte GUIDs (cabin, module, session). The reply cap allows 2 MiB
        /// for the two trees plus 1 KiB for the fixed fields.
        /// </summary>
        private const int AddressBytes = 48, MaximumReplyBytes = 2 * 1024 * 1024 + 1024;

        internal static byte[] EncodeProgress(LargeWorkshopProgress progress)
        {
            // Negative revisions are refused here because TryProgress rejects them.
            if (progress.Revision < 0) throw new ArgumentException("Invalid workplace progress revision.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Layout: version byte, 48-byte address, Int64 revision, then the length-prefixed
                // tree.
                writer.Write(Version);
                WriteAddress(writer, progress.Address);
                writer.Write(progress.Revision);
                WriteTree(writer, progress.Values);
                return stream.ToArray();
            }
        }

        internal static bool TryProgress(byte[] bytes, out LargeWorkshopProgress progress)
        {
            progress = null;
            // The minimum is version, address, revision, tree length prefix and at least one tree
            // byte: 1 + 48 + 8 + 4 + 1 = 62. The maximum leaves room for a full 1 MiB tree.
            if (bytes == null || bytes.Length < 1 + AddressBytes + 8 + 4 + 1 || bytes.Length > 1048576 + 1 + AddressBytes + 8 + 4 || bytes[0] != Version) return false;
            // Reading past the end, a bad GUID or a bad tree size raises an exception. Every
            // exception except out-of-memory and stack overflow becomes a false result.
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
                {
                    // Skips the version byte, which was already checked above.
                    reader.ReadByte();
                    LargeWorkshopClientAddress address;
                    if (!ReadAddress(reader, out address)) return false;
                    long revision = reader.ReadInt64();
                    if (revision < 0) return false;
                    var values = ReadTree(reader);
                    // Any bytes left after the tree make the whole payload invalid.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) return false;
                    progress = new LargeWorkshopProgress(address, revision, values);
                    return true;
                }
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException) && !(exception is StackOverflowException)) { return false; }
        }

        internal static byte[] EncodeReply(LargeWorkshopOpenReply reply)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Version);
                WriteGuid(writer, reply.Request);
                // The status is written before validation; an invalid reply throws, so the partial
                // stream is never returned.
                writer.Write((byte)reply.Status);
                // A snapshot must accompany Opened, and no other status may carry one.
                if (!Enum.IsDefined(typeof(LargeWorkshopOpenStatus), reply.Status) ||
                    (reply.Status == LargeWorkshopOpenStatus.Opened) != (reply.Snapshot != null))
                    throw new ArgumentException("Invalid workplace opening response.");
                var snapshot = reply.Snapshot;
                if (snapshot != null)
                {
                    // The snapshot's cabin, module and session are packed as the same 48-byte
                    // address that the other messages use.
                    WriteAddress(writer, new LargeWorkshopClientAddress(snapshot.Cabin, snapshot.Module, snapshot.Session));
                    writer.Write((int)snapshot.Kind);
                    writer.Write(snapshot.InventoryId);
                    // The cell travels as three Int32 values (deck, X, Z), which TryReply reads
                    // back in that order.
                    writer.Write(reply.Cell.Deck);
                    writer.Write(reply.Cell.X);
                    writer.Write(reply.Cell.Z);
                    WriteTree(writer, snapshot.State);
                    WriteTree(writer, snapshot.DialogValues);
                }
                // Checked after writing because the tree sizes are only known once serialized;
                // WriteTree also caps each tree alone at 1 MiB.
                if (stream.Length > MaximumReplyBytes) throw new ArgumentException("Workplace opening response is too large.");
                return stream.ToArray();
            }
        }

        internal static bool TryReply(byte[] bytes, out LargeWorkshopOpenReply reply)
        {
            reply = null;
            // The smallest reply is version, request GUID and status (1 + 16 + 1 = 18 bytes),
            // which is a complete reply for any status other than Opened.
            if (bytes == null || bytes.Length < 1 + 16 + 1 || bytes.Length > MaximumReplyBytes || bytes[0] != Version) return false;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
                {
                    reader.ReadByte();
                    // A short read yields fewer than 16 bytes, which the Guid constructor rejects
                    // with an exception that the catch below turns into false.
                    Guid request = new Guid(reader.ReadBytes(16));
                    var status = (LargeWorkshopOpenStatus)reader.ReadByte();
                    if (request == Guid.Empty || !Enum.IsDefined(typeof(LargeWorkshopOpenStatus), status)) return false;
                    LargeWorkshopOpenSnapshot snapshot = null;
                    LargeHouseCell cell = default(LargeHouseCell);
                    if (status == LargeWorkshopOpenStatus.Opened)
                    {
                        LargeWorkshopClientAddress address;
                        if (!ReadAddress(reader, out address)) return false;
                        var kind = (LargeHouseModuleKind)reader.ReadInt32();
                        // Only the workshop kinds listed here are accepted; any other Int32 value
                        // fails the parse.
                        switch (kind)
                        {
                            case LargeHouseModuleKind.Container:
                            case LargeHouseModuleKind.Anvil:
                            case LargeHouseModuleKind.Forge:
                            case LargeHouseModuleKind.Firepit:
                            case LargeHouseModuleKind.Bloomery:
                            case LargeHouseModuleKind.Quern:
                            case LargeHouseModuleKind.Oven:
                            case LargeHouseModuleKind.MoldRack:
                            case LargeHouseModuleKind.ToolMold:
                            case LargeHouseModuleKind.IngotMold:
                            case LargeHouseModuleKind.CableExtruder: break;
                            default: return false;
                        }
                        string inventoryId = reader.ReadString();
                        // The inventory id must equal the id rebuilt from the address: the
                        // gccworkplace- prefix, the cabin GUID as 32 hex digits without hyphens, a
                        // slash, then the module GUID in the same format.
                        if (inventoryId != "gccworkplace-" + address.Cabin.ToString("N") + "/" + address.Module.ToString("N")) return false;
                        cell = new LargeHouseCell(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                        // The cell must be furnishable under either the current layout rules or
                        // the legacy ones.
                        if (!LargeHouseLayout.CanFurnish(cell) && !LargeHouseLayout.LegacyCanFurnish(cell)) return false;
                        // Arguments are evaluated left to right, so the state tree is read before
                        // the dialog-values tree, matching the write order.
                        snapshot = new LargeWorkshopOpenSnapshot(address.Cabin, address.Module, address.Session, kind, inventoryId, ReadTree(reader), ReadTree(reader));
                    }
                    if (reader.BaseStream.Position != reader.BaseStream.Length) return false;
                    reply = new LargeWorkshopOpenReply(request, status, snapshot, cell);
                    return true;
                }
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException) && !(exception is StackOverflowException)) { return false; }
        }

        /// <summary>
        /// Serializes the tree into a scratch buffer first, so that its length can be written as an
        /// Int32 prefix ahead of the bytes.
        /// </summary>
        private static void WriteTree(BinaryWriter writer, TreeAttribute tree)
        {
            using (var mutation = new MemoryStream())
            {
                using (var mutationWriter = new BinaryWriter(mutation, Encoding.UTF8, true))
                    tree.ToBytes(mutationWriter);
                // Caps each tree at 1 MiB, the same limit that ReadTree enforces.
                if (mutation.Length > 1048576) throw new ArgumentException("Workplace tree is too large.");
                writer.Write((int)mutation.Length);
                writer.Write(mutation.ToArray());
            }
        }

        private static TreeAttribute ReadTree(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Zero or negative lengths, lengths above 1 MiB and lengths longer than the bytes left
            // all throw; TryProgress and TryReply catch this and return false.
            if (length <= 0 || length > 1048576 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Invalid workplace tree size.");
            using (var mutation = new BinaryReader(new MemoryStream(reader.ReadBytes(length), false)))
            {
                var tree = new TreeAttribute();
                tree.FromBytes(mutation);
                // The tree must consume exactly the number of bytes it declared.
                if (mutation.BaseStream.Position != mutation.BaseStream.Length) throw new InvalidDataException("Trailing workplace tree bytes.");
                return tree;
            }
        }

        internal static byte[] EncodeOpen(LargeWorkshopOpenRequest request)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Fixed 49-byte layout: version, then the cabin, module and request GUIDs.
                // WriteGuid throws if any of them is empty.
                writer.Write(Version);
                WriteGuid(writer, request.Cabin);
                WriteGuid(writer, request.Module);
                WriteGuid(writer, request.Request);
                return stream.ToArray();
            }
        }

        internal static bool TryOpen(byte[] bytes, out LargeWorkshopOpenRequest request)
        {
            request = default(LargeWorkshopOpenRequest);
            // The exact length is 1 + 3 × 16 = 49, with the GUIDs at offsets 1, 17 and 33.
            if (bytes == null || bytes.Length != 1 + 16 * 3 || bytes[0] != Version) return false;
            var cabin = new Guid(bytes.AsSpan(1, 16));
            var module = new Guid(bytes.AsSpan(17, 16));
            var opening = new Guid(bytes.AsSpan(33, 16));
            if (cabin == Guid.Empty || module == Guid.Empty || opening == Guid.Empty) return false;
            request = new LargeWorkshopOpenRequest(cabin, module, opening);
            return true;
        }

        internal static byte[] EncodeCommand(LargeWorkshopClientCommand command)
        {
            // The sequence must be non-negative and below long.MaxValue, the packet id must be 7
            // to 9, and the data must be 1 to 16384 bytes. TryCommand checks the same rules.
            if (command.Sequence < 0 || command.Sequence == long.MaxValue || command.PacketId < 7 || command.PacketId > 9 ||
                command.Data == null || command.Data.Length == 0 || command.Data.Length > 16384)
                throw new ArgumentException("Invalid mobile workshop command.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Version);
                WriteAddress(writer, command.Address);
                writer.Write(command.Sequence);
                writer.Write(command.PacketId);
                writer.Write(command.Data.Length);
                writer.Write(command.Data);
                return stream.ToArray();
            }
        }

        internal static bool TryCommand(byte[] bytes, out LargeWorkshopClientCommand command)
        {
            command = null;
            // The fixed header is 1 + 48 + 8 + 4 + 4 = 65 bytes; the data must add at least one
            // byte and at most 16384.
            if (bytes == null || bytes.Length <= 1 + AddressBytes + 8 + 4 + 4 || bytes.Length > 1 + AddressBytes + 8 + 4 + 4 + 16384 || bytes[0] != Version) return false;
            // The length bounds above keep every fixed-size read below within the buffer.
            using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                LargeWorkshopClientAddress address;
                if (!ReadAddress(reader, out address)) return false;
                long sequence = reader.ReadInt64();
                int packet = reader.ReadInt32(), length = reader.ReadInt32();
                // The 16 covers the sequence, packet and length fields (8 + 4 + 4). For example, a
                // 100-byte payload must declare 100 - 1 - 48 - 16 = 35 data bytes.
                if (sequence < 0 || sequence == long.MaxValue || packet < 7 || packet > 9 || length != bytes.Length - 1 - AddressBytes - 16) return false;
                command = new LargeWorkshopClientCommand(address, sequence, packet, reader.ReadBytes(length));
                return true;
            }
        }

        internal static byte[] EncodeClose(LargeWorkshopClientAddress address)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The layout is only the version byte and the 48-byte address.
                writer.Write(Version);
                WriteAddress(writer, address);
                return stream.ToArray();
            }
        }

        internal static bool TryClose(byte[] bytes, out LargeWorkshopClientAddress address)
        {
            address = default(LargeWorkshopClientAddress);
            // The payload must be exactly 49 bytes; ReadAddress then rejects any empty GUID.
            if (bytes == null || bytes.Length != 1 + AddressBytes || bytes[0] != Version) return false;
            using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                return ReadAddress(reader, out address);
            }
        }

        internal static byte[] EncodeInventory(LargeWorkshopInventorySnapshot snapshot)
        {
            // Contents must be 1 byte to 1 MiB and the revision non-negative, mirroring the checks
            // in TryInventory.
            if (snapshot.Revision < 0 || snapshot.Contents == null || snapshot.Contents.Length == 0 || snapshot.Contents.Length > 1048576)
                throw new ArgumentException("Invalid mobile workshop inventory snapshot.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Version);
                WriteAddress(writer, snapshot.Address);
                writer.Write(snapshot.Revision);
                writer.Write(snapshot.Contents.Length);
                writer.Write(snapshot.Contents);
                return stream.ToArray();
            }
        }

        internal static bool TryInventory(byte[] bytes, out LargeWorkshopInventorySnapshot snapshot)
        {
            snapshot = null;
            // The header is 1 + 48 + 8 + 4 = 61 bytes, and at least one content byte must follow
            // it.
            if (bytes == null || bytes.Length <= 1 + AddressBytes + 8 + 4 || bytes.Length > 1 + AddressBytes + 8 + 4 + 1048576 || bytes[0] != Version) return false;
            using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                LargeWorkshopClientAddress address;
                if (!ReadAddress(reader, out address)) return false;
                long revision = reader.ReadInt64();
                int length = reader.ReadInt32();
                // The declared length must equal the bytes after the header; for example, a
                // 161-byte payload must declare 100.
                if (revision < 0 || length != bytes.Length - 1 - AddressBytes - 8 - 4) return false;
                snapshot = new LargeWorkshopInventorySnapshot(address, revision, reader.ReadBytes(length));
                return true;
            }
        }

        private static void WriteGuid(BinaryWriter writer, Guid value)
        {
            // Every identity written must be non-empty, matching the decoders' rejection of
            // Guid.Empty.
            if (value == Guid.Empty) throw new ArgumentException("Empty mobile workshop identity.");
            writer.Write(value.ToByteArray());
        }

        private static void WriteAddress(BinaryWriter writer, LargeWorkshopClientAddress address)
        {
            WriteGuid(writer, address.Cabin);
            WriteGuid(writer, address.Module);
            WriteGuid(writer, address.Session);
        }

        private static bool ReadAddress(BinaryReader reader, out LargeWorkshopClientAddress address)
        {
            // Always consumes 48 bytes in the order cabin, module, session, and assigns the
            // address even when it then reports false for an empty GUID.
            address = new LargeWorkshopClientAddress(new Guid(reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)));
            return address.Cabin != Guid.Empty && address.Module != Guid.Empty && address.Session != Guid.Empty;
        }
    }
}
