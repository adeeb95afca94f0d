using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using VsQuest.Systems.BossLifecycle;

namespace VsQuest.Systems.EncounterEngine {
    /// <summary>
    /// Ambient-specific wrapper around a runtime spawn definition that exposes
    /// the cadence/IBossSpawnConfig interface the shared BossSpawnLifecycle
    /// runtime needs. Holds the boss data + a config snapshot + a callback to
    /// resolve per-anchor coordinates so the runtime layer stays completely
    /// mode-agnostic.
    /// </summary>
    public class AmbientSpawnAdapter : IBossSpawnConfig {
        private readonly AmbientBossEntry _boss;
        private readonly EncounterModeConfig _config;
        /// <summary>
        /// The delegate runs on every call, so count and index lookups always see the current point
        /// list; an index can go stale between SpawnPointCount and TryGetSpawnPoint.
        /// </summary>
        private readonly Func<List<AmbientAnchorPoint>> _getOrderedPoints;

        public AmbientSpawnAdapter(
            AmbientBossEntry boss,
            EncounterModeConfig config,
            Func<List<AmbientAnchorPoint>> getOrderedPoints) {
            _boss = boss;
            _config = config;
            _getOrderedPoints = getOrderedPoints;
        }

        public string BossKey => _boss.bossKey;
        public string EntityCode => _boss.GetEntityCode();
        /// <summary>
        /// Null-checks _boss here, yet BossKey and EntityCode dereference it unguarded, so callers
        /// should test IsValid before touching them.
        /// </summary>
        public bool IsValid => _boss != null && _boss.IsValid();

        public float ActivationRange => _config.GetActivationRange(_boss);
        // Soft-reset timings come from the config-level values with a fixed
        // fallback; the other timings are resolved through the config.
        public double SoftResetIdleHours => _config.softResetIdleHours > 0 ? _config.softResetIdleHours : 1.0;
        public double RespawnHours => _config.GetRespawnHours(_boss);
        public double RelocateIntervalHours => _config.GetRelocateIntervalHours(_boss);
        public double SoftResetAntiSpamHours => _config.softResetAntiSpamHours > 0 ? _config.softResetAntiSpamHours : 0.25;
        public double NoRelocateAfterDamageHours => _config.GetNoRelocateAfterDamageHours();

        /// <summary>
        /// A null list from the delegate counts as zero points rather than throwing.
        /// </summary>
        public int SpawnPointCount => _getOrderedPoints()?.Count ?? 0;

        /// <summary>
        /// Returns false with point null and dim 0 for a null list, an out-of-range index or a null
        /// anchor entry.
        /// </summary>
        public bool TryGetSpawnPoint(int index, out Vec3d point, out int dim) {
            point = null;
            dim = 0;
            var points = _getOrderedPoints();
            if (points == null || index < 0 || index >= points.Count) return false;
            var ap = points[index];
            if (ap == null) return false;
            dim = ap.Dimension;
            // Dimension is read from the anchor alongside the position, so a point is only usable
            // together with its dim.
            point = ap.GetSpawnPosition();
            return true;
        }

        /// <summary>
        /// Direct anchor reference for the given spawn index.
        /// Null when the index is out of range.
        /// </summary>
        public AmbientAnchorPoint GetAnchorPoint(int index) {
            var points = _getOrderedPoints();
            if (points == null || index < 0 || index >= points.Count) return null;
            return points[index];
        }
    }
}
