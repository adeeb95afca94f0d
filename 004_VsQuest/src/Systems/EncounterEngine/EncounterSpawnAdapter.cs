using System;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Systems.BossLifecycle;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Adapter that converts WaveBossEntry to IBossSpawnConfig.
    /// Uses encounter anchor position instead of boss spawn points.
    /// </summary>
    public class EncounterSpawnAdapter : IBossSpawnConfig
    {
        private readonly WaveBossEntry bossEntry;
        private readonly Vec3d anchorPos;
        private readonly int dim;
        private readonly float activationRange;

        public EncounterSpawnAdapter(WaveBossEntry bossEntry, Vec3d anchorPos, int dim, float activationRange)
        {
            // Both the entry and the anchor are required, because every property below reads from
            // them without null checks.
            this.bossEntry = bossEntry ?? throw new ArgumentNullException(nameof(bossEntry));
            this.anchorPos = anchorPos ?? throw new ArgumentNullException(nameof(anchorPos));
            this.dim = dim;
            this.activationRange = activationRange;
        }

        public string BossKey => bossEntry.bossKey;
        public string EntityCode => bossEntry.entityCode;
        public bool IsValid => !string.IsNullOrWhiteSpace(bossEntry.entityCode) && !string.IsNullOrWhiteSpace(bossEntry.bossKey);
        public float ActivationRange => activationRange;

        /// <summary>
        /// Encounter bosses use a fixed one-hour idle soft reset and a quarter-hour anti-spam
        /// window, whatever the boss entry says.
        /// </summary>
        public double SoftResetIdleHours => 1.0;

        // Respawn and relocation disabled for encounters
        public double RespawnHours => 0;
        /// <summary>
        /// Zero intervals mean no relocation or respawn timing for encounter bosses.
        /// </summary>
        public double RelocateIntervalHours => 0;
        public double SoftResetAntiSpamHours => 0.25;
        public double NoRelocateAfterDamageHours => 0;

        // Use encounter anchor as the only spawn point
        public int SpawnPointCount => 1;

        /// <summary>
        /// Only index 0 is valid; the dimension is filled in even on failure, while the point stays
        /// null.
        /// </summary>
        public bool TryGetSpawnPoint(int index, out Vec3d point, out int dimension)
        {
            point = null;
            dimension = dim;

            if (index != 0) return false;

            // Return a copy of the anchor position
            point = new Vec3d(anchorPos.X, anchorPos.Y, anchorPos.Z);

            return true;
        }
    }
}
