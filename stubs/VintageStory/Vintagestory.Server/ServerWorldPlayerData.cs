// Stand-in of the game's type Vintagestory.Server.ServerWorldPlayerData: a player's world data on the server, with its mod data, game mode, player entity and
// inventories (protobuf save form, kept in the world database by uid); the server player's world data (the rest comes from PlayerWorldData; the saved uid is this field, set with the base's).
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
    public class ServerWorldPlayerData : Vintagestory.Common.PlayerWorldData
    {
        [ProtoBuf.ProtoMember(1)] public new string PlayerUID;
        [ProtoBuf.ProtoMember(2)] public Dictionary<string, byte[]> ModData = new Dictionary<string, byte[]>();
        public byte[] GetModdata(string key) => ModData != null && ModData.TryGetValue(key, out var data) ? data : null;
        public void SetModdata(string key, byte[] data) { ModData ??= new Dictionary<string, byte[]>(); ModData[key] = data; }
        public void RemoveModdata(string key) => ModData?.Remove(key);
        [ProtoBuf.ProtoMember(3)] public EnumGameMode GameMode { get => CurrentGameMode; set => CurrentGameMode = value; }
        /// <summary>The player's entity in its saved form (Entity.ToBytes: position, watched attributes and attributes).</summary>
        [ProtoBuf.ProtoMember(4)] public byte[] EntityPlayerSerialized;
        /// <summary>The player's own inventories (hotbar, backpack, worn gear) by inventory id, each its tree in byte form.</summary>
        [ProtoBuf.ProtoMember(5)] public Dictionary<string, byte[]> InventoriesSerialized = new Dictionary<string, byte[]>();
        public EntityPlayer EntityPlayer;
        internal Dictionary<string, IInventory> inventories;
        /// <summary>Puts the player's entity and own inventories, as they are now, into their saved form.</summary>
        public void BeforeSerialization()
        {
            if (EntityPlayer != null)
            {
                // The server moves entities by their Pos: it is where the player is stored, as an entity stored with its chunk.
                EntityPlayer.ServerPos.SetFrom(EntityPlayer.Pos);
                using var ms = new MemoryStream();
                using (var writer = new BinaryWriter(ms)) EntityPlayer.ToBytes(writer, false);
                EntityPlayerSerialized = ms.ToArray();
            }
            foreach (var inv in inventories?.Values.OfType<InventoryBasePlayer>() ?? Enumerable.Empty<InventoryBasePlayer>())
            {
                var tree = new TreeAttribute(); inv.ToTreeAttributes(tree);
                InventoriesSerialized[inv.InventoryID] = tree.ToBytes();
            }
        }
    }
}
