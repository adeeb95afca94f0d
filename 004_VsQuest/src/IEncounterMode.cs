/*
 * Contract for a pluggable encounter mode set up with a BlockEntityEncounterControl host. Its
 * methods follow block entity lifecycle calls: placement, interaction, packets, save and load,
 * removal, unload and tick. It also supplies hologram and zone settings and runs client setup,
 * cleanup, tesselation and HUD snapshot updates.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    public interface IEncounterMode
    {
        string ModeId { get; }
        void Initialize(BlockEntityEncounterControl host);
        void OnBlockPlaced(ItemStack byItemStack);
        void OnInteract(IPlayer byPlayer, bool isAdmin);
        void OnReceivedServerPacket(int packetid, byte[] bytes);
        void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes);
        /// <summary>
        /// State written by ToTreeAttributes must be read back by FromTreeAttributes under the same
        /// keys to survive a save and reload.
        /// </summary>
        void ToTreeAttributes(ITreeAttribute tree);
        void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve);
        void OnRemovedServerSide();
        void OnBlockUnloaded();
        void OnGameTick(float dt);
        void ResetCooldown();

        /// <summary>
        /// These six hologram members match IHologramBlockEntity one for one, though this interface
        /// does not extend it.
        /// </summary>
        string GetHologramText();
        int HologramRange { get; }
        double[]? HologramColor { get; }
        float HologramYOffset { get; }
        bool HologramVisible { get; }
        bool HologramVisibleThroughWalls { get; }

        float EffectiveSpawnBlockRadius { get; }
        bool EffectivePvPDisabled { get; }
        bool EffectiveNoDamage { get; }
        bool EffectiveTemporalStabilitySuppressed { get; }
        float EffectiveWarmthBonus { get; }
        float EffectiveZoneRadius { get; }
        bool UseLandClaimRegion { get; }

        void InitializeClient(ICoreAPI api);
        void CleanupClient();
        void OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess);
        void OnSnapshotUpdate(EncounterHudSnapshot snapshot);
    }
}
