/*
 * Keeps a case-insensitive map of boss keys to an active flag, plus a cache of the entity found
 * for each key. A lookup first checks that the cached entity is still alive, not despawned and
 * still matches the key; otherwise it searches the world again with BossEntityFinder. A tick
 * listener started by Start runs ForceScan every 5 seconds to refresh every key and raise an event
 * when a key matches more than one live entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Systems.BossLifecycle;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Tracking
{
    /// <summary>
    /// Keeps, per registered boss key, the boss entity alive in the world (found by its key attribute),
    /// whether it is active, and reports a key that more than one live entity carries.
    /// </summary>
    public class BossEntityTracker : IBossEntityTracker
    {
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// The value is the active flag; only GetTrackedEntity consults it.
        /// </summary>
        private readonly Dictionary<string, bool> keys = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Entity> tracked = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
        private long listenerId;

        public event Action<string> OnDuplicateBossDetected;

        public BossEntityTracker(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public void Start()
        {
            // Repeated Start calls do nothing while a listener is registered.
            if (sapi?.Event == null || listenerId != 0) return;
            listenerId = sapi.Event.RegisterGameTickListener(_ => ForceScan(), 5000);
        }

        public void Stop()
        {
            if (listenerId != 0) sapi?.Event?.UnregisterGameTickListener(listenerId);
            listenerId = 0;
        }

        public void RegisterBossKey(string bossKey)
        {
            // An already registered key keeps its current active flag; new keys start active.
            if (string.IsNullOrWhiteSpace(bossKey) || keys.ContainsKey(bossKey)) return;
            keys[bossKey] = true;
        }

        public void UnregisterBossKey(string bossKey)
        {
            if (bossKey == null) return;
            keys.Remove(bossKey);
            tracked.Remove(bossKey);
        }

        public void SetBossActive(string bossKey, bool active) => SetActive(bossKey, active);

        public void SetActive(string bossKey, bool active)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return;
            // Unlike RegisterBossKey, this also adds a key that is not yet registered.
            keys[bossKey] = active;
        }

        public string[] GetTrackedBossKeys() => keys.Keys.ToArray();

        public Entity GetTrackedEntityAny(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return null;
            // A despawned entity (removed, soft-reset) is no longer in the world though it never died.
            if (tracked.TryGetValue(bossKey, out var e) && e != null && e.Alive && e.State != EnumEntityState.Despawned && BossEntityFinder.IsBoss(e, bossKey)) return e;
            e = new BossEntityFinder(sapi, bossKey).Find();
            // A failed search drops the stale cache entry, so the next call searches again.
            if (e != null) tracked[bossKey] = e; else tracked.Remove(bossKey);
            return e;
        }

        /// <summary>Null for a key that is not registered or is marked inactive.</summary>
        public Entity GetTrackedEntity(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey) || !keys.TryGetValue(bossKey, out bool active) || !active) return null;
            return GetTrackedEntityAny(bossKey);
        }

        public bool TryGetTrackedBossPosition(string bossKey, int tier, out Vec3d position)
        {
            // Uses the lookup that ignores the active flag, so an inactive boss still reports a
            // position. Returns false when no entity is found.
            var e = GetTrackedEntityAny(bossKey);
            position = e?.Pos?.XYZ;
            return position != null;
        }

        public void ForceScan()
        {
            var loaded = sapi?.World?.LoadedEntities;
            if (loaded == null) return;
            foreach (var key in keys.Keys.ToArray())
            {
                // Counts only alive entities. The event fires on every scan while the duplicate
                // remains, so two live bosses with one key raise it every 5 seconds.
                int count = loaded.Values.Count(e => e != null && e.Alive && BossEntityFinder.IsBoss(e, key));
                if (count > 1) OnDuplicateBossDetected?.Invoke(key);
                GetTrackedEntityAny(key);
            }
        }
    }
}
