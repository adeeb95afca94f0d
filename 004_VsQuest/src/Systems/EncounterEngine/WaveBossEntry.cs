/*
 * Holds one boss's settings for a wave as plain fields and prepares them for spawning. Phase adds
 * get their spawn presets resolved against the encounter definition. A top-level entry can be
 * layered over this one by WithOverrides, which works on a clone. An entry that names only a tag
 * is turned into a concrete entity code by picking at random among matching registered entity
 * types. IsValid accepts an entry with either a code or a tag.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Describes a boss mob within a wave, including combat properties and phases.
    /// </summary>
    public class WaveBossEntry
    {
        /// <summary>
        /// entityTag is used only when entityCode is blank; a set code always wins.
        /// </summary>
        public string entityCode;
        public string entityTag;
        public string bossKey;
        public float healthMult = 1f;
        public float damageMult = 1f;
        public int damageTierBonus = 0;
        public int tier = 0;
        public bool paired = false;
        public int pairedCount = 2;
        public double enrageTimerSeconds = 0;
        public List<BossPhaseTrigger> phases;

        /// <summary>
        /// Only phase adds are touched. Each one gets its spawn pattern and distances filled from
        /// its preset and then from the defaults.
        /// </summary>
        public void Resolve(EncounterDefinition def)
        {
            if (phases != null)
            {
                foreach (var phase in phases)
                {
                    if (phase?.adds != null)
                    {
                        foreach (var add in phase.adds)
                        {
                            add?.Resolve(def);
                        }
                    }
                }
            }
        }
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(entityCode) || !string.IsNullOrWhiteSpace(entityTag);
        }

        public WaveBossEntry Clone()
        {
            // Clone shares the phases list itself, so adding to or removing from a clone's list
            // also changes the original's.
            return new WaveBossEntry
            {
                entityCode = entityCode,
                entityTag = entityTag,
                bossKey = bossKey,
                healthMult = healthMult,
                damageMult = damageMult,
                damageTierBonus = damageTierBonus,
                tier = tier,
                paired = paired,
                pairedCount = pairedCount,
                enrageTimerSeconds = enrageTimerSeconds,
                phases = phases,
            };
        }

        /// <summary>
        /// Returns a clone with any non-default field overridden by the top-level wave boss entry.
        /// healthMult and damageMult use sentinel-based checks (1.0 = not overridden) since their field default is 1.0.
        /// </summary>
        public WaveBossEntry WithOverrides(WaveBossEntry top)
        {
            // Since default values mean "not set", a top value equal to the default never replaces
            // the base: top.pairedCount 2 leaves a base of 3, and top can switch paired on but
            // never off. entityCode and entityTag always come from this entry.
            if (top == null) return Clone();
            var result = Clone();

            if (!string.IsNullOrWhiteSpace(top.bossKey)) result.bossKey = top.bossKey;
            if (top.healthMult != 1f) result.healthMult = top.healthMult;
            if (top.damageMult != 1f) result.damageMult = top.damageMult;
            if (top.damageTierBonus != 0) result.damageTierBonus = top.damageTierBonus;
            if (top.tier != 0) result.tier = top.tier;
            if (top.paired) result.paired = true;
            if (top.pairedCount != 2) result.pairedCount = top.pairedCount;
            if (top.enrageTimerSeconds > 0) result.enrageTimerSeconds = top.enrageTimerSeconds;
            if (top.phases != null && top.phases.Count > 0) result.phases = top.phases;

            return result;
        }

        /// <summary>
        /// Returns this unchanged when a code is already set. Returns null when there is no tag, no
        /// registry or entity types, an empty tag set, or no matching type.
        /// </summary>
        public WaveBossEntry ResolveEntityTag(ICoreServerAPI sapi, Random rng)
        {
            if (this == null) return null;
            if (!string.IsNullOrWhiteSpace(entityCode)) return this;
            if (string.IsNullOrWhiteSpace(entityTag)) return null;
            if (sapi?.EntityTagRegistry == null || sapi.World?.EntityTypes == null) return null;
            var tagRegistry = sapi.EntityTagRegistry;
            if (tagRegistry == null) return null;

            var tags = default(Vintagestory.API.Datastructures.TagSetFast);
            // Tag names not known to the registry contribute nothing, so a tag string with no
            // known tags yields an empty set and a null result.
            tagRegistry.TryCreateTagSet(ref tags, entityTag);
            if (tags.IsEmpty) return null;

            var candidates = new List<Vintagestory.API.Common.Entities.EntityProperties>();
            // Candidates are the registered entity types with a code whose tags overlap the
            // requested set.
            foreach (var type in sapi.World.EntityTypes)
            {
                if (type?.Code != null && type.Tags.Overlaps(ref tags))
                    candidates.Add(type);
            }
            if (candidates.Count == 0) return null;

            // rng.Next(count) picks an index from 0 to count-1, so with three candidates each has
            // an equal chance.
            var picked = candidates[rng.Next(candidates.Count)];
            var resolved = Clone();
            resolved.entityCode = picked.Code.ToString();
            // A blank bossKey takes the chosen entity code, so the resolved boss always has a key.
            if (string.IsNullOrWhiteSpace(resolved.bossKey))
                resolved.bossKey = resolved.entityCode;
            return resolved;
        }
    }
}
