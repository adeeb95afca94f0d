// Stand-in of the game's type Vintagestory.Client.NoObf.ClientMain: the client's world: it mirrors the server's blocks, block entities and entities, and shows what the player is sent.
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

namespace Vintagestory.Client.NoObf
{
    public class ClientMain : Vintagestory.Common.GameMain, IClientWorldAccessor
    {
        public ClientWorldMap WorldMap = new ClientWorldMap();
        public SystemNetworkProcess NetworkProcess;
        public SystemUnloadChunks UnloadChunks;
        public ClientCoreAPI Api => (ClientCoreAPI)base.Api;
        public Vintagestory.Common.LocalConnection Connection;
        public ClientPlayer PlayerNative;
        /// <summary>The client API as the engine's field (read by reflection); the host sets it with Api.</summary>
        public ClientCoreAPI api;
        public IClientPlayer Player => PlayerNative;
        /// <summary>The engine's picking ray helper (read by reflection).</summary>
        public PickingRayUtil pickingRayUtil = new PickingRayUtil();
        /// <summary>The own player's chat groups by id, the chat window's tabs in this order.</summary>
        public Dictionary<int, PlayerGroup> OwnPlayerGroupsById = new Dictionary<int, PlayerGroup>();
        /// <summary>The mesh pool the chunk tesselator hands the block entities it draws.</summary>
        public readonly ChunkMeshPool MeshPool = new ChunkMeshPool();
        public override EnumAppSide Side => EnumAppSide.Client;
        public override IPlayer[] AllOnlinePlayers => PlayerNative == null ? Array.Empty<IPlayer>() : new IPlayer[] { PlayerNative };
        public override IPlayer[] AllPlayers => AllOnlinePlayers;
        public ClientMain(Vintagestory.Common.LocalConnection connection) { Connection = connection; connection.Client = this; NetworkProcess = new SystemNetworkProcess(this); UnloadChunks = new SystemUnloadChunks(this); }
        /// <summary>A game tick, then one render frame of the registered renderers and of the opened dialogs (OnRenderGUI).</summary>
        public override void Tick(float dt)
        {
            base.Tick(dt);
            ((ClientEventManager)Api.EventNative).TriggerRenderFrame(dt);
            foreach (var dialog in ((ICoreClientAPI)Api).Gui.OpenedGuis.ToList())
            {
                try { dialog.OnRenderGUI(dt); } catch (Exception e) { Logger?.Error("Exception in dialog {0}: {1}", dialog.GetType().Name, e); }
            }
        }

        public void ReceiveChatLine(int groupId, string message, EnumChatType chatType, string data)
        {
            Api.ShowChatMessage(message);
        }
        /// <summary>The own player's group memberships from the server: his groups are general chat, then these in their order; the chat window composes its tabs again.</summary>
        public void ReceivePlayerGroups(PlayerGroupMembership[] memberships)
        {
            PlayerNative.Groups = memberships;
            OwnPlayerGroupsById.Clear();
            OwnPlayerGroupsById[GlobalConstants.GeneralChatGroup] = new PlayerGroup { Uid = GlobalConstants.GeneralChatGroup, Name = "General" };
            foreach (var m in memberships) OwnPlayerGroupsById[m.GroupUid] = new PlayerGroup { Uid = m.GroupUid, Name = m.GroupName };
            foreach (var chat in Api.Gui.OpenedGuis.OfType<HudDialogChat>()) chat.ComposeChatGuis();
        }
        /// <summary>A raw engine packet, handled by the network system.</summary>
        public void ReceiveServerPacket(Packet_Server packet) => NetworkProcess.ProcessInBackground(packet);
        /// <summary>Inventory contents (id 30) fill the player's inventory of that id, which the client makes when it has none.</summary>
        public void HandleInventoryContents(Packet_Server packet)
        {
            if (packet.Id != Packet_Server.InventoryContentsId || PlayerNative == null) return;
            var c = packet.InventoryContents;
            var invs = PlayerNative.InventoryManager.Inventories;
            if (!invs.TryGetValue(c.InventoryId, out var inv))
            {
                int dash = c.InventoryId.IndexOf('-');
                invs[c.InventoryId] = inv = new InventoryGeneric(c.ItemstacksCount, c.InventoryClass, c.InventoryId.Substring(dash + 1), Api);
            }
            for (int i = 0; i < c.ItemstacksCount && i < inv.Count; i++) inv[i].Itemstack = Vintagestory.Common.StackConverter.FromPacket(c.Itemstacks[i], this);
        }
        public void ReceiveChannelPacket(string channel, int index, byte[] data)
        {
            var ch = Api.NetworkNative.GetChannel(channel) as Vintagestory.Common.NetworkChannel;
            if (ch == null) { Logger.Warning("Packet on unknown channel {0}", channel); return; }
            ch.Receive(null, index, data);
        }
        public void ReceiveBlock(BlockPos pos, int blockId, string beClass, TreeAttribute tree)
        {
            var oldBlock = GetBlock(pos);
            GetBlockEntity(pos)?.OnBlockRemoved();
            RemoveBlockEntity(pos);
            if (blockId == 0) BlockIds.Remove(pos); else BlockIds[pos] = blockId;
            if (beClass != null)
            {
                var be = ClassRegistryNative.CreateBlockEntity(beClass);
                be.Pos = pos.Copy(); be.Block = GetBlock(blockId);
                be.CreateBehaviors(be.Block, this);
                foreach (var bt in be.Block.BlockEntityBehaviors)
                    if (ClassRegistryNative.GetBlockEntityBehaviorClass(bt.Name) is Type t)
                    { var b = (BlockEntityBehavior)Activator.CreateInstance(t, be); b.properties = bt.properties; be.Behaviors.Add(b); }
                BlockEntities[be.Pos] = be;
                be.FromTreeAttributes(tree, this);
                be.Initialize(Api);
                Tesselate(be);
            }
            ((ClientEventManager)Api.EventNative).TriggerBlockChanged(pos, oldBlock);
        }
        /// <summary>The chunk tesselator draws the block entity again (its OnTesselation into the mesh pool), as the game does when its chunk is redrawn.</summary>
        void Tesselate(BlockEntity be)
        {
            try { be?.OnTesselation(MeshPool, Api.Tesselator); }
            catch (Exception e) { Logger?.Error("Exception in the tesselation of {0}: {1}", be.GetType().Name, e); }
        }
        public void ReceiveClaims(List<LandClaim> claims) { All.Clear(); All.AddRange(claims); }
        public void ReceiveBlockEntityData(BlockPos pos, TreeAttribute tree)
        {
            var be = GetBlockEntity(pos);
            if (be == null) return;
            be.FromTreeAttributes(tree, this);
            Tesselate(be);
        }
        public void ReceiveEntity(Entity serverEntity, byte[] watchedAttributes)
        {
            if (LoadedEntities.ContainsKey(serverEntity.EntityId)) return;
            Entity e;
            if (serverEntity is EntityPlayer sp) e = new EntityPlayer { PlayerUID = sp.PlayerUID };
            else if (serverEntity is EntityItem si) e = new EntityItem { Itemstack = si.Itemstack?.Clone() };
            // An entity restored from its saved form holds its type code only: the client makes it of the server entity's class.
            else e = CreateEntity(serverEntity.Properties?.Class != null ? serverEntity.Properties : new EntityProperties { Code = serverEntity.Properties?.Code, Class = ClassRegistryNative.GetEntityClassName(serverEntity.GetType()) });
            e.EntityId = serverEntity.EntityId; e.Properties = serverEntity.Properties;
            e.Pos.SetFrom(serverEntity.ServerPos); e.ServerPos.SetFrom(serverEntity.ServerPos);
            e.WatchedAttributes = new SyncedTreeAttribute { attributes = TreeAttribute.CreateFromBytes(watchedAttributes).attributes };
            base.SpawnEntity(e);
            // The own player's skin is drawn over the clothes it wears.
            if (e is EntityPlayer ep && ep.PlayerUID == PlayerNative?.PlayerUID) { ep.AddBehavior(new Vintagestory.GameContent.EntityBehaviorExtraSkinnable(ep)); PlayerNative.Entity = ep; ((ClientEventManager)Api.EventNative).TriggerPlayerEntitySpawn(PlayerNative); }
        }
        /// <summary>Moved server entities: the client copy takes the server's position.</summary>
        public void ReceiveEntityPositions(List<(long Id, EntityPos Pos)> moved)
        {
            foreach (var (id, pos) in moved)
                if (GetEntityById(id) is Entity e) { e.ServerPos.SetFrom(pos); e.Pos.SetFrom(pos); }
        }
        /// <summary>Changed watched attributes of server entities: the client copy applies each path's bytes by PartialUpdate (null bytes delete the path), or reads the whole tree from its bytes where the path is null and then calls all listeners.</summary>
        public void ReceiveEntityAttributes(List<(long Id, string Path, byte[] Data)> changed)
        {
            foreach (var (id, path, data) in changed)
            {
                if (GetEntityById(id) is not Entity e) continue;
                var wa = e.WatchedAttributes;
                try
                {
                    if (path == null)
                    {
                        using (var reader = new BinaryReader(new MemoryStream(data))) wa.FromBytes(reader);
                        wa.MarkAllDirty();
                        continue;
                    }
                    // As the game's client, which holds a path's parent trees from earlier syncs: the missing ones are added first.
                    int i = path.LastIndexOf('/');
                    ITreeAttribute parent = wa;
                    if (data != null && i >= 0) foreach (var key in path.Substring(0, i).Split('/')) parent = parent.GetOrAddTreeAttribute(key);
                    wa.PartialUpdate(path, data);
                }
                catch (Exception ex) { Logger?.Error("Exception in a watched attribute update of {0}: {1}", path, ex); }
            }
        }
        public void ReceiveEntityDespawn(long entityId, EntityDespawnData reason) { if (GetEntityById(entityId) is Entity e) base.DespawnEntity(e, reason); }
    }
}
