/*
 * Holds the settings of a region-control encounter block (zone radius, land-claim use, mob-spawn
 * blocking, PvP, no-damage, temporal stability drain suppression and a warmth bonus) and exposes
 * them through the Effective* properties of the encounter mode. The values start from the block
 * type's attributes when the block is placed and persist through the tree attributes. Admins edit
 * them through a packet round trip: a server-side interact sends 5200 with the serialized values,
 * the client opens the dialog, a save comes back as 5201, and the server checks the privilege,
 * applies the values, marks the host dirty and echoes them back as 5202. The hologram, tick and
 * cleanup members do nothing for this mode.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using ArcanumLib.Common;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    public class RegionControlMode : IEncounterMode
    {
        /// <summary>
        /// Packet ids shared by both sides: 5200 goes server to client (open or refresh the admin
        /// GUI), 5201 goes client to server (save), 5202 server to client (the save's echo, which
        /// only refreshes an open GUI). Changing any breaks the handshake.
        /// </summary>
        private const int PacketOpenAdminGui = 5200;
        private const int PacketSaveAdminConfig = 5201;
        private const int PacketRefreshAdminGui = 5202;

        /// <summary>
        /// Both ToTreeAttributes and FromTreeAttributes use these keys. Renaming one makes saved
        /// blocks silently fall back to the field's current value on load.
        /// </summary>
        private const string AttrZoneRadius = "brinevan:regioncontrol:zoneRadius";
        private const string AttrUseLandClaimRegion = "brinevan:regioncontrol:useLandClaimRegion";
        private const string AttrDisableDefaultMobSpawns = "brinevan:regioncontrol:disableDefaultMobSpawns";
        private const string AttrRegionPvpDisabled = "brinevan:regioncontrol:regionPvpDisabled";
        private const string AttrRegionNoDamage = "brinevan:regioncontrol:regionNoDamage";
        private const string AttrDisableTemporalStabilityDrain = "brinevan:regioncontrol:disableTemporalStabilityDrain";
        private const string AttrRegionWarmth = "brinevan:regioncontrol:regionWarmth";

        private BlockEntityEncounterControl host;
        private ICoreAPI api;

        /// <summary>
        /// These defaults match the fallbacks in OnBlockPlaced, so a block with no attributes and
        /// no saved tree gets the same values either way.
        /// </summary>
        private float zoneRadius = 40f;
        private bool useLandClaimRegion = true;
        private bool disableDefaultMobSpawns = false;
        private bool regionPvpDisabled = false;
        private bool regionNoDamage = false;
        private bool disableTemporalStabilityDrain = false;
        private float regionWarmth = 0f;

        public string ModeId => "region";
        private BlockPos Pos => host?.Pos;
        private Block Block => host?.Block;

        public void Initialize(BlockEntityEncounterControl host)
        {
            this.host = host;
            this.api = host?.Api;
        }

        public void OnBlockPlaced(ItemStack byItemStack)
        {
            var attrs = Block?.Attributes;
            // Each setting comes from the block type's attributes. A missing key or a block with
            // no attributes falls back to the same default as the field. MarkDirty then lets the
            // host save and sync the new values.
            zoneRadius = attrs?["zoneRadius"].AsFloat(40f) ?? 40f;
            useLandClaimRegion = attrs?["useLandClaimRegion"].AsBool(true) ?? true;
            disableDefaultMobSpawns = attrs?["disableDefaultMobSpawns"].AsBool(false) ?? false;
            regionPvpDisabled = attrs?["regionPvpDisabled"].AsBool(false) ?? false;
            regionNoDamage = attrs?["regionNoDamage"].AsBool(false) ?? false;
            disableTemporalStabilityDrain = attrs?["disableTemporalStabilityDrain"].AsBool(false) ?? false;
            regionWarmth = attrs?["regionWarmth"].AsFloat(0f) ?? 0f;
            host?.MarkDirty();
        }

        public void OnInteract(IPlayer byPlayer, bool isAdmin)
        {
            if (byPlayer == null) return;
            // Only the server answers an interact, so on the client this returns at once and the
            // dialog can only be opened by packet 5200.
            if (api?.IsServer() != true) return;
            if (!(byPlayer is IServerPlayer serverPlayer)) return;

            // Players who are not admins get no reply.
            if (isAdmin)
            {
                var data = BuildConfigData();
                (api as ICoreServerAPI).Network.SendBlockEntityPacket(serverPlayer, Pos, PacketOpenAdminGui, SerializerUtil.Serialize(data));
            }
        }

        public void OnReceivedServerPacket(int packetid, byte[] bytes)
        {
            if (packetid == PacketOpenAdminGui || packetid == PacketRefreshAdminGui)
            {
                // The bytes are deserialized before the client check. On a non-client API the
                // result is thrown away.
                var data = SerializerUtil.Deserialize<RegionControlConfigData>(bytes);
                if (!(api is ICoreClientAPI capi)) return;
                // With no open dialog, a new one is built from the data. With an open dialog, its
                // data is replaced in place and its values are redrawn.
                if (RegionControlConfigGui.CurrentDialog == null || !RegionControlConfigGui.CurrentDialog.IsOpened())
                {
                    // The echo of a save that closed the dialog opens no new one.
                    if (packetid == PacketRefreshAdminGui) return;
                    var gui = new RegionControlConfigGui(Pos, capi);
                    gui.Data = data;
                    gui.TryOpen();
                    // CurrentDialog is static and shared, so clearing it on close lets the next
                    // open packet build a fresh dialog instead of updating a closed one.
                    gui.OnClosed += () => { RegionControlConfigGui.CurrentDialog = null; };
                    RegionControlConfigGui.CurrentDialog = gui;
                }
                else
                {
                    RegionControlConfigGui.CurrentDialog.Data = data;
                    RegionControlConfigGui.CurrentDialog.UpdateValues();
                }
            }
        }

        public void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
        {
            if (!(fromPlayer is IServerPlayer serverPlayer)) return;

            if (packetid == PacketSaveAdminConfig)
            {
                // The privilege is checked again here on the server. A save from a player without
                // controlserver is dropped without any reply, so their dialog is not refreshed.
                if (!serverPlayer.HasPrivilege(Privilege.controlserver)) return;

                var data = SerializerUtil.Deserialize<RegionControlConfigData>(bytes);
                ApplyConfigData(data);

                // Echo the applied values back so the client GUI refreshes.
                var refreshData = BuildConfigData();
                (api as ICoreServerAPI).Network.SendBlockEntityPacket(serverPlayer, Pos, PacketRefreshAdminGui,
                    SerializerUtil.Serialize(refreshData));
            }
        }

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetFloat(AttrZoneRadius, zoneRadius);
            tree.SetBool(AttrUseLandClaimRegion, useLandClaimRegion);
            tree.SetBool(AttrDisableDefaultMobSpawns, disableDefaultMobSpawns);
            tree.SetBool(AttrRegionPvpDisabled, regionPvpDisabled);
            tree.SetBool(AttrRegionNoDamage, regionNoDamage);
            tree.SetBool(AttrDisableTemporalStabilityDrain, disableTemporalStabilityDrain);
            tree.SetFloat(AttrRegionWarmth, regionWarmth);
        }

        public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            // Each read uses the field's current value as its default, so a key missing from an
            // older save keeps the placement or field default.
            zoneRadius = tree.GetFloat(AttrZoneRadius, zoneRadius);
            useLandClaimRegion = tree.GetBool(AttrUseLandClaimRegion, useLandClaimRegion);
            disableDefaultMobSpawns = tree.GetBool(AttrDisableDefaultMobSpawns, disableDefaultMobSpawns);
            regionPvpDisabled = tree.GetBool(AttrRegionPvpDisabled, regionPvpDisabled);
            regionNoDamage = tree.GetBool(AttrRegionNoDamage, regionNoDamage);
            disableTemporalStabilityDrain = tree.GetBool(AttrDisableTemporalStabilityDrain, disableTemporalStabilityDrain);
            regionWarmth = tree.GetFloat(AttrRegionWarmth, regionWarmth);
        }

        /// <summary>
        /// This mode has no timers, entities or cooldowns, so these lifecycle calls do nothing.
        /// </summary>
        public void OnRemovedServerSide() { }
        public void OnBlockUnloaded() { }
        public void OnGameTick(float dt) { }
        public void ResetCooldown() { }

        /// <summary>
        /// The hologram is never visible, so its text, range, colour and offset are placeholders
        /// only.
        /// </summary>
        public string GetHologramText() => "";
        public int HologramRange => 0;
        public double[] HologramColor => new double[] { 0, 0, 0, 0 };
        public float HologramYOffset => 0f;
        public bool HologramVisible => false;
        public bool HologramVisibleThroughWalls => false;

        /// <summary>
        /// Spawn blocking covers the whole zone only when the flag is set. For example, radius 40
        /// with the flag gives 40, and without the flag gives 0.
        /// </summary>
        public float EffectiveSpawnBlockRadius => disableDefaultMobSpawns ? zoneRadius : 0f;
        public bool EffectivePvPDisabled => regionPvpDisabled;
        public bool EffectiveNoDamage => regionNoDamage;
        public bool EffectiveTemporalStabilitySuppressed => disableTemporalStabilityDrain;
        public float EffectiveWarmthBonus => regionWarmth;
        public float EffectiveZoneRadius => zoneRadius;
        public bool UseLandClaimRegion => useLandClaimRegion;

        /// <summary>
        /// On the client, the API comes from here, because OnReceivedServerPacket needs it to be an
        /// ICoreClientAPI.
        /// </summary>
        public void InitializeClient(ICoreAPI api)
        {
            this.api = api;
        }

        public void CleanupClient()
        {
            // This closes and clears whatever region dialog is held in the shared static, so a
            // later open packet starts a new one.
            RegionControlConfigGui.CurrentDialog?.TryClose();
            RegionControlConfigGui.CurrentDialog = null;
        }

        public void OnTesselation(Vintagestory.API.Client.ITerrainMeshPool mesher, Vintagestory.API.Client.ITesselatorAPI tess) { }

        public void OnSnapshotUpdate(VsQuest.Systems.EncounterEngine.EncounterHudSnapshot snapshot) { }

        private RegionControlConfigData BuildConfigData()
        {
            // Field-by-field snapshot of the current settings. It serves as the payload for both
            // the open packet and the save echo.
            return new RegionControlConfigData
            {
                zoneRadius = zoneRadius,
                useLandClaimRegion = useLandClaimRegion,
                disableDefaultMobSpawns = disableDefaultMobSpawns,
                regionPvpDisabled = regionPvpDisabled,
                regionNoDamage = regionNoDamage,
                disableTemporalStabilityDrain = disableTemporalStabilityDrain,
                regionWarmth = regionWarmth,
            };
        }

        private void ApplyConfigData(RegionControlConfigData data)
        {
            // Null data, as from a failed deserialize, leaves every setting unchanged. Otherwise
            // every value is copied as sent, without clamping.
            if (data == null) return;
            zoneRadius = data.zoneRadius;
            useLandClaimRegion = data.useLandClaimRegion;
            disableDefaultMobSpawns = data.disableDefaultMobSpawns;
            regionPvpDisabled = data.regionPvpDisabled;
            regionNoDamage = data.regionNoDamage;
            disableTemporalStabilityDrain = data.disableTemporalStabilityDrain;
            regionWarmth = data.regionWarmth;
            host?.MarkDirty();
        }
    }
}
