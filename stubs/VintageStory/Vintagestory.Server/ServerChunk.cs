// Stand-in of the game's type Vintagestory.Server.ServerChunk: a loaded chunk of the server: its entities, moddata and its protobuf save form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    [ProtoBuf.ProtoContract]
    public class ServerChunk : Vintagestory.Common.WorldChunk
    {
        public ServerChunk() : base(null) { }
        public Entity[] Entities = Array.Empty<Entity>();
        public int EntitiesCount;
        [ProtoBuf.ProtoMember(1)] public List<byte[]> EntitiesSerialized;
        public void AddEntity(Entity entity)
        {
            if (EntitiesCount >= Entities.Length) Array.Resize(ref Entities, Math.Max(8, Entities.Length * 2));
            Entities[EntitiesCount++] = entity;
        }
        public bool RemoveEntity(long entityId)
        {
            for (int i = 0; i < EntitiesCount; i++)
            {
                if (Entities[i]?.EntityId != entityId) continue;
                Array.Copy(Entities, i + 1, Entities, i, EntitiesCount - i - 1);
                Entities[--EntitiesCount] = null;
                return true;
            }
            return false;
        }
        /// <summary>The chunk's save form: each entity as its class name followed by its own bytes.</summary>
        public byte[] ToBytes(FastMemoryStream ms)
        {
            EntitiesSerialized = new List<byte[]>();
            for (int i = 0; i < EntitiesCount; i++)
            {
                var entity = Entities[i];
                // Only empty entries are skipped here; the game also leaves out entities that are
                // not stored with the chunk, such as players.
                if (entity == null) continue;
                using var record = new MemoryStream(); using var writer = new BinaryWriter(record);
                writer.Write(entity.Api?.ClassRegistry?.GetEntityClassName(entity.GetType()) ?? entity.GetType().Name);
                entity.ToBytes(writer, false);
                writer.Flush();
                EntitiesSerialized.Add(record.ToArray());
            }
            ms.SetLength(0);
            ProtoBuf.Serializer.Serialize(ms, this);
            return ms.ToArray();
        }
    }
}
