using System;
using ArcanumLib.Core;
using ArcanumLib.Progression;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Progression
{
    /// <summary>
    /// Pity system: a thin delegate over Arcanum's <see cref="ArcanumLib.Progression.IPityTracker"/> — this mod's own save
    /// key is kept reachable as a legacy fallback so prior state migrates. Other consumers should resolve
    /// <see cref="ArcanumLib.Progression.IPityProvider"/> from <see cref="ArcanumServices"/> directly.
    /// </summary>
    public class PitySystem : ModSystem, IPityProvider
    {
        /// <summary>
        /// Reused as a fallback key so pity state saved by this mod before the shared tracker
        /// existed is still found.
        /// </summary>
        private const string LegacySaveKey = "brinevan:pity:data";

        private ICoreServerAPI sapi;

        /// <summary>
        /// Construction does nothing; the tracker is ensured only at server start or via the
        /// API-taking constructor.
        /// </summary>
        public PitySystem() : base() { }

        public PitySystem(ICoreServerAPI sapi) : base()
        {
            this.sapi = sapi;
            EnsureTracker();
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            EnsureTracker();
        }

        private void EnsureTracker()
        {
            // Another consumer may already own the service.
            var existing = ArcanumServices.Get<IPityTracker>(ArcanumServiceScope.Server);
            // Only the first consumer creates the tracker, registering it under its concrete type
            // and both interfaces so every lookup resolves to the same instance.
            if (existing == null)
            {
                var tracker = new PityTracker(sapi, LegacySaveKey);
                ArcanumServices.Register(tracker, ArcanumServiceScope.Server);
                ArcanumServices.Register<IPityTracker>(tracker, ArcanumServiceScope.Server);
                ArcanumServices.Register<IPityProvider>(tracker, ArcanumServiceScope.Server);
                existing = tracker;
            }
            // Runs even when another consumer owns the tracker, so this mod's legacy data is still
            // read.
            existing.AddLegacyFallbackKey(LegacySaveKey);
            existing.Initialize();
        }

        /// <summary>Call this AFTER every purchase — feeds Arcanum's shared pity tracker.</summary>
        public void RecordOpen(string playerUid, string definitionId, int qualityTier)
        {
            ((IPityProvider)PityTracker.Current)?.RecordOpen(playerUid, definitionId, qualityTier);
        }

        /// <summary>Returns the guaranteed quality floor for this roll (0 = no guarantee).</summary>
        public int GetGuaranteedQuality(string playerUid, string definitionId)
        {
            // With no live tracker the answer is 0, meaning no guarantee.
            return ((IPityProvider)PityTracker.Current)?.GetGuaranteedQuality(playerUid, definitionId) ?? 0;
        }

        public PityCounters GetCounters(string playerUid, string definitionId)
        {
            // Returns null when no tracker is live.
            return ((IPityProvider)PityTracker.Current)?.GetCounters(playerUid, definitionId);
        }

        public bool TryGetDefinition(string definitionId, out PityDefinition definition)
        {
            // Without a tracker the out value is null and the result false.
            if (PityTracker.Current != null)
                return ((IPityProvider)PityTracker.Current).TryGetDefinition(definitionId, out definition);
            definition = null;
            return false;
        }

        /// <summary>
        /// Register a pity definition at runtime.
        /// Thin delegate to <see cref="PityTracker.RegisterDefinition"/>.
        /// </summary>
        public void RegisterDefinition(PityDefinition def)
        {
            PityTracker.Current?.RegisterDefinition(def);
        }

        /// <summary>
        /// Register the pity definitions for a vendor family in one call.
        /// Thin delegate to <see cref="PityTracker.RegisterPityDefinitions"/>.
        /// </summary>
        public void RegisterPityDefinitions(string prefix, int radiantCap, int abyssalCap,
            string radiantNameKey = null, string abyssalNameKey = null)
        {
            PityTracker.Current?.RegisterPityDefinitions(prefix, radiantCap, abyssalCap,
                radiantNameKey, abyssalNameKey);
        }

        public void ResetPlayerData(string playerUid)
        {
            PityTracker.Current?.ResetPlayerData(playerUid);
        }

        public void Save()
        {
            PityTracker.Current?.Save();
        }

        public override void Dispose()
        {
            try
            {
                // Saves whichever tracker is registered, including one owned by another consumer;
                // a failure is logged and never thrown out of Dispose.
                ArcanumServices.Get<IPityTracker>(ArcanumServiceScope.Server)?.Save();
            }
            catch (Exception ex)
            {
                sapi?.Logger.Warning("[PitySystem] Failed to save: {0}", ex.Message);
            }
        }
    }
}
