/*
 * Control block entity for one encounter. It creates an IEncounterMode handler from the block's
 * "mode" attribute and hands it ticks, interactions, packets, persistence, tesselation, snapshots
 * and hologram queries. Saved state can arrive before the mode exists, so it is held back and
 * applied in Initialize before mode.Initialize runs. The server ticks the mode every 2000 ms and
 * keeps the entity in EncounterRegionGuard. Removal deregisters with Remove, while unload only
 * stops ticking and calls Unregister. The mode's client cleanup runs on both removal and unload.
 */
using ArcanumLib.Common;
using ArcanumLib.Hologram;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class BlockEntityEncounterControl : BlockEntity, IHologramBlockEntity, IHologramTextSource
    {
        /// <summary>
        /// Null when the registry can't create a handler; every forwarding call then becomes a
        /// no-op.
        /// </summary>
        private IEncounterMode mode;
        private long tickListenerId;
        /// <summary>
        /// Tree data saved by FromTreeAttributes while mode is still null, kept until Initialize
        /// can pass it to the new handler.
        /// </summary>
        private ITreeAttribute pendingTree;
        private IWorldAccessor pendingWorld;

        public IEncounterMode Mode => mode;

        public string EncounterId { get; set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // A saved EncounterId takes precedence; the block attribute is only used when nothing
            // was loaded.
            if (string.IsNullOrWhiteSpace(EncounterId)) EncounterId = Block?.Attributes?["encounterId"].AsString(null);

            // Instantiate the mode handler and let it initialize logic-level state.
            var modeId = Block?.Attributes?["mode"].AsString("instanced");
            // With no "mode" attribute the ID "instanced" is asked for.
            mode = CreateMode(modeId);

            // Restore persisted state if it arrived before the mode existed.
            if (pendingTree != null && mode != null)
            {
                // Restoring state before mode.Initialize lets the handler start from the loaded
                // data instead of a blank state.
                mode.FromTreeAttributes(pendingTree, pendingWorld ?? api.World);
                pendingTree = null;
                pendingWorld = null;
            }

            mode?.Initialize(this);

            // Server-only logic. Client side waits for BE packets.
            if (api.IsServer())
            {
                // Ticks every 2000 ms on the server only; the ID is kept so removal and unload can
                // unregister it.
                tickListenerId = api.Event.RegisterGameTickListener(OnTick, 2000);
                EncounterRegionGuard.Register(this);
            }
            else
            {
                // The client gets its own set-up path and otherwise only receives state through BE
                // packets.
                mode?.InitializeClient(api);
            }
        }

        private void OnTick(float dt)
        {
            mode?.OnGameTick(dt);
        }

        private IEncounterMode CreateMode(string modeId)
            => VsQuest.Systems.EncounterEngine.EncounterModeRegistry.Create(modeId, Api?.Logger);

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            mode?.OnBlockPlaced(byItemStack);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            // Cleanup common server-side resources.
            if (Api != null && Api.IsServer())
            {
                // A zero ID means no listener is registered, so removal or unload twice never
                // unregisters twice.
                if (tickListenerId != 0)
                {
                    Api.Event.UnregisterGameTickListener(tickListenerId);
                    tickListenerId = 0;
                }
                // Removal calls Remove on the region guard, while unload calls Unregister.
                EncounterRegionGuard.Remove(this);
            }

            // Cleanup mode-specific resources (both client + server).
            mode?.CleanupClient();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            // Stop the tick listener, but do not remove the underlying encounter.
            if (Api != null && Api.IsServer())
            {
                if (tickListenerId != 0)
                {
                    Api.Event.UnregisterGameTickListener(tickListenerId);
                    tickListenerId = 0;
                }
            }

            if (Api != null && Api.IsServer())
            {
                EncounterRegionGuard.Unregister(this);
            }

            // The unload hook runs before client cleanup so the mode can still use its resources.
            mode?.OnBlockUnloaded();
            mode?.CleanupClient();
        }

        internal void OnInteract(IPlayer byPlayer, bool isAdmin)
        {
            if (mode == null)
            {
                // The warning names the encounter ID and position, which shows when a
                // misconfigured mode ID left mode null.
                QuestLog.Warning("encounter/combat", "[BlockEntityEncounterControl] OnInteract: no mode handler for encounter '{0}' at {1}.", new object[] { EncounterId, Pos });
                return;
            }
            mode.OnInteract(byPlayer, isAdmin);
        }

        #region BE packet relaying

        public override void OnReceivedServerPacket(int packetid, byte[] bytes)
        {
            // All BE packets are handled by the mode, so packet IDs are defined by each mode.
            mode?.OnReceivedServerPacket(packetid, bytes);
        }

        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
        {
            mode?.OnReceivedClientPacket(fromPlayer, packetid, bytes);
        }

        #endregion

        // ── State persistence ─────────────────────────────
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A missing key keeps the current EncounterId rather than clearing it.
            EncounterId = tree.GetString("brinevan:encountercontrol:encounterId", EncounterId);
            if (mode == null)
            {
                // Keeps the reference and world until Initialize creates the mode; a second load
                // before then replaces the earlier pending tree.
                pendingTree = tree;
                pendingWorld = worldAccessForResolve;
            }
            else
            {
                mode.FromTreeAttributes(tree, worldAccessForResolve);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // The mode writes its own keys into the same tree after the encounter ID.
            if (!string.IsNullOrWhiteSpace(EncounterId)) tree.SetString("brinevan:encountercontrol:encounterId", EncounterId);
            mode?.ToTreeAttributes(tree);
        }

        internal void OnRemovedServerSide()
        {
            // Called from the block's OnBlockRemoved before the base removal, so the mode can
            // clean up while the entity still exists.
            mode?.OnRemovedServerSide();
            EncounterRegionGuard.Remove(this);
        }

        // ── Tesselation ────────────────────────────────────
        public override bool OnTesselation(Vintagestory.API.Client.ITerrainMeshPool mesher, Vintagestory.API.Client.ITesselatorAPI tess)
        {
            // The mode may add meshes, but the base result still decides whether the default block
            // mesh is drawn.
            mode?.OnTesselation(mesher, tess);
            return base.OnTesselation(mesher, tess);
        }

        // ── IHologramBlockEntity ───────────────────────────
        public string GetHologramText() => mode?.GetHologramText() ?? "";

        public int HologramRange => mode?.HologramRange ?? 0;

        public double[] HologramColor => mode?.HologramColor ?? new double[] { 0.95, 0.8, 0.25, 1.0 };

        public float HologramYOffset => mode?.HologramYOffset ?? 2.5f;

        public bool HologramVisible => mode?.HologramVisible ?? true;

        public bool HologramVisibleThroughWalls => mode?.HologramVisibleThroughWalls ?? true;

        Vintagestory.API.MathTools.BlockPos IHologramTextSource.Position => Pos;
        string IHologramTextSource.GetHologramText() => GetHologramText();
        double[] IHologramTextSource.GetHologramColor() => HologramColor;
        /// <summary>
        /// The version changes when the text, the color array reference or the position changes.
        /// Because the color uses a reference hash, each fallback array creates a new hash and so a
        /// new version.
        /// </summary>
        long IHologramTextSource.GetHologramVersion() => GetHologramText().GetHashCode() ^ (HologramColor?.GetHashCode() ?? 0) ^ Pos.GetHashCode();
        float IHologramTextSource.GetHologramRange() => HologramRange;
        float IHologramTextSource.GetHologramHeightOffset() => HologramYOffset;
        bool IHologramTextSource.IsHologramVisible() => HologramVisible;
        bool IHologramTextSource.IsHologramVisibleThroughWalls() => HologramVisibleThroughWalls;

        internal void OnSnapshotUpdate(VsQuest.Systems.EncounterEngine.EncounterHudSnapshot snapshot)
        {
            mode?.OnSnapshotUpdate(snapshot);
        }

        // ── Helpers ────────────────────────────────────────
        public VsQuest.Systems.EncounterEngine.EncounterDefinition GetEncounterDefinition()
        {
            // Without an API or encounter ID there is nothing to look up, so null is returned.
            if (Api == null || string.IsNullOrWhiteSpace(EncounterId)) return null;
            try
            {
                // Clients read definitions from the HUD client system and servers from the runner
                // system. Failures are logged and return null.
                if (Api.IsClient()) return Api.ModLoader.GetModSystem<EncounterHudClientSystem>()?.GetDefinition(EncounterId);
                return Api.ModLoader.GetModSystem<EncounterRunnerSystem>()?.GetDefinition(EncounterId);
            }
            catch (System.Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[BlockEntityEncounterControl] Failed to get definition for {0}: {1}", new object[] { EncounterId, ex });
                return null;
            }
        }
    }
}
