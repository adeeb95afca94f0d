/*
 * Generates procedural bounty contracts for a server bounty board and rotates them separately for
 * each rarity tier. Rotate checks each configured rarity against the world calendar, drops that
 * tier's open server contracts, asks the fund to release reserves, and calls Generate a rolled
 * number of times. Generate builds a contract and, on the common tier, may fill it from a seasonal
 * template; otherwise it draws a kind and a weighted target from the configured pools. It rejects
 * untrackable, unsuitable or duplicate picks, then has the fund pledge rewards, retrying up to 20
 * times. Demand is rolled from ranges and scaled by the rarity multiplier and a keyword-based
 * target scale, and wildcard targets with exclusions are narrowed to one variant family. One
 * Random instance serves every roll and is also handed to the seasonal provider and the fund.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Helpers;
using ArcanumLib.Helpers.Registry;
using ArcanumLib.Randomization;
using ArcanumLib.Text;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
namespace VsQuest.Systems.ProceduralBounty;

public class BountyGeneratorService
{
    private readonly ICoreServerAPI sapi;
    private readonly BountyConfig config;
    private readonly BountyFundService fund;
    private readonly SeasonalBountyProvider seasonal;
    private readonly BountyTargetValidator targetValidator;
    /// <summary>
    /// One generator serves every roll in this class and is also passed to the seasonal provider
    /// and the fund, so all rotation randomness flows through this instance; it is unseeded, so
    /// results differ between runs.
    /// </summary>
    private readonly Random rng = new Random();

    /// <summary>
    /// seasonal may be null; Generate then never applies a template, because it only does so when
    /// PickTemplate returned one.
    /// </summary>
    public BountyGeneratorService(ICoreServerAPI sapi, BountyConfig config, BountyFundService fund, SeasonalBountyProvider seasonal)
    {
        this.sapi = sapi;
        this.config = config;
        this.fund = fund;
        this.seasonal = seasonal;
        // The validator is built here from the server API and answers both the pre-check in
        // CanTrack and the per-target check in ApplyPoolTarget.
        this.targetValidator = new BountyTargetValidator(sapi);
    }

    /// <summary>
    /// Call this with the board state; each rarity tier rotates on its own timer, keyed by rarity
    /// Id in LastRotationTotalDays, and the state's Contracts list is changed in place.
    /// </summary>
    public void Rotate(BountyBoardState state)
    {
        // With no config or no rarities nothing rotates and no timestamps are written.
        if (config?.Rarities == null || config.Rarities.Count == 0) return;
        double totalDays = sapi.World.Calendar.TotalDays;

        foreach (var rarity in config.Rarities)
        {
            // Tiers without an Id are skipped because the Id keys both the rotation timer and the
            // contract's Rarity field.
            if (rarity == null || string.IsNullOrWhiteSpace(rarity.Id)) continue;

            // Rotation timing: rotate this rarity tier if enough time has passed since its last rotation.
            state.LastRotationTotalDays.TryGetValue(rarity.Id, out double lastRot);
            // Refresh hours become days, floored at 0.01 so a zero or negative setting cannot make
            // the interval zero; e.g. RefreshHours 48 gives 2 days, so a tier last rotated at day
            // 10.5 rotates again once TotalDays reaches 12.5.
            double rotDays = Math.Max(0.01, rarity.RefreshHours / 24.0);
            // A missing entry reads as 0, which counts as never rotated, so a tier always rotates
            // on its first call.
            if (lastRot > 0 && totalDays - lastRot < rotDays)
            {
                // Not time yet, skip this rarity tier.
                continue;
            }

            // Expire old contracts of this rarity and release their reserves.
            state.Contracts.RemoveAll(c => string.Equals(c.Source, "server", StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(c.Rarity, rarity.Id, StringComparison.OrdinalIgnoreCase)
                                        && c.State != "claimed");

            // Runs after the removal so the fund sees the trimmed contract list; it is called once
            // per rotating tier and receives the whole state.
            fund.ReleaseUnclaimedReserves(state);

            // Generate new contracts for this rotation.
            var thisRotation = new List<BountyContract>();
            // The rolled count is an upper bound: Generate can return null after its retries, so a
            // tier may end up with fewer contracts than rolled.
            int count = RollContractsPerRotation(rarity);
            for (int i = 0; i < count; i++)
            {
                var generated = Generate(rarity, state, thisRotation);
                if (generated != null)
                {
                    // Each contract goes into both lists: thisRotation lets later Generate calls
                    // in this loop reject repeats within the batch, and state.Contracts puts it on
                    // the board.
                    thisRotation.Add(generated);
                    state.Contracts.Add(generated);
                }
            }

            // The timestamp is written even when fewer or no contracts were produced, so a tier
            // that produced nothing waits a full interval before trying again.
            state.LastRotationTotalDays[rarity.Id] = totalDays;
        }
    }

    /// <summary>
    /// Builds one open server contract for the tier, or returns null after 20 failed attempts. An
    /// attempt fails when no pool target fits, the result duplicates an existing contract, or the
    /// fund pledges no rewards. Each attempt starts from a fresh contract with a new Id, so nothing
    /// from a failed attempt carries over.
    /// </summary>
    public BountyContract Generate(BountyRarityConfig rarity, BountyBoardState state, List<BountyContract> thisRotation = null)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            var contract = new BountyContract
            {
                Id = Guid.NewGuid().ToString("N"),
                Source = "server",
                Rarity = rarity.Id,
                CreatedTotalDays = sapi.World.Calendar.TotalDays,
                State = "open"
            };

            double expireDays = RollExpireDays(rarity);
            // A roll of zero means no expiry, leaving ExpireTotalDays at its default.
            if (expireDays > 0) contract.ExpireTotalDays = contract.CreatedTotalDays + expireDays;

            // Seasonal flavor injection: On Common rarity, if seasonal template picks it, we intercept.
            var template = seasonal?.PickTemplate(sapi, rng);
            // Seasonal templates apply only to the common tier and then only half the time; the
            // template is still requested on every attempt, whatever the tier.
            if (template != null && string.Equals(rarity.Id, "common", StringComparison.OrdinalIgnoreCase) && rng.NextDouble() < 0.5)
            {
                ApplySeasonalTemplate(contract, template, rarity);
            }

            // A contract with no kind yet, or a seasonal one the validator cannot track, falls
            // back to the pools; if the pools have nothing usable, the whole attempt is retried.
            if (string.IsNullOrWhiteSpace(contract.Kind) || !CanTrack(contract))
            {
                // fall back to the configured target pools
                if (!ApplyPoolTarget(contract, rarity)) continue;
                // SeasonTag is cleared because the contract now comes from the pools, and the tag
                // is part of the duplicate signature.
                contract.SeasonTag = null;
            }

            // The duplicate check runs before pledging, so a rejected candidate never reaches the
            // fund.
            if (IsDuplicate(contract, state, thisRotation)) continue;

            ResolveTargetName(contract);
            fund.PledgeForContract(state, contract, config.Pools, rarity, rng);
            // A contract the fund left without rewards is discarded, and the loop tries again.
            if (contract.Rewards.Count == 0) continue;
            return contract;
        }
        return null;
    }

    /// <summary>
    /// An explicit min/max range takes priority over ExpireDays; e.g. min 2 and max 5 give a
    /// uniform value in [2, 5), and a max below min collapses to min. Otherwise ExpireDays 10 gives
    /// 10 plus or minus 20 percent, i.e. [8, 12), floored at 0.1. Returns 0 when neither is set,
    /// meaning the contract never expires.
    /// </summary>
    private double RollExpireDays(BountyRarityConfig rarity)
    {
        if (rarity == null) return 0;
        double min = rarity.ExpireDaysMin;
        double max = rarity.ExpireDaysMax;
        if (min > 0 || max > 0)
        {
            min = Math.Max(0, min);
            max = Math.Max(min, max);
            return min + rng.NextDouble() * (max - min);
        }
        if (rarity.ExpireDays > 0)
        {
            double variance = rarity.ExpireDays * 0.2;
            return Math.Max(0.1, rarity.ExpireDays - variance + rng.NextDouble() * (2 * variance));
        }
        return 0;
    }

    /// <summary>
    /// Fills kind, demand and target from a seasonal template and tags the contract with the active
    /// season's Id; this is only reached when PickTemplate returned a template, so the seasonal
    /// provider is non-null here.
    /// </summary>
    private void ApplySeasonalTemplate(BountyContract contract, BountySeasonalTemplate template, BountyRarityConfig rarity)
    {
        contract.SeasonTag = seasonal.GetActiveSeason(sapi)?.Id;
        contract.Kind = NormalizeKind(template.Kind);
        contract.Demand = RollDemand(template.Demand, rarity, contract.Kind);
        // Kill templates written as "tag:xyz" store only the text xyz in TargetTag and leave
        // TargetCode unset; CanTrack adds the prefix back when validating.
        if (contract.Kind == "kill_entity" && template.Target != null && template.Target.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
        {
            contract.TargetTag = template.Target.Substring(4);
        }
        else if (contract.Kind == "complete_encounter")
        {
            var (encounterId, difficultyId) = ParseEncounterTarget(template.Target);
            contract.TargetCode = encounterId;
            contract.TargetDifficulty = difficultyId;
            ResolveEncounterNames(contract, encounterId, difficultyId);
        }
        else
        {
            // Every other case, including kill templates without a tag prefix, uses the template
            // target as a literal code with the template's display name.
            contract.TargetCode = template.Target;
            contract.TargetName = template.TargetName;
        }
    }

    /// <summary>
    /// Returns true after writing kind, demand, target and reward multiplier onto the contract, or
    /// false when no pool yields a target that is both trackable and suitable for this tier.
    /// </summary>
    private bool ApplyPoolTarget(BountyContract contract, BountyRarityConfig rarity)
    {
        var kindPools = new List<(string kind, List<BountyTargetConfig> targets, int[] defaultDemand)>();
        // Each pool merges the structured entries with the plain code lists, then drops entries
        // whose AllowedRarities exclude this tier.
        var kills = FilterTargets(GetEffectiveTargets(config.Pools.KillTargets, config.Pools.KillTargetEntries), rarity);
        var gathers = FilterTargets(GetEffectiveTargets(config.Pools.GatherTargets, config.Pools.GatherTargetEntries), rarity);
        var blocks = FilterTargets(GetEffectiveTargets(config.Pools.BlockTargets, config.Pools.BlockTargetEntries), rarity);
        var encounters = FilterTargets(GetEffectiveTargets(config.Pools.CompleteEncounterTargets, config.Pools.EncounterTargetEntries), rarity);

        if (kills.Count > 0) kindPools.Add(("kill_entity", kills, config.Pools.KillDemand));
        if (gathers.Count > 0) kindPools.Add(("gather_item", gathers, config.Pools.GatherDemand));
        if (blocks.Count > 0) kindPools.Add(("break_block", blocks, config.Pools.BlockDemand));
        // Only non-empty kinds become candidates; encounter demand falls back to {1, 1} when
        // unset, though RollDemand fixes encounter demand at 1 anyway.
        if (encounters.Count > 0) kindPools.Add(("complete_encounter", encounters, config.Pools.CompleteEncounterDemand ?? new[] { 1, 1 }));

        if (kindPools.Count == 0) return false;

        int kindAttempts = 0;
        // The kind is chosen uniformly, not weighted by pool size. Each pass either returns or
        // removes that kind, so with four kinds the loop ends after at most four passes.
        while (kindPools.Count > 0 && kindAttempts < 10)
        {
            kindAttempts++;
            var idx = rng.Next(kindPools.Count);
            var (poolKind, poolTargets, defaultDemand) = kindPools[idx];
            int targetAttempts = 0;
            // Targets are drawn with replacement, so a kind gets at most min(10, pool size) draws,
            // and the same target can come up more than once before the kind is given up.
            while (targetAttempts < Math.Min(10, poolTargets.Count))
            {
                var target = PickWeightedTarget(poolTargets, rng);
                if (target == null || string.IsNullOrWhiteSpace(target.Code))
                {
                    targetAttempts++;
                    continue;
                }

                // A target's own Kind overrides the pool it sits in, and the demand range is then
                // looked up for that kind rather than for the pool's.
                var kind = !string.IsNullOrWhiteSpace(target.Kind) ? NormalizeKind(target.Kind) : poolKind;
                var demandRange = GetDefaultDemandForKind(kind, defaultDemand);
                // Wildcard codes are narrowed to one variant family only when the target lists
                // excluded codes; otherwise the code passes through unchanged.
                string resolvedCode = ResolveTargetCode(kind, target.Code, target.ExcludedTargetCodes);
                // For a kill target given as "tag:wolf", finalTag becomes null and finalTagName
                // becomes "wolf"; in every other case finalTag holds the code and finalTagName is
                // null.
                string finalTag = kind == "kill_entity" && resolvedCode.StartsWith("tag:", StringComparison.OrdinalIgnoreCase) ? null : resolvedCode;
                string finalTagName = kind == "kill_entity" && resolvedCode.StartsWith("tag:", StringComparison.OrdinalIgnoreCase) ? resolvedCode.Substring(4) : null;
                string diffCode = null;
                // Encounter codes split on '|' into encounter Id and difficulty, e.g. "ruins|hard"
                // gives finalTag "ruins" and diffCode "hard".
                if (kind == "complete_encounter")
                {
                    var (eId, dId) = ParseEncounterTarget(resolvedCode);
                    finalTag = eId;
                    diffCode = dId;
                    contract.TargetTag = null;
                }

                // The string checked is the form the tracker will see: "id|difficulty" for
                // encounters, the raw "tag:..." code for tagged kills, and otherwise the code
                // itself.
                string validationTarget = kind == "complete_encounter"
                    ? (string.IsNullOrWhiteSpace(diffCode) ? finalTag : finalTag + "|" + diffCode)
                    : (finalTag ?? resolvedCode);

                if (!targetValidator.CanTrackTarget(kind, validationTarget))
                {
                    targetAttempts++;
                    continue;
                }

                // Suitability is checked only after trackability, and either failure uses up one
                // target draw.
                if (!IsTargetSuitable(kind, validationTarget))
                {
                    targetAttempts++;
                    continue;
                }

                contract.Kind = kind;
                // Demand is rolled with the validated code, so keyword scaling sees the resolved
                // family rather than the original wildcard.
                contract.Demand = RollDemand(demandRange, rarity, kind, target, validationTarget);
                // The validated pool target replaces any TargetCode already set on the contract.
                contract.TargetCode = finalTag;
                contract.TargetName = target.TargetName;
                contract.TargetTag = finalTagName;
                // The multiplier is floored at 0.1, so a zero or negative config value still
                // yields a positive multiplier.
                contract.RewardMultiplier = Math.Max(0.1, target.RewardMultiplier);
                if (kind == "complete_encounter")
                {
                    ResolveEncounterNames(contract, contract.TargetCode, diffCode);
                }

                return true;
            }
            // Reached when every draw for this kind failed; removing the kind stops it from being
            // chosen again in this call.
            kindPools.RemoveAt(idx);
        }

        return false;
    }

    /// <summary>
    /// Picks a count from an inclusive [min, max] range. A per-rarity or per-target override is
    /// returned as rolled, while the default range is scaled by the tier's DemandMultiplier and a
    /// keyword scale. E.g. range [4, 8] rolls 4 to 8; a roll of 6 with multiplier 1.5 on
    /// "game:wolf-male" (scale 0.75) gives round(6.75) = 7. The result is never below 1.
    /// </summary>
    private int RollDemand(int[] range, BountyRarityConfig rarity, string kind, BountyTargetConfig target = null, string resolvedCode = null)
    {
        // Encounters always demand exactly one completion, whatever ranges are configured.
        if (kind == "complete_encounter") return 1;
        int[] effectiveRange = range;
        bool hasOverride = false;
        if (target != null)
        {
            // The rarity-specific range wins over the target's general Demand; an empty array
            // counts as not set.
            if (target.DemandByRarity != null && target.DemandByRarity.TryGetValue(rarity.Id, out var rarityRange) && rarityRange != null && rarityRange.Length > 0)
            {
                effectiveRange = rarityRange;
                hasOverride = true;
            }
            else if (target.Demand != null && target.Demand.Length > 0)
            {
                effectiveRange = target.Demand;
                hasOverride = true;
            }
        }
        // A missing range means demand 1 and a one-element range means a fixed value; with max
        // below min, rng.Next(1) returns 0, so the roll stays at min.
        int min = (effectiveRange == null || effectiveRange.Length == 0) ? 1 : effectiveRange[0];
        int max = (effectiveRange != null && effectiveRange.Length > 1) ? effectiveRange[1] : min;
        int baseDemand = min + rng.Next(Math.Max(1, max - min + 1));
        if (hasOverride) return Math.Max(1, baseDemand);
        var code = resolvedCode ?? target?.Code;
        var scale = GetDemandScale(kind, code);
        // Math.Round uses banker's rounding here, so 2.5 becomes 2; the rarity multiplier is
        // floored at 0.1.
        return Math.Max(1, (int)Math.Round(baseDemand * Math.Max(0.1, rarity.DemandMultiplier) * scale));
    }

    /// <summary>
    /// Maps a known kind to its pool's demand range, so a target whose Kind overrides its pool
    /// still uses the range for its own kind; unknown or blank kinds keep the range passed in.
    /// </summary>
    private int[] GetDefaultDemandForKind(string kind, int[] currentDemand)
    {
        if (string.IsNullOrWhiteSpace(kind)) return currentDemand;
        switch (kind)
        {
            case "kill_entity": return config.Pools.KillDemand;
            case "gather_item": return config.Pools.GatherDemand;
            case "break_block": return config.Pools.BlockDemand;
            case "complete_encounter": return config.Pools.CompleteEncounterDemand ?? new[] { 1, 1 };
            default: return currentDemand;
        }
    }

    /// <summary>
    /// Returns false for blank codes, for blocks named like water, lava, fire or air, and for
    /// entities named like players, traders, villagers, armor stands, vehicles or dummies. Names
    /// are matched as case-insensitive substrings, so any code containing one of the words is
    /// rejected. Other kinds pass unless the code is blank.
    /// </summary>
    private bool IsTargetSuitable(string kind, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        if (kind == "break_block")
        {
            if (code.Contains("water", StringComparison.OrdinalIgnoreCase) || code.Contains("lava", StringComparison.OrdinalIgnoreCase) || code.Contains("fire", StringComparison.OrdinalIgnoreCase) || code.Contains("air", StringComparison.OrdinalIgnoreCase))
                return false;

            // Wildcard codes cannot be looked up, so they skip the registry checks; an exact code
            // that parses must resolve to an existing, non-air, non-liquid block with a nonzero
            // Id.
            if (!code.Contains("*"))
            {
                var loc = AssetLocation.CreateOrNull(code);
                if (loc != null)
                {
                    var block = sapi.World.GetBlock(loc);
                    if (block == null) return false;
                    if (block.BlockMaterial == EnumBlockMaterial.Air || block.LiquidLevel > 0) return false;
                    if (block.Id == 0) return false;
                }
            }
        }
        if (kind == "kill_entity")
        {
            if (code.Contains("player", StringComparison.OrdinalIgnoreCase) || code.Contains("trader", StringComparison.OrdinalIgnoreCase) || code.Contains("merchant", StringComparison.OrdinalIgnoreCase) || code.Contains("villager", StringComparison.OrdinalIgnoreCase) || code.Contains("armorstand", StringComparison.OrdinalIgnoreCase) || code.Contains("boat", StringComparison.OrdinalIgnoreCase) || code.Contains("cart", StringComparison.OrdinalIgnoreCase) || code.Contains("sled", StringComparison.OrdinalIgnoreCase) || code.Contains("dummy", StringComparison.OrdinalIgnoreCase))
                return false;

            // Exact entity codes must exist in the entity registry, and the resolved type's path
            // is checked again for the excluded words.
            if (!code.Contains("*"))
            {
                var loc = AssetLocation.CreateOrNull(code);
                if (loc != null)
                {
                    var entityType = sapi.World.GetEntityType(loc);
                    if (entityType == null) return false;
                    if (entityType.Code?.Path != null && (entityType.Code.Path.Contains("player") || entityType.Code.Path.Contains("trader") || entityType.Code.Path.Contains("merchant") || entityType.Code.Path.Contains("villager") || entityType.Code.Path.Contains("armorstand") || entityType.Code.Path.Contains("boat") || entityType.Code.Path.Contains("cart"))) return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns a demand factor from keyword groups checked in order, with the first matching group
    /// winning. E.g. the block "game:soil-medium-none" matches no plant word but contains "soil",
    /// giving 0.75. Codes matching nothing, blank codes and other kinds get 1.0.
    /// </summary>
    private double GetDemandScale(string kind, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return 1.0;
        string lower = code.ToLowerInvariant();
        if (kind == "break_block")
        {
            // Quick-to-harvest plants get the smallest factor, so these contracts ask for fewer
            // blocks.
            if (lower.Contains("flower") || lower.Contains("tallgrass") || lower.Contains("leaves") || lower.Contains("crop") || lower.Contains("mushroom") || lower.Contains("bamboo") || lower.Contains("herb") || lower.Contains("fern") || lower.Contains("grass")) return 0.45;
            if (lower.Contains("sand") || lower.Contains("gravel") || lower.Contains("snow") || lower.Contains("soil") || lower.Contains("peat") || lower.Contains("clay")) return 0.75;
            // This block group is the only one that raises demand above the base, by 10 percent.
            if (lower.Contains("ore") || lower.Contains("stone") || lower.Contains("rock") || lower.Contains("cobblestone") || lower.Contains("log") || lower.Contains("planks") || lower.Contains("metal")) return 1.1;
        }
        if (kind == "gather_item")
        {
            if (lower.Contains("flower") || lower.Contains("mushroom") || lower.Contains("herb") || lower.Contains("crop") || lower.Contains("fruit") || lower.Contains("vegetable") || lower.Contains("grain") || lower.Contains("seeds") || lower.Contains("egg") || lower.Contains("bamboo") || lower.Contains("cattail") || lower.Contains("papyrus")) return 0.5;
            if (lower.Contains("ore") || lower.Contains("gem") || lower.Contains("metal") || lower.Contains("nugget") || lower.Contains("crystal")) return 0.8;
            if (lower.Contains("stone") || lower.Contains("cobblestone") || lower.Contains("rock") || lower.Contains("log") || lower.Contains("planks") || lower.Contains("brick")) return 0.9;
        }
        if (kind == "kill_entity")
        {
            if (lower.Contains("chicken") || lower.Contains("hare") || lower.Contains("deer") || lower.Contains("sheep") || lower.Contains("pig") || lower.Contains("goat") || lower.Contains("fox") || lower.Contains("raccoon")) return 0.55;
            if (lower.Contains("wolf") || lower.Contains("hyena") || lower.Contains("bear") || lower.Contains("moose") || lower.Contains("gazelle")) return 0.75;
            if (lower.Contains("drifter") || lower.Contains("locust") || lower.Contains("shiver") || lower.Contains("bowtorn") || lower.Contains("eidolon") || lower.Contains("erel")) return 0.9;
        }
        return 1.0;
    }

    /// <summary>
    /// Structured entries come first, followed by each plain code wrapped with weight 1. Blank
    /// codes are dropped, but a code present in both lists appears twice and so is drawn more
    /// often.
    /// </summary>
    private List<BountyTargetConfig> GetEffectiveTargets(List<string> legacy, List<BountyTargetConfig> entries)
    {
        var result = new List<BountyTargetConfig>();
        if (entries != null)
        {
            foreach (var entry in entries)
                if (entry != null && !string.IsNullOrWhiteSpace(entry.Code))
                    result.Add(entry);
        }
        if (legacy != null)
        {
            foreach (var code in legacy)
                if (!string.IsNullOrWhiteSpace(code))
                    result.Add(new BountyTargetConfig { Code = code, Weight = 1 });
        }
        return result;
    }

    /// <summary>
    /// Keeps targets whose AllowedRarities contains the tier Id (ignoring case), or that list no
    /// rarities and so fit every tier; a tier without an Id gets the list back unfiltered.
    /// </summary>
    private List<BountyTargetConfig> FilterTargets(List<BountyTargetConfig> targets, BountyRarityConfig rarity)
    {
        if (rarity == null || string.IsNullOrWhiteSpace(rarity.Id)) return targets;
        var res = new List<BountyTargetConfig>();
        foreach (var t in targets)
        {
            if (t == null || string.IsNullOrWhiteSpace(t.Code)) continue;
            if (t.AllowedRarities == null || t.AllowedRarities.Count == 0)
            {
                res.Add(t);
                continue;
            }
            foreach (var r in t.AllowedRarities)
            {
                if (string.Equals(r, rarity.Id, StringComparison.OrdinalIgnoreCase))
                {
                    res.Add(t);
                    break;
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Weights below zero count as zero, and a null entry weighs 1; the caller treats a null pick
    /// as a failed draw.
    /// </summary>
    private BountyTargetConfig PickWeightedTarget(List<BountyTargetConfig> targets, Random rng)
    {
        if (targets == null || targets.Count == 0) return null;

        return WeightedRandom.PickOrDefault(
            targets,
            t => Math.Max(0, t?.Weight ?? 1),
            rng
        );
    }

    /// <summary>
    /// A range such as [2, 4] gives 2, 3 or 4 and can give 0 when min is 0 or negative; without a
    /// range, the single ContractsPerRotation value is used, raised to at least 1.
    /// </summary>
    private int RollContractsPerRotation(BountyRarityConfig rarity)
    {
        if (rarity.ContractsPerRotationRange != null && rarity.ContractsPerRotationRange.Length > 0)
        {
            int min = rarity.ContractsPerRotationRange[0];
            int max = rarity.ContractsPerRotationRange.Length > 1 ? rarity.ContractsPerRotationRange[1] : min;
            return Math.Max(0, min + rng.Next(Math.Max(1, max - min + 1)));
        }
        return Math.Max(1, rarity.ContractsPerRotation);
    }

    /// <summary>
    /// Blank kinds default to gather_item; other kinds are trimmed and lower-cased so they match
    /// the kind strings compared elsewhere.
    /// </summary>
    private static string NormalizeKind(string kind) => string.IsNullOrWhiteSpace(kind) ? "gather_item" : kind.Trim().ToLowerInvariant();

    /// <summary>
    /// Builds the same target string that ApplyPoolTarget validates, from the fields already on the
    /// contract, so a seasonal contract must pass the same tracking check as a pool one.
    /// </summary>
    private bool CanTrack(BountyContract contract)
    {
        if (contract == null || string.IsNullOrWhiteSpace(contract.Kind)) return false;
        switch (contract.Kind)
        {
            case "kill_entity":
                // TargetTag is stored without its prefix, so "tag:" is added back before asking
                // the validator.
                if (!string.IsNullOrWhiteSpace(contract.TargetTag)) return targetValidator.CanTrackTarget(contract.Kind, "tag:" + contract.TargetTag);
                return targetValidator.CanTrackTarget(contract.Kind, contract.TargetCode);
            case "complete_encounter":
                string encKey = string.IsNullOrWhiteSpace(contract.TargetDifficulty) ? contract.TargetCode : contract.TargetCode + "|" + contract.TargetDifficulty;
                return targetValidator.CanTrackTarget(contract.Kind, encKey);
            default:
                return targetValidator.CanTrackTarget(contract.Kind, contract.TargetCode);
        }
    }

    /// <summary>
    /// A candidate is a duplicate when its signature matches, ignoring case, any unclaimed server
    /// contract on the board or any contract already made in this batch; claimed, null and
    /// non-server contracts never block a candidate.
    /// </summary>
    private bool IsDuplicate(BountyContract candidate, BountyBoardState state, List<BountyContract> thisRotation)
    {
        string sig = GetContractSignature(candidate);

        // Check against currently active (non-claimed) server contracts in state
        if (state?.Contracts != null)
        {
            foreach (var w in state.Contracts)
            {
                if (w == null) continue;
                if (!string.Equals(w.Source, "server", StringComparison.OrdinalIgnoreCase)) continue;
                if (w.State == "claimed") continue; // completed slots don't count as duplicates
                if (string.Equals(GetContractSignature(w), sig, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }

        // Check against contracts generated in this same rotation batch
        if (thisRotation != null)
        {
            foreach (var w in thisRotation)
            {
                if (w == null) continue;
                if (string.Equals(GetContractSignature(w), sig, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Kind, target code, tag, difficulty and season are joined with '|', with null parts left
    /// empty, so a seasonal contract and a pool contract for the same target differ only through
    /// SeasonTag.
    /// </summary>
    private string GetContractSignature(BountyContract c)
    {
        return $"{c.Kind}|{c.TargetCode}|{c.TargetTag}|{c.TargetDifficulty}|{c.SeasonTag}";
    }

    public void ResolveTargetName(BountyContract contract)
    {
        if (contract == null) return;
        if (contract.Kind == "complete_encounter") return;
        if (!string.IsNullOrWhiteSpace(contract.TargetName)) return;
        contract.TargetName = null;
    }

    private string ResolveEntityName(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var loc = AssetLocation.CreateOrNull(code);

        if (code.EndsWith("*"))
        {
            string prefix = code.Substring(0, code.Length - 1);
            var first = FindFirstEntity(prefix);
            if (first != null)
                return MobLocalizationUtils.GetMobDisplayName(first.Code?.ToString()) ?? first.Code?.Path ?? prefix.TargetCode();
            // If no entity found with that prefix, return the cleaned-up glob itself instead of a raw code string
            return prefix.TargetCode();
        }

        if (loc != null)
        {
            var entity = sapi.World.GetEntityType(loc);
            if (entity != null)
                return MobLocalizationUtils.GetMobDisplayName(entity.Code?.ToString()) ?? entity.Code?.Path ?? loc.Path.Readable();
        }

        var firstFuzzy = FindFirstEntity(code + "-");
        if (firstFuzzy != null)
            return MobLocalizationUtils.GetMobDisplayName(firstFuzzy.Code?.ToString()) ?? firstFuzzy.Code?.Path ?? (loc?.Path).Readable();

        return (loc?.Path).Readable();
    }

    private EntityProperties FindFirstEntity(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return null;
        foreach (var entity in sapi.World.EntityTypes)
        {
            var path = entity.Code?.ToString();
            if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return entity;
        }
        return null;
    }

    private string ResolveCollectibleName(string code, bool isBlock)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";

        var loc = AssetLocation.CreateOrNull(code);

        if (code.Contains("*"))
        {
            var first = FindFirstCollectible(code, isBlock ? 1 : 0);
            return GetCollectibleName(first) ?? code.TargetCode();
        }

        if (loc != null)
        {
            if (!isBlock)
            {
                var item = sapi.World.GetItem(loc);
                if (item != null) return GetCollectibleName(item) ?? loc.Path.Readable();
            }
            var block = sapi.World.GetBlock(loc);
            if (block != null) return GetCollectibleName(block) ?? loc.Path.Readable();
        }

        // Try to find by path prefix if code isn't a perfect match
        var firstFuzzy = FindFirstCollectible(code + "-", isBlock ? 1 : 0);
        if (firstFuzzy != null) return GetCollectibleName(firstFuzzy) ?? code.TargetCode();

        var anyItem = FindFirstCollectible(code, isBlock ? 1 : 0);
        return GetCollectibleName(anyItem) ?? code.TargetCode();
    }

    private Block FindFirstBlock(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return null;
        bool isPattern = prefix.Contains("*");
        foreach (var block in sapi.World.Blocks)
        {
            var path = block.Code?.ToString();
            if (path == null) continue;

            if (isPattern)
            {
                if (BountyTargetValidator.WildcardMatch(path, prefix)) return block;
            }
            else if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return block;
            }
        }
        return null;
    }

    private Item FindFirstItem(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return null;
        bool isPattern = prefix.Contains("*");
        foreach (var item in sapi.World.Items)
        {
            var path = item.Code?.ToString();
            if (path == null) continue;

            if (isPattern)
            {
                if (BountyTargetValidator.WildcardMatch(path, prefix)) return item;
            }
            else if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }

    private CollectibleObject FindFirstCollectible(string prefix, int preferBlock)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return null;
        bool isPattern = prefix.Contains("*");
        CollectibleObject firstMatch = null;

        if (preferBlock == 1)
        {
            foreach (var block in sapi.World.Blocks)
            {
                var path = block.Code?.ToString();
                if (!MatchesCodePrefix(path, prefix, isPattern)) continue;
                if (firstMatch == null) firstMatch = block;
                if (!string.IsNullOrWhiteSpace(GetCollectibleName(block))) return block;
            }
            foreach (var item in sapi.World.Items)
            {
                var path = item.Code?.ToString();
                if (!MatchesCodePrefix(path, prefix, isPattern)) continue;
                if (firstMatch == null) firstMatch = item;
                if (!string.IsNullOrWhiteSpace(GetCollectibleName(item))) return item;
            }
        }
        else
        {
            foreach (var item in sapi.World.Items)
            {
                var path = item.Code?.ToString();
                if (!MatchesCodePrefix(path, prefix, isPattern)) continue;
                if (firstMatch == null) firstMatch = item;
                if (!string.IsNullOrWhiteSpace(GetCollectibleName(item))) return item;
            }
            foreach (var block in sapi.World.Blocks)
            {
                var path = block.Code?.ToString();
                if (!MatchesCodePrefix(path, prefix, isPattern)) continue;
                if (firstMatch == null) firstMatch = block;
                if (!string.IsNullOrWhiteSpace(GetCollectibleName(block))) return block;
            }
        }

        return firstMatch;
    }

    private bool MatchesCodePrefix(string code, string prefix, bool isPattern)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        return isPattern ? BountyTargetValidator.WildcardMatch(code, prefix) : code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private string GetCollectibleName(CollectibleObject obj)
    {
        if (obj?.Code == null) return null;
        var name = CollectibleNameResolver.GetCollectibleDisplayName(obj, true, sapi);
        return CollectibleNameResolver.IsValidDisplayName(obj, name) ? name : null;
    }

    /// <summary>
    /// Splits "id|difficulty" at the first '|' and trims both parts; without a '|', or with '|' as
    /// the first character, the whole trimmed string is the Id and difficulty is null.
    /// </summary>
    private (string encounterId, string difficultyId) ParseEncounterTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return (null, null);
        int idx = target.IndexOf('|');
        if (idx <= 0) return (target.Trim(), null);
        return (target.Substring(0, idx).Trim(), target.Substring(idx + 1).Trim());
    }

    /// <summary>
    /// Writes the canonical Ids, then fills TargetName and TargetDifficultyName from the encounter
    /// definition, falling back to readable forms of the Ids when the runner system or definition
    /// is absent. Definition names are stored as their name keys, not as resolved text. Difficulty
    /// lookup tries the definition's difficulties, then its tier name keys, then the readable Id;
    /// with no difficulty Id, the difficulty name is left as it was.
    /// </summary>
    private void ResolveEncounterNames(BountyContract contract, string encounterId, string difficultyId)
    {
        // Store canonical IDs — never replace these with display names
        contract.TargetCode = encounterId;
        contract.TargetDifficulty = difficultyId;

        // Look up the encounter runner system to resolve display names
        var runner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
        var def = runner?.GetDefinition(encounterId);
        if (def == null)
        {
            contract.TargetName = encounterId.Readable();
            contract.TargetDifficultyName = difficultyId.Readable();
            return;
        }

        contract.TargetName = !string.IsNullOrWhiteSpace(def.nameKey) ? def.nameKey : encounterId.Readable();

        if (string.IsNullOrWhiteSpace(difficultyId)) return;

        // Try direct difficulty name from definition
        if (def.difficulties != null && def.difficulties.TryGetValue(difficultyId, out EncounterDifficulty diff) && diff != null)
        {
            contract.TargetDifficultyName = !string.IsNullOrWhiteSpace(diff.nameKey) ? diff.nameKey : difficultyId.Readable();
            return;
        }

        // Try cosmetic tier name from definition
        if (def.tierNameKeys != null && def.tierNameKeys.TryGetValue(difficultyId, out string tierLabel) && !string.IsNullOrWhiteSpace(tierLabel))
        {
            contract.TargetDifficultyName = tierLabel;
            return;
        }

        contract.TargetDifficultyName = difficultyId.Readable();
    }

    /// <summary>
    /// Family narrowing applies only with a non-empty exclusion list; encounter codes and tagged
    /// kill codes are never narrowed, and any other kind keeps its code.
    /// </summary>
    private string ResolveTargetCode(string kind, string code, List<string> excluded)
    {
        if (string.IsNullOrWhiteSpace(code)) return code;
        if (excluded == null || excluded.Count == 0) return code;
        if (kind == "complete_encounter") return code; // handled by ParseEncounterTarget
        if (kind == "break_block") return ResolveBlockFamily(code, excluded);
        if (kind == "gather_item") return ResolveItemFamily(code, excluded);
        if (kind == "kill_entity" && !code.StartsWith("tag:", StringComparison.OrdinalIgnoreCase)) return ResolveEntityFamily(code, excluded);
        return code;
    }

    /// <summary>
    /// Blocks, items and entity types each feed the shared ResolveFamily with their full code
    /// string.
    /// </summary>
    private string ResolveBlockFamily(string pattern, List<string> excluded)
    {
        return ResolveFamily(sapi.World.Blocks, b => b?.Code?.ToString(), pattern, excluded);
    }

    private string ResolveItemFamily(string pattern, List<string> excluded)
    {
        return ResolveFamily(sapi.World.Items, i => i?.Code?.ToString(), pattern, excluded);
    }

    private string ResolveEntityFamily(string pattern, List<string> excluded)
    {
        return ResolveFamily(sapi.World.EntityTypes, e => e?.Code?.ToString(), pattern, excluded);
    }

    /// <summary>
    /// Narrows a wildcard to one randomly chosen variant family among the registry codes that match
    /// it and none of the exclusions. E.g. "game:crop-*" with candidates "game:crop-wheat-1",
    /// "game:crop-wheat-2" and "game:crop-flax-1" may pick "game:crop-wheat-1", take "wheat" as the
    /// main variant, build "game:crop-wheat", find longer codes under "game:crop-wheat-" and return
    /// "game:crop-wheat-*". A non-wildcard pattern, or one with no surviving candidate, is returned
    /// unchanged.
    /// </summary>
    private string ResolveFamily<T>(IEnumerable<T> source, Func<T, string> getCode, string pattern, List<string> excluded)
    {
        if (string.IsNullOrWhiteSpace(pattern) || !pattern.Contains("*")) return pattern;

        // Collect all matching codes (original, not excluded)
        var candidates = new List<string>();
        foreach (var item in source)
        {
            var code = getCode(item);
            if (string.IsNullOrWhiteSpace(code)) continue;
            if (!BountyTargetValidator.WildcardMatch(code, pattern)) continue;
            // Skip codes matching excluded list
            if (excluded != null && excluded.Any(e => BountyTargetValidator.WildcardMatch(code, e))) continue;
            candidates.Add(code);
        }

        if (candidates.Count == 0) return pattern;

        // Pick a random representative, then find the family: variants sharing the same base pattern
        var representative = candidates[rng.Next(candidates.Count)];
        // Extract the base pattern up to the first * (e.g. "block-plant-" from "block-plant-wheat-old")
        int starIdx = pattern.IndexOf('*');
        // The check at the top guarantees a '*', so starIdx is non-negative here.
        int prefixLen = starIdx >= 0 ? starIdx : pattern.Length;
        string basePattern = pattern.Substring(0, prefixLen);
        // A representative that does not start with the literal prefix is returned as an exact
        // code.
        if (!representative.StartsWith(basePattern, StringComparison.OrdinalIgnoreCase))
            return representative;

        // Extract the variant part after the base (e.g. "wheat-old")
        string variant = representative.Substring(basePattern.Length);
        // Only split on the FIRST dash; the variant is everything up to the first dash
        int firstDash = variant.IndexOf('-');
        string mainVariant = firstDash >= 0 ? variant.Substring(0, firstDash) : variant;

        if (string.IsNullOrWhiteSpace(mainVariant)) return representative;

        // Rebuild pattern: basePattern + mainVariant + suffix (from original pattern after the *)
        string suffix = (starIdx >= 0 && starIdx < pattern.Length) ? pattern.Substring(starIdx + 1) : "";

        string family = basePattern + mainVariant + suffix;

        // If the suffix already ends with a *, just return the family as-is
        if (suffix.EndsWith("*", StringComparison.OrdinalIgnoreCase))
            return family;

        // Check if other candidates contain longer variants sharing this prefix — if so, the family is real, append *
        bool hasLongerVariants = candidates.Any(c => c.StartsWith(family + "-", StringComparison.OrdinalIgnoreCase));
        if (hasLongerVariants)
            return family + "-*";

        // No variants found — return exact family name as literal
        return family;
    }
}
