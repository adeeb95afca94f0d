using ArcanumLib.Data;
using ArcanumLib.Randomization;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Systems.EncounterEngine;

public class EncounterAffixPool
{
    public List<EncounterAffixDefinition> affixes = new();

    public int rollCount = 1;

    /// <summary>
    /// Per-tier override for affix count. Key is the boss tier.
    /// Falls back to <see cref="rollCount"/> when the specific tier is missing.
    /// </summary>
    public Dictionary<int, int>? rollCountPerTier;

    /// <summary>Maximum number of affixes of the same <see cref="EncounterAffixDefinition.category"/>.
    /// Prevents rolling e.g. two defensive affixes. 0 = unlimited.</summary>
    public int maxPerCategory = 1;

    /// <summary>
    /// Resolves the tier-specific affix count. Falls back to the scalar
    /// <see cref="rollCount"/> when the tier isn't listed in the pool's
    /// per-tier map.
    /// </summary>
    public int GetRollCount(int tier)
    {
        if (rollCountPerTier != null &&
            rollCountPerTier.TryGetValue(tier, out var perTier))
            return perTier;
        return rollCount;
    }

    public bool IsValid()
    {
        if (affixes == null || affixes.Count == 0) return false;
        foreach (var a in affixes)
        {
            // One invalid or null entry invalidates the whole pool, so RollAffixes then yields
            // nothing.
            if (a == null || !a.IsValid()) return false;
        }
        return true;
    }
}

/// <summary>
/// A single affix definition. A boss may roll multiple affixes per spawn,
/// stacking their effects.
///
/// <para><c>category</c> groups competing affixes: an encounter pool can
/// enforce a cap per category so a boss can\'t spawn with, e.g., two
/// defensive affixes. The cap lives on the pool, not the affix.</para>
/// </summary>
public class EncounterAffixDefinition
{
    public string? affixId;
    public string category = "offensive";
    public float weight = 1f;
    public int minTier = 1;

    // Combined multipliers are multiplied together when multiple affixes roll.
    public float damageMult = 1f;
    public float healthMult = 1f;
    public float speedMult = 1f;

    // Optional entity abilities granted by this affix.
    public List<string>? grantedAbilities;

    public string? nameKey;
    public string? visualEffect;
    public int particleColor;
    public string? rollSound;

    public bool IsValid()
    {
        // A zero or negative weight makes the affix invalid rather than merely never picked.
        return !string.IsNullOrWhiteSpace(affixId) && weight > 0f;
    }
}

/// <summary>
/// Affix rolling and effects system for encounter engine bosses.
/// Picks N affixes from a weighted pool, stacks their multipliers, and plays
/// the per-affix roll sound.
/// </summary>
public class EncounterAffixSystem
{
    private readonly ICoreServerAPI? sapi;
    private readonly Random rng;

    public event Action<string, List<string>>? OnAffixesRolled;

    public EncounterAffixSystem(ICoreServerAPI? sapi)
    {
        this.sapi = sapi;
        rng = new Random();
    }

    /// <summary>
    /// Rolls a set of affixes from the pool for a specific tier.
    /// Uses independent weighted rolls (non-repeating) per affix count.
    /// </summary>
    /// <param name="pool">Affix pool to roll from.</param>
    /// <param name="tier">Target tier (filters affixes by minTier, capped by per-tier rollCount).</param>
    public List<EncounterAffixDefinition> RollAffixes(EncounterAffixPool pool, int tier)
    {
        if (pool == null || !pool.IsValid())
            return new List<EncounterAffixDefinition>();

        var count = pool.GetRollCount(tier);

        // Filter by tier
        var eligibleAffixes = pool.affixes
            .Where(a => a != null && a.IsValid() && a.minTier <= tier)
            .ToList();

        if (eligibleAffixes.Count == 0)
            return new List<EncounterAffixDefinition>();

        var rolled = new List<EncounterAffixDefinition>();
        var usedCategories = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Stops early when the pool runs out, so fewer than count affixes may be returned.
        for (int i = 0; i < count && eligibleAffixes.Count > 0; i++)
        {
            // Re-filtered each pass because category counts change after every pick.
            var available = eligibleAffixes
                .Where(a =>
                {
                    if (pool.maxPerCategory > 0 && !string.IsNullOrWhiteSpace(a.category))
                    {
                        usedCategories.TryGetValue(a.category!, out var used);
                        if (used >= pool.maxPerCategory) return false;
                    }
                    return true;
                })
                .ToList();

            if (available.Count == 0)
                break;

            var selected = WeightedRandom.PickOrDefault(available, a => a.weight, rng);
            if (selected == null)
                break;

            rolled.Add(selected);
            // Removing the pick keeps rolls non-repeating within one spawn.
            eligibleAffixes.Remove(selected);

            if (pool.maxPerCategory > 0 && !string.IsNullOrWhiteSpace(selected.category))
            {
                usedCategories.TryGetValue(selected.category!, out var used);
                usedCategories[selected.category!] = used + 1;
            }
        }

        return rolled;
    }

    public void ApplyAffixes(Entity entity, List<EncounterAffixDefinition> affixes)
    {
        if (entity == null || affixes == null || affixes.Count == 0)
            return;

        // Combine all multipliers
        float combinedDamageMult = 1.0f;
        float combinedHealthMult = 1.0f;
        float combinedSpeedMult = 1.0f;

        foreach (var affix in affixes)
        {
            // Multipliers stack multiplicatively: 1.2 and 1.5 damage give 1.8.
            combinedDamageMult *= affix.damageMult;
            combinedHealthMult *= affix.healthMult;
            combinedSpeedMult *= affix.speedMult;
        }

        var healthBehavior = entity.GetBehavior<EntityBehaviorHealth>();
        // Health is refilled to the new maximum, so applying after damage heals the boss; applying
        // twice compounds the multiplier.
        if (healthBehavior != null && combinedHealthMult != 1.0f)
        {
            healthBehavior.MaxHealth *= combinedHealthMult;
            healthBehavior.Health = healthBehavior.MaxHealth;
        }

        // Store multipliers as watched attributes so other systems can read them
        if (entity.WatchedAttributes != null)
        {
            // Health is applied directly, so only damage and speed are published for other
            // systems.
            WatchedAttributesExtensions.SetAndMarkDirty(entity, "brinevan:affix:damageMult", combinedDamageMult);
            WatchedAttributesExtensions.SetAndMarkDirty(entity, "brinevan:affix:speedMult", combinedSpeedMult);
        }
    }

    public void PlayAffixEffects(Entity entity, List<EncounterAffixDefinition> affixes, string bossKey)
    {
        if (sapi == null || entity == null || affixes == null)
            return;

        foreach (var affix in affixes)
        {
            // Play affix roll sound
            if (!string.IsNullOrWhiteSpace(affix.rollSound))
            {
                try
                {
                    var pos = entity.Pos?.XYZ;
                    if (pos != null)
                    {
                        // Sound is played one block above the entity position and heard within 32
                        // blocks.
                        sapi.World.PlaySoundAt(new AssetLocation(affix.rollSound), pos.X, pos.Y + 1.0, pos.Z, null, true, 32);
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/challenges",
                        "[EncounterAffixSystem] Failed to play affix sound for bossKey={0}, affixId={1}: {2}",
                        bossKey, affix.affixId, ex);
                }
            }
        }

        // Raised even when no affix has a sound, once per call.
        OnAffixesRolled?.Invoke(bossKey, affixes.Select(a => a.affixId).ToList()!);
    }

    /// <summary>
    /// Gets combined multiplier values from a list of affixes.
    /// </summary>
    public static (float damageMult, float healthMult, float speedMult) GetCombinedModifiers(List<EncounterAffixDefinition>? affixes)
    {
        if (affixes == null || affixes.Count == 0)
            return (1.0f, 1.0f, 1.0f);

        float damage = 1.0f;
        float health = 1.0f;
        float speed = 1.0f;

        foreach (var affix in affixes)
        {
            // Null entries are skipped here, whereas ApplyAffixes assumes none.
            if (affix == null) continue;
            damage *= affix.damageMult;
            health *= affix.healthMult;
            speed *= affix.speedMult;
        }

        return (damage, health, speed);
    }

    /// <summary>
    /// Gets all granted ability codes from a list of affixes.
    /// </summary>
    public static List<string> GetGrantedAbilities(List<EncounterAffixDefinition>? affixes)
    {
        var abilities = new List<string>();

        if (affixes == null)
            return abilities;

        foreach (var affix in affixes)
        {
            if (affix?.grantedAbilities == null)
                continue;

            foreach (var ability in affix.grantedAbilities)
            {
                // Keeps first-seen order and drops duplicates granted by several affixes; the
                // check is case-sensitive.
                if (!string.IsNullOrWhiteSpace(ability) && !abilities.Contains(ability))
                    abilities.Add(ability);
            }
        }

        return abilities;
    }
}
