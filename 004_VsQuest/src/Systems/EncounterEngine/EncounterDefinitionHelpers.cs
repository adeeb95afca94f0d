/*
 * Maps an encounter's status and wave progress to a storm intensity from 0 to 1; it is 0 without a
 * storm or when the encounter is neither active nor preparing, and 0.2 while preparing.
 */
using System;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Helpers for EncounterDefinition that need access to other encounter state.
    /// </summary>
    public static class EncounterDefinitionHelpers
    {
        public static float ComputeStormIntensity(EncounterDefinition def, EncounterState state)
        {
            if (def?.storm == null) return 0f;
            if (state.status != EncounterStatus.Active && state.status != EncounterStatus.Preparing) return 0f;
            if (state.status == EncounterStatus.Preparing) return 0.2f;

            if (state.totalWaves > 0)
            {
                float progress = (float)state.currentWaveIndex / state.totalWaves;
                // Intensity rises linearly from 0.2 to 1 across the waves. For example, wave index
                // 3 of 6 gives 0.2 + 0.5 * 0.8 = 0.6, and a spawned boss adds 0.15, capped at 1.
                progress = 0.2f + progress * 0.8f;
                if (state.bossSpawned) progress = Math.Min(1f, progress + 0.15f);
                return Math.Clamp(progress, 0f, 1f);
            }

            // With no wave count, the ramp runs over endlessRampWaves (10 when unset or not
            // positive), and intensity jumps straight to 1 once the boss spawns.
            var rampWaves = def?.storm?.endlessRampWaves ?? 10;
            if (rampWaves <= 0) rampWaves = 10;
            return state.bossSpawned ? 1f : Math.Clamp(0.2f + (float)state.currentWaveIndex / rampWaves * 0.8f, 0f, 1f);
        }
    }
}
