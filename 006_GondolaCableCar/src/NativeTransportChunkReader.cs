/*
 * Pulls chosen entities out of stored chunk bytes without placing them in a world. StoredRecords
 * deserialises the chunk with protobuf and reads its entity record list through reflection.
 * ReadRecords reads the class name and ID header of each record and skips IDs that were not
 * requested. For each requested one it builds a fresh entity through the create callback and
 * decodes it fully with FromBytes, which proves the record parses completely. Records that pass
 * the optional accept filter are returned keyed by ID, with the raw bytes that follow the class
 * name. Read simply chains the two steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>Reads Vintage Story's compact native entity snapshot for an explicit owner set.</summary>
internal static class NativeTransportChunkReader {
    /// <summary>
    /// Resolved once, when the type is first used; a missing field makes that static initialiser
    /// throw.
    /// </summary>
    private static readonly FieldInfo EntityRecords = typeof(ServerChunk).GetField("EntitiesSerialized", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException("Native chunk entity storage layout changed.");

    internal static IReadOnlyDictionary<long, NativeTransportEntity> Read(byte[] chunkData, ISet<long> wanted, Func<string, Entity?> create, Dictionary<string, string>? codeRemaps = null, Func<Entity, bool>? accept = null) {
        // An empty request returns at once without parsing the chunk bytes.
        if (wanted.Count == 0) return new Dictionary<long, NativeTransportEntity>();
        if (wanted.Any(id => id <= 0)) throw new InvalidDataException("Invalid requested entity ID.");
        return ReadRecords(StoredRecords(chunkData), wanted, create, codeRemaps, accept);
    }

    /// <summary>Parses one native ServerChunk and returns its independent entity records.</summary>
    internal static IReadOnlyList<byte[]> StoredRecords(byte[] chunkData) {
        using var chunkStream = new MemoryStream(chunkData, writable: false);
        var chunk = Serializer.Deserialize<ServerChunk>(chunkStream);
        // The field must be exactly List<byte[]>, because the value is cast to that type below.
        if (EntityRecords.FieldType != typeof(List<byte[]>)) throw new InvalidDataException("Unsupported native entity storage layout.");
        // A chunk with no stored entity list yields an empty record list.
        return (List<byte[]>?)EntityRecords.GetValue(chunk) ?? [];
    }

    /// <summary>Decodes and validates only owned records from independent native entity record snapshots.</summary>
    internal static IReadOnlyDictionary<long, NativeTransportEntity> ReadRecords(
        IEnumerable<byte[]> records,
        ISet<long> wanted,
        Func<string, Entity?> create,
        Dictionary<string, string>? codeRemaps = null,
        Func<Entity, bool>? accept = null) {
        var result = new Dictionary<long, NativeTransportEntity>();
        foreach (byte[] record in records) {
            // The record size cap is applied before any parsing.
            if (record.Length > 67108864) throw new InvalidDataException("Native entity record exceeds migration safety limit.");
            using var entityStream = new MemoryStream(record, writable: false);
            using var reader = new BinaryReader(entityStream);
            // As read here, a record begins with a class-name string, then a second string, then
            // an Int64 ID; payloadOffset marks the byte just after the class name.
            string className = reader.ReadString();
            long payloadOffset = entityStream.Position;
            // The second string is skipped only to reach the ID; FromBytes reads it again after
            // the rewind below.
            reader.ReadString();
            long id = reader.ReadInt64();
            // Records with IDs that were not requested are skipped without creating an entity.
            if (!wanted.Contains(id)) continue;
            var entity = create(className) ?? throw new InvalidDataException("Missing saved entity class: " + className);
            // The create callback must return a new, unattached entity: not a player, with no
            // World, no Api and an ID of zero.
            if (entity is EntityPlayer || entity.World != null || entity.Api != null || entity.EntityId != 0) throw new InvalidDataException("Migration requires a fresh non-player entity.");
            entityStream.Position = payloadOffset;
            entity.FromBytes(reader, false, codeRemaps);
            // The decoded ID must match the header, the stream must be fully consumed with no
            // trailing bytes, and Code must be set.
            if (entity.EntityId != id || entityStream.Position != entityStream.Length || entity.Code == null) {
                throw new InvalidDataException("Stored entity payload cannot be read completely.");
            }
            // When accept returns false the record is dropped silently; with no accept, every
            // requested record is kept.
            if (!(accept?.Invoke(entity) ?? true)) continue;
            // The duplicate check runs after accept, so a rejected second copy of an ID does not
            // throw.
            if (result.ContainsKey(id)) throw new InvalidDataException("Duplicate native entity in stored chunk.");
            // The payload is the record minus its class-name prefix; for a 100-byte record with
            // payloadOffset 12, bytes 12 through 99 are copied, 88 in all.
            byte[] payload = new byte[record.Length - (int)payloadOffset];
            Buffer.BlockCopy(record, (int)payloadOffset, payload, 0, payload.Length);
            result.Add(id, new NativeTransportEntity {
                EntityId = id,
                ClassName = className,
                Code = entity.Code.ToString(),
                Data = payload,
            });
        }
        return result;
    }
}
