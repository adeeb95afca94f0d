/*
 * Server-side arena anchor settings: a Y offset, a keep-inventory flag, a respawn radius, a spawn
 * delay, a PvP-disabled flag and a linked encounter ID. It registers these with
 * EncounterRespawnRegistry and offers an admin GUI to edit them. The values come from block
 * attributes on placement and from saved tree attributes on load. Every change re-registers the
 * anchor so the registry follows the current values. The GUI loop works like this: OnInteract
 * sends PacketOpenGui with the current data, the client opens or refreshes the dialog, and a
 * privileged client sends PacketSave. The server applies the save, persists it and sends the fresh
 * data back.
 */
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Util;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    public class BlockEntityEncounterArenaAnchor : BlockEntity
    {
        /// <summary>
        /// These tree keys are namespaced so they can't clash with other attributes stored on the
        /// block entity.
        /// </summary>
        private const string AttrYOffset = "brinevan:arenaanchor:yOffset";
        private const string AttrKeepInventory = "brinevan:arenaanchor:keepInventory";
        private const string AttrRespawnRadius = "brinevan:arenaanchor:respawnRadius";
        private const string AttrSpawnDelayMs = "brinevan:arenaanchor:spawnDelayMs";
        private const string AttrPvpDisabled = "brinevan:arenaanchor:pvpDisabled";
        private const string AttrLinkedEncounterId = "brinevan:arenaanchor:linkedEncounterId";

        // Network packet IDs (block-entity-local)
        private const int PacketOpenGui = 3000;
        /// <summary>
        /// Packet IDs only have to be unique among packets handled by this block entity; clients
        /// send 3001 and the server answers with 3000.
        /// </summary>
        private const int PacketSave = 3001;

        /// <summary>
        /// These defaults hold until block attributes or saved tree values replace them, for
        /// example a 5-block respawn radius and a 500 ms spawn delay.
        /// </summary>
        private float yOffset = 0f;
        private bool keepInventory = false;
        private float respawnRadius = 5f;
        private int spawnDelayMs = 500;
        private bool pvpDisabled = false;
        private string linkedEncounterId;

        /// <summary>
        /// Exists only on the client; holds the open dialog so a later PacketOpenGui refreshes it
        /// instead of opening a second one.
        /// </summary>
        private EncounterArenaAnchorConfigGui dlg;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            var coreApi = this.Api;
            if (coreApi != null && coreApi.IsServer())
            {
                // Registration is repeated here because the saved values from FromTreeAttributes
                // may have arrived before Api was set, and TryRegister skips when there is no
                // server API.
                TryRegister();
            }
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            var provider = this.Api;
            if (provider == null || !provider.IsServer())
            {
                return;
            }

            var attrs = this.Block?.Attributes;
            // Each setting falls back to its current value when the attribute is missing. The "??
            // field" guards the case where the block has no Attributes at all.
            yOffset = attrs?["yOffset"].AsFloat(yOffset) ?? yOffset;
            keepInventory = attrs?["keepInventory"].AsBool(keepInventory) ?? keepInventory;
            respawnRadius = attrs?["respawnRadius"].AsFloat(respawnRadius) ?? respawnRadius;
            spawnDelayMs = attrs?["spawnDelayMs"].AsInt(spawnDelayMs) ?? spawnDelayMs;
            pvpDisabled = attrs?["pvpDisabled"].AsBool(pvpDisabled) ?? pvpDisabled;
            linkedEncounterId = attrs?["linkedEncounterId"].AsString(linkedEncounterId) ?? linkedEncounterId;

            TryRegister();
            // Persists the values read from the attributes and pushes them to clients.
            MarkDirty(true);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Missing keys keep the in-memory default, so older saves without a field still load.
            yOffset = tree.GetFloat(AttrYOffset, yOffset);
            keepInventory = tree.GetBool(AttrKeepInventory, keepInventory);
            respawnRadius = tree.GetFloat(AttrRespawnRadius, respawnRadius);
            spawnDelayMs = tree.GetInt(AttrSpawnDelayMs, spawnDelayMs);
            pvpDisabled = tree.GetBool(AttrPvpDisabled, pvpDisabled);
            linkedEncounterId = tree.GetString(AttrLinkedEncounterId, linkedEncounterId);

            var c = this.Api;
            if (c != null && c.IsServer())
            {
                // On a world load this may run before Api is assigned; in that case Initialize
                // does the registration later.
                TryRegister();
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat(AttrYOffset, yOffset);
            tree.SetBool(AttrKeepInventory, keepInventory);
            tree.SetFloat(AttrRespawnRadius, respawnRadius);
            tree.SetInt(AttrSpawnDelayMs, spawnDelayMs);
            tree.SetBool(AttrPvpDisabled, pvpDisabled);
            // A blank linked ID is not written, so it reads back as whatever the field held
            // before.
            if (!string.IsNullOrWhiteSpace(linkedEncounterId)) tree.SetString(AttrLinkedEncounterId, linkedEncounterId);
        }

        internal void OnInteract(IPlayer byPlayer)
        {
            if (byPlayer == null) return;
            // On the client this does nothing; the client only sees the GUI after the server sends
            // PacketOpenGui.
            if (this.Api.IsServer())
            {
                // Open a config GUI on the player's client
                var bs = byPlayer as IServerPlayer;
                if (bs == null) return;
                var data = BuildConfigData();
                (this.Api as ICoreServerAPI).Network.SendBlockEntityPacket(bs, Pos, PacketOpenGui, SerializerUtil.Serialize(data));
            }
        }

        #region Client/Server packet handling

        public override void OnReceivedServerPacket(int packetid, byte[] bytes)
        {
            // Client side: the same packet either opens a new dialog or refreshes the one already
            // open, as it does after a save.
            if (packetid == PacketOpenGui)
            {
                var data = SerializerUtil.Deserialize<EncounterArenaAnchorConfigData>(bytes);
                if (this.dlg == null || !this.dlg.IsOpened())
                {
                    this.dlg = new EncounterArenaAnchorConfigGui(this.Pos, this.Api as ICoreClientAPI);
                    this.dlg.Data = data;
                    this.dlg.TryOpen();
                    // On close the dialog is disposed and cleared so the next packet opens a fresh
                    // one.
                    this.dlg.OnClosed += () =>
                    {
                        this.dlg?.Dispose();
                        this.dlg = null;
                    };
                }
                else
                {
                    this.dlg.UpdateFromServer(data);
                }
                // Mirrors the server values locally without marking dirty; TryRegister inside
                // returns at once on the client.
                ApplyConfigData(data, false);
            }
        }

        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
        {
            // Only controlserver players may change the anchor; packets from anyone else are
            // dropped before they are deserialized.
            if (fromPlayer is not IServerPlayer sp || !sp.HasPrivilege(Privilege.controlserver)) return;
            if (packetid == PacketSave)
            {
                var data = SerializerUtil.Deserialize<EncounterArenaAnchorConfigData>(bytes);
                ApplyConfigData(data, true);
                // Sends the applied values back so the sender's open dialog shows what the server
                // actually stored.
                var freshData = BuildConfigData();
                (this.Api as ICoreServerAPI).Network.SendBlockEntityPacket(sp, Pos, PacketOpenGui, SerializerUtil.Serialize(freshData));
            }
        }

        #endregion

        internal void OnRemovedServerSide()
        {
            var provider = this.Api;
            if (provider == null || !provider.IsServer()) return;
            try
            {
                var reg = this.Api.ModLoader.GetModSystem<EncounterRespawnRegistry>();
                // Passes a new BlockPos with the same coordinates and dimension, so the registry
                // is not handed this entity's own Pos object.
                reg?.UnregisterAnchor(new Vintagestory.API.MathTools.BlockPos(Pos.X, Pos.Y, Pos.Z, Pos.dimension));
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("encounter/combat", $"[vsquest] Exception in UnregisterArena: {ex}");
            }
        }

        private void TryRegister()
        {
            var provider = this.Api;
            if (provider == null || !provider.IsServer()) return;
            try
            {
                var reg = this.Api.ModLoader.GetModSystem<EncounterRespawnRegistry>();
                // Passes the current settings; re-registering at the same position carries the
                // updated values to the registry. Any exception is logged instead of thrown.
                reg?.RegisterAnchor(new Vintagestory.API.MathTools.BlockPos(Pos.X, Pos.Y, Pos.Z, Pos.dimension), yOffset, keepInventory, respawnRadius, spawnDelayMs, pvpDisabled, true, -1f);
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("encounter/combat", $"[vsquest] Exception in TryRegister: {ex}");
            }
        }

        private EncounterArenaAnchorConfigData BuildConfigData() => new()
        {
            yOffset = yOffset,
            keepInventory = keepInventory,
            respawnRadius = respawnRadius,
            spawnDelayMs = spawnDelayMs,
            pvpDisabled = pvpDisabled,
            linkedEncounterId = linkedEncounterId
        };

        private void ApplyConfigData(EncounterArenaAnchorConfigData data, bool markDirty)
        {
            // A packet that fails to deserialize to null leaves every setting unchanged.
            if (data == null) return;
            yOffset = data.yOffset;
            keepInventory = data.keepInventory;
            respawnRadius = data.respawnRadius;
            spawnDelayMs = data.spawnDelayMs;
            pvpDisabled = data.pvpDisabled;
            linkedEncounterId = data.linkedEncounterId;
            TryRegister();
            // Only the server path marks dirty; the client copy is display-only.
            if (markDirty) MarkDirty(true);
        }
    }
}
