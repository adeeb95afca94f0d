using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Definition for a single wave in an encounter.
    /// </summary>
    public class WaveDefinition
    {
        public string waveId;

        public bool isMiniboss = false;

        public List<WaveMobEntry> mobs;

        // Boss configuration
        public WaveBossEntry boss;
        public WaveBossEntry secondaryBoss;
        public bool linkedHealth = false;

        // Boss pool references
        public List<WaveBossEntry> bossPool;
        public string bossPoolRef;
        public List<WaveBossEntry> secondaryBossPool;
        public string secondaryBossPoolRef;

        public EncounterStartEffects waveEffects;

        /// <summary>
        /// Optional wave-level start effect template key, resolved from the encounter's
        /// waveEffectTemplates registry. When set, the named template's effects are merged as a base
        /// before waveEffects overrides are applied.
        /// </summary>
        public string waveEffectTemplate;

        /// <summary>
        /// What ends this wave.
        /// "allKilled" (default) — all non-ignored mobs in this wave must die.
        /// "killCount" — the wave ends as soon as killCount qualifying kills are reached.
        /// </summary>
        public string clearCondition = "allKilled";

        /// <summary>
        /// Required kills when clearCondition = "killCount". Qualifying kills = total mob count minus ignored mobs.
        /// Ignored by "allKilled".
        /// </summary>
        public int killCount = 0;

        /// <summary>
        /// Delay in ms between each mob spawn within this wave.
        /// </summary>
        public int delayBetweenSpawnsMs = 500;

        /// <summary>
        /// Delay in ms before this wave starts (after the previous wave is cleared).
        /// </summary>
        public int delayBeforeWaveMs = 2000;

        /// <summary>
        /// Resolves preset references on each mob entry and its boss phase triggers.
        /// </summary>
        public void Resolve(EncounterDefinition def)
        {
            // Resolve wave-level template first (base layer), then let waveEffects override.
            if (def?.waveEffectTemplates != null && !string.IsNullOrWhiteSpace(waveEffectTemplate) &&
                def.waveEffectTemplates.TryGetValue(waveEffectTemplate, out var wet))
            {
                // With no inline waveEffects the template is cloned, so later overrides never
                // write into the shared template held by the encounter registry.
                if (waveEffects == null)
                    waveEffects = wet.Clone();
                else
                    waveEffects.MergeWithTemplate(wet);
            }

            // Runs after the template merge so the merged result, not only the inline part, gets
            // resolved.
            waveEffects?.Resolve();

            // Pool refs are expanded before the loops below so entries pulled from the registry
            // are resolved along with inline ones.
            ResolveBossPoolRef(def);
            ResolveSecondaryBossPoolRef(def);

            if (mobs != null)
            {
                foreach (var mob in mobs)
                    mob?.Resolve(def);
            }

            if (boss?.phases != null)
            {
                foreach (var phase in boss.phases)
                {
                    if (phase?.adds != null)
                    {
                        foreach (var add in phase.adds)
                            add?.Resolve(def);
                    }
                }
            }

            if (secondaryBoss?.phases != null)
            {
                // Only adds inside phases need resolving; the boss entries themselves carry no
                // spawn preset.
                foreach (var phase in secondaryBoss!.phases)
                {
                    if (phase?.adds != null)
                    {
                        foreach (var add in phase.adds)
                            add?.Resolve(def);
                    }
                }
            }

            if (bossPool != null)
            {
                foreach (var e in bossPool)
                    e?.Resolve(def);
            }

            if (secondaryBossPool != null)
            {
                foreach (var e in secondaryBossPool)
                    e?.Resolve(def);
            }
        }

        private void ResolveBossPoolRef(EncounterDefinition def)
        {
            // An inline bossPool always wins; the ref is only consulted when no inline list
            // exists, and a missing or empty registry result leaves bossPool null.
            if (bossPool == null && !string.IsNullOrWhiteSpace(bossPoolRef) && def != null)
            {
                var refEntries = def.bossPoolRegistry?.GetResolvedEntries(bossPoolRef);
                if (refEntries != null && refEntries.Count > 0)
                {
                    bossPool = refEntries;
                }
                else
                {
                    // Only a warning is logged; the wave can still load and IsValid counts the ref
                    // as a pool.
                    QuestLog.Warning("encounter/combat", "[WaveDefinition] Boss pool reference '{0}' not found in encounter '{1}'.", bossPoolRef, def.encounterId);
                }
            }
        }

        private void ResolveSecondaryBossPoolRef(EncounterDefinition def)
        {
            // Same rule as the primary pool: inline secondaryBossPool takes precedence over
            // secondaryBossPoolRef.
            if (secondaryBossPool == null && !string.IsNullOrWhiteSpace(secondaryBossPoolRef) && def != null)
            {
                var refEntries = def.bossPoolRegistry?.GetResolvedEntries(secondaryBossPoolRef);
                if (refEntries != null && refEntries.Count > 0)
                {
                    secondaryBossPool = refEntries;
                }
                else
                {
                    QuestLog.Warning("encounter/combat", "[WaveDefinition] Secondary boss pool reference '{0}' not found in encounter '{1}'.", secondaryBossPoolRef, def.encounterId);
                }
            }
        }

        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(waveId)) return false;
            // Only these two exact, case-sensitive strings are accepted; anything else makes the
            // wave invalid.
            if (clearCondition != "allKilled" && clearCondition != "killCount") return false;
            if (delayBetweenSpawnsMs < 0) return false;
            if (delayBeforeWaveMs < 0) return false;
            // A killCount of 0 passes here, and the upper-bound check below skips it.
            if (killCount < 0) return false;

            var hasMobs = mobs != null && mobs.Count > 0;
            if (hasMobs)
            {
                foreach (var m in mobs)
                    if (m == null || !m.IsValid()) return false;
            }

            // A boss with neither entityCode nor entityTag is not rejected; it simply does not
            // count as content.
            var hasDirectBoss  = boss != null && boss.IsValid();
            var hasSecondaryBoss = secondaryBoss != null && secondaryBoss.IsValid();

            // Boss pool or boss pool ref
            bool hasBossPool = false;
            if (bossPool != null && bossPool.Count > 0)
            {
                hasBossPool = true;
                foreach (var bpe in bossPool)
                    if (bpe == null || !bpe.IsValid()) return false;
            }
            else if (!string.IsNullOrWhiteSpace(bossPoolRef))
            {
                // An unresolved ref still counts as a pool, so validation before Resolve does not
                // depend on registry lookup.
                hasBossPool = true;
            }

            bool hasSecondaryBossPool = false;
            if (secondaryBossPool != null && secondaryBossPool.Count > 0)
            {
                hasSecondaryBossPool = true;
                foreach (var sbe in secondaryBossPool)
                    if (sbe == null || !sbe.IsValid()) return false;
            }
            else if (!string.IsNullOrWhiteSpace(secondaryBossPoolRef))
            {
                hasSecondaryBossPool = true;
            }

            // A wave needs at least one source of enemies: mobs, a boss, or a pool or pool ref.
            if (!hasMobs && !hasDirectBoss && !hasSecondaryBoss && !hasBossPool && !hasSecondaryBossPool) return false;

            // killCount must not exceed the sum of mob counts when mobs exist.
            if (clearCondition == "killCount" && hasMobs)
            {
                // Don't count ignored adds — they don't contribute to the wave clear.
                var qualifyingMax = 0;
                foreach (var m in mobs!)
                {
                    // Example: mobs of count 3, 2 and an ignored 4 give qualifyingMax 5, so
                    // killCount 6 is rejected.
                    if (m != null && !m.ignoreForWaveClear) qualifyingMax += m.count;
                }
                if (killCount > 0 && killCount > qualifyingMax) return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors the checks in IsValid, so a bossPoolRef counts even before it has been resolved.
        /// </summary>
        public bool HasBoss => (boss != null && boss.IsValid()) || (bossPool != null && bossPool.Count > 0) || !string.IsNullOrWhiteSpace(bossPoolRef);
        public bool HasSecondaryBoss => (secondaryBoss != null && secondaryBoss.IsValid()) || (secondaryBossPool != null && secondaryBossPool.Count > 0) || !string.IsNullOrWhiteSpace(secondaryBossPoolRef);
    }
}
