/*
 * Links combat events and per-tick polling to each fight instance's challenge engine.
 * ConfigureInstance finds a definition for each challenge condition and passes both to the engine,
 * and RegisterParticipant gives each active challenge its starting status on the instance's status
 * board. DispatchEvent writes damage, block and ability totals into the fight session before it
 * forwards the event. EvaluateTick reads each online participant's health, saturation, armor tier
 * and potion use into the session, latches boss enrage, and only then runs the engine's tick. The
 * threshold getters and GetProgress turn challenge definitions and per-condition parameters into
 * numbers for the HUD, with fixed defaults when none are set.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Systems.BossLifecycle;
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Services;
using VsQuest.Systems.Combat;
using VsQuest.Systems.Combat.Challenges;
using VsQuest.Systems.Modifiers;
using ArcanumLib.Common;

namespace VsQuest.Systems.EncounterEngine.Combat;

/// <summary>
/// Holds no per-fight state of its own: every mutable value lives on the EncounterFightInstance
/// passed in (session, status board, engine), so one manager serves every instance held by the
/// shared instance manager.
/// </summary>
public class EncounterChallengeManager
{
    protected readonly ICoreServerAPI sapi;
    protected readonly EncounterFightInstanceManager instances;
    protected readonly Dictionary<string, ChallengeDefinition> challengeDefinitions;
    protected readonly IChallengeConfigProvider challengeConfig;

    public EncounterChallengeManager(
        ICoreServerAPI sapi,
        EncounterFightInstanceManager instances,
        Dictionary<string, ChallengeDefinition> challengeDefinitions,
        IChallengeConfigProvider challengeConfig)
    {
        this.sapi = sapi;
        this.instances = instances;
        this.challengeDefinitions = challengeDefinitions;
        this.challengeConfig = challengeConfig;
    }

    public void ConfigureInstance(EncounterFightInstance instance, IEncounterBossEntry boss, int variant)
    {
        if (instance == null || boss == null) return;
        // Rolled challenges win over the boss's variant list. A non-null but empty rolled list is
        // not replaced by the boss list, so the method returns with nothing configured.
        var conditions = instance.RolledChallenges ?? boss.GetChallenges(variant) ?? new List<EncounterChallengeCondition>();
        if (conditions == null || conditions.Count == 0) return;
        // This array runs parallel to the conditions, so the engine gets two arrays of equal
        // length. A slot stays null when the type is blank or has no definition.
        var definitions = new ChallengeDefinition[conditions.Count];
        for (int i = 0; i < conditions.Count; i++)
        {
            // The lookup uses the lowercased type, so a definition stored under a mixed-case key
            // only matches if the dictionary's comparer ignores case.
            var type = conditions[i]?.type?.ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(type))
                challengeDefinitions?.TryGetValue(type, out definitions[i]);
        }
        instance.ChallengeEngine.ConfigureChallenges(conditions, definitions, challengeConfig);
    }

    public void RegisterParticipant(EncounterFightInstance instance, string playerUid)
    {
        if (instance == null || string.IsNullOrWhiteSpace(playerUid)) return;
        // Only keys with a registered handler get a starting status; other active keys stay unset
        // on the board for this player.
        foreach (var key in instance.ChallengeEngine.ActiveChallengeKeys)
        {
            var handler = ChallengeRegistry.TryGet(key);
            if (handler == null) continue;
            instance.StatusBoard.SetStatus(playerUid, key, handler.InitialStatus);
        }
    }

    public void DispatchEvent(EncounterFightInstance instance, in CombatEvent ev)
    {
        // Events that arrive before the start or after the finish are dropped, so they reach
        // neither the session totals nor the challenge engine.
        if (instance?.Started != true || instance.Finished) return;
        // The session is updated before the engine dispatch. The engine was built over this same
        // session, so it sees totals that already include this event.
        if (ev.Type == CombatEventType.PlayerDamagedBoss)
            instance.Session.RecordDamageDealt(ev.PlayerUid, ev.Value);
        else if (ev.Type == CombatEventType.BossDamagedPlayer)
            instance.Session.RecordDamageTaken(ev.PlayerUid, ev.Value);
        else if (ev.Type == CombatEventType.ShieldBlock)
            instance.Session.RecordShieldBlock(ev.PlayerUid);
        else if (ev.Type == CombatEventType.AbilityHit)
            instance.Session.RecordAbilityDamage(ev.PlayerUid, ev.Detail ?? "ability");
        instance.ChallengeEngine.DispatchEvent(in ev);
    }

    public void EvaluateTick(EncounterFightInstance instance)
    {
        if (instance?.Started != true || instance.Finished) return;
        // Participant state and enrage are refreshed first so that the engine's tick judges this
        // tick's values, not last tick's.
        UpdateParticipantState(instance);
        UpdateBossEnrage(instance);
        instance.ChallengeEngine.EvaluateTick();
    }

    public void EvaluateTickAll()
    {
        // Instances that are not started or are already finished are skipped inside EvaluateTick.
        foreach (var instance in instances.GetAll())
            EvaluateTick(instance);
    }

    public void EvaluateFinal(EncounterFightInstance instance)
    {
        if (instance == null) return;
        // Unlike EvaluateTick, this runs the final pass even on an unstarted or finished instance.
        // It only logs a warning for the unstarted case.
        if (!instance.Started)
        { QuestLog.Warning("encounter/combat", "[EncounterChallengeManager] EvaluateFinal called for non-started instance questId='{0}' playerUid='{1}' — evaluating anyway", new object[]{instance.QuestId, instance.PlayerUid}); }
        instance.ChallengeEngine.EvaluateFinal();
    }

    public void ClearPlayerStatuses(string playerUid, string bossKey)
    {
        if (string.IsNullOrWhiteSpace(playerUid)) return;
        foreach (var instance in instances.GetAllForBossKey(bossKey))
            instance.StatusBoard.ClearPlayer(playerUid);
    }

    public ChallengeStatus GetFinalStatus(EncounterFightInstance instance, string playerUid, string challengeKey)
    {
        // A missing instance reports OnTrack rather than failing the player.
        if (instance == null) return ChallengeStatus.OnTrack;
        return instance.StatusBoard.GetStatus(playerUid, challengeKey);
    }

    public Dictionary<string, ChallengeStatus> GetPlayerStatuses(EncounterFightInstance instance, string playerUid)
    {
        // Returns an empty dictionary that ignores case, matching what callers get back for a
        // player with no entries.
        if (instance == null) return new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);
        return instance.StatusBoard.GetPlayerStatuses(playerUid);
    }

    private void UpdateBossEnrage(EncounterFightInstance instance)
    {
        // Enrage is a latch: once the session is marked enraged this check stops running, and
        // nothing here clears it.
        if (instance?.Session == null || instance.Session.BossEnraged || sapi == null) return;
        if (string.IsNullOrWhiteSpace(instance.BossKey)) return;
        var bossEntity = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true)?.EntityTracker?.GetTrackedEntity(instance.BossKey);
        if (bossEntity == null) return;
        // Either signal is enough: the boss's watched enrage flag, or its enrage behaviour
        // reporting IsEnraged.
        var enrageActive = bossEntity.WatchedAttributes?.GetBool("brinevan:enrage:active", false) == true
                           || bossEntity.GetBehavior<EntityBehaviorBossEnrage>()?.IsEnraged == true;
        if (enrageActive) instance.Session.SetBossEnraged(true);
    }

    private void UpdateParticipantState(EncounterFightInstance instance)
    {
        if (instance?.Session == null || sapi == null) return;
        var session = instance.Session;
        // Offline participants are skipped, so their last-known health, saturation and potion
        // counts keep their old values until they are seen again.
        foreach (var uid in session.GetParticipantUids())
        {
            var player = QuestOnlinePlayers.GetByUid(uid);
            if (player?.Entity == null) continue;

            // Track previous HP for respawn detection
            float prevHp = session.LastKnownHealthByPlayer.TryGetValue(uid, out var prev) ? prev : 0f;

            if (player.Entity.TryGetHealth(out _, out var currentHp, out var maxHp))
            {
                session.LastKnownHealthByPlayer[uid] = currentHp;
                // Keeps the highest max HP ever seen rather than the first one; for example,
                // readings of 20 then 24 store 24.
                if (!session.InitialMaxHpByPlayer.TryGetValue(uid, out var existingMax) || maxHp > existingMax)
                    session.InitialMaxHpByPlayer[uid] = maxHp;
            }

            var saturation = GetCurrentSaturation(player);
            // Reset baseline on respawn (died → has HP again)
            bool isRespawn = prevHp <= 1f && currentHp > 1f;
            // After a respawn, both baselines are set to the current saturation. The refill that
            // comes with the respawn then compares equal and is not taken as eating.
            if (isRespawn)
            {
                session.InitialSaturationByPlayer[uid] = saturation;
                session.LastKnownSaturationByPlayer[uid] = saturation;
            }
            // Any of three signs marks the player as having gained saturation: holding the use
            // action on a food item, a rise of more than 1 since the last tick, or being more than
            // 0.5 above the baseline. For example, a baseline of 1000 and a reading of 1000.6 set
            // the flag, and nothing here resets it.
            if (IsPlayerEating(player) ||
                (session.LastKnownSaturationByPlayer.TryGetValue(uid, out var lastSat) && saturation > lastSat + 1f) ||
                (session.InitialSaturationByPlayer.TryGetValue(uid, out var initSat) && saturation > initSat + 0.5f))
            {
                session.SaturationGainedByPlayer[uid] = true;
            }
            // The baseline is set only on first sight or on a respawn. Later ticks leave it fixed,
            // so slow gains still add up against it.
            if (!session.InitialSaturationByPlayer.ContainsKey(uid))
                session.InitialSaturationByPlayer[uid] = saturation;
            session.LastKnownSaturationByPlayer[uid] = saturation;

            // This is overwritten on every tick, so it holds the tier from the latest reading and
            // not the highest one seen.
            session.MaxArmorTierByPlayer[uid] = EncounterArmorTierUtils.GetMaxArmorTier(player);

            // Potion detection via active effects, with pre-existing effects as baseline
            var hadEffect = HasActivePotionEffect(player);
            // On first observation of this player, snapshot pre-existing state as baseline
            if (session.PotionBaselineTaken.Add(uid))
            {
                // With no config this falls back to true, so an effect already active is not
                // exempted. Only an explicit false lets an effect that was active on first sight
                // pass without counting as potion use.
                if (hadEffect && !(challengeConfig?.NopotionsFailOnPreexisting ?? true))
                {
                    session.PreexistingPotionEffect.Add(uid);
                }
            }
            if (!hadEffect)
            {
                // Effect cleared — unmark pre-existing so subsequent potions count
                session.PreexistingPotionEffect.Remove(uid);
            }
            else if (!session.PreexistingPotionEffect.Contains(uid))
            {
                // An active effect that is not exempted sets the flag, and nothing here clears it.
                session.PotionUsedByPlayer[uid] = true;
            }
            // Any drop in the carried potion count between ticks sets the flag. For example, 3
            // then 2 sets it; the first reading only stores the count.
            var potionCount = CountPotions(player);
            if (session.LastPotionCountByPlayer.TryGetValue(uid, out var lastCount) && potionCount < lastCount)
                session.PotionUsedByPlayer[uid] = true;
            session.LastPotionCountByPlayer[uid] = potionCount;
        }
    }

    private int CountPotions(IServerPlayer player)
    {
        if (player?.Entity == null) return 0;
        // With no config, no item-code patterns apply and only the "potionid" stack attribute
        // identifies a potion.
        var patterns = challengeConfig?.PotionItemCodePatterns ?? Array.Empty<string>();
        var suffixes = challengeConfig?.PotionAttributeSuffixes ?? new[] { "potionid" };
        var count = 0;
        // Counts across every inventory the player has and adds up stack sizes, so one stack of 4
        // counts as 4.
        foreach (var inventory in player.InventoryManager?.Inventories?.Values ?? Enumerable.Empty<IInventory>())
        {
            if (inventory == null) continue;
            // If reading an inventory throws a null reference, only that inventory's remaining
            // slots are skipped; the count built so far is kept.
            try
            {
                foreach (var slot in inventory)
                {
                    if (slot?.Itemstack?.Collectible == null) continue;
                    if (IsPotion(slot.Itemstack, patterns, suffixes))
                        count += slot.Itemstack.StackSize;
                }
            }
            catch (NullReferenceException) { /* inventory uninitialized — skip */ }
        }
        return count;
    }

    // Match potion by item code pattern or stack attributes
    private static bool IsPotion(ItemStack stack, string[] patterns, string[] suffixes)
    {
        // A stack with no code cannot match a pattern, but it can still match on its attributes
        // below.
        var code = stack.Collectible?.Code?.ToString() ?? "";
        if (IsPotionCode(code, patterns)) return true;
        // Check stack attributes — suffixes configurable via challenge config
        if (stack.Attributes != null)
        {
            foreach (var suffix in suffixes)
            {
                if (string.IsNullOrWhiteSpace(suffix)) continue;
                if (stack.Attributes.HasAttribute(suffix)) return true;
            }
        }
        return false;
    }

    private static bool IsPotionCode(string code, string[] patterns)
    {
        if (string.IsNullOrWhiteSpace(code) || patterns == null) return false;
        foreach (var pattern in patterns)
        {
            if (string.IsNullOrWhiteSpace(pattern)) continue;
            // A pattern ending in "*" is a prefix match that ignores case: "game:potion-*" matches
            // "game:potion-healing". A "*" anywhere else is compared literally.
            if (pattern.EndsWith("*"))
            {
                var prefix = pattern[..^1];
                if (code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(code, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A player with no hunger tree reads as 0 saturation.
    /// </summary>
    private float GetCurrentSaturation(IServerPlayer player) =>
        player?.Entity?.WatchedAttributes?.GetTreeAttribute("hunger")?.GetFloat("currentsaturation") ?? 0f;

    private bool IsPlayerEating(IServerPlayer player)
    {
        // The player counts as eating only while using the held item, and only when that item's
        // nutrition properties give satiety above 0.
        if (player?.Entity?.Controls?.HandUse != EnumHandInteract.HeldItemInteract) return false;
        var slot = player.InventoryManager?.ActiveHotbarSlot;
        if (slot?.Itemstack?.Collectible == null) return false;
        var nutrition = slot.Itemstack.Collectible.GetNutritionProperties(sapi.World, slot.Itemstack, player.Entity);
        return nutrition != null && nutrition.Satiety > 0;
    }

    // Potion effect detection via watched attributes
    private bool HasActivePotionEffect(IServerPlayer player)
    {
        if (player?.Entity?.WatchedAttributes == null) return false;
        var suffixes = challengeConfig?.PotionAttributeSuffixes ?? new[] { "potionid" };
        if (suffixes == null || suffixes.Length == 0) return false;
        // Scan all watched attributes for non-zero potion IDs
        var attrs = player.Entity.WatchedAttributes;
        // Scans every watched attribute. A key that ends with any suffix (ignoring case) and holds
        // a non-zero long means a potion effect is active.
        foreach (var key in attrs.Keys)
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            foreach (var suffix in suffixes)
            {
                if (string.IsNullOrWhiteSpace(suffix)) continue;
                if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && attrs.GetLongSafe(key, 0L) != 0L) return true;
            }
        }
        return false;
    }

    public float GetMaxHpThreshold(string challengeKey)
    {
        // A definition's value is used only when it is positive; otherwise the fixed defaults
        // apply (16 here, 10 and 12 below). The lookup uses the key exactly as given, and
        // GetProgress passes it lowercased.
        if (challengeDefinitions != null && challengeDefinitions.TryGetValue(challengeKey, out var def) && def.maxHpThreshold > 0f) return def.maxHpThreshold;
        return 16f;
    }

    public float GetHpThreshold(string challengeKey)
    {
        if (challengeDefinitions != null && challengeDefinitions.TryGetValue(challengeKey, out var def) && def.hpThreshold > 0f) return def.hpThreshold;
        return 10f;
    }

    public int GetMaxHits(string challengeKey)
    {
        if (challengeDefinitions != null && challengeDefinitions.TryGetValue(challengeKey, out var def) && def.maxHits > 0) return def.maxHits;
        return 12;
    }

    public string GetChallengeDisplayName(string challengeKey)
    {
        // A null or blank key is returned unchanged.
        if (string.IsNullOrWhiteSpace(challengeKey)) return challengeKey;
        if (challengeDefinitions != null && challengeDefinitions.TryGetValue(challengeKey, out var def) &&
            !string.IsNullOrWhiteSpace(def?.displayNameKey))
        {
            // Use displayNameKey only when it carries a "modid:key" domain prefix
            if (def.displayNameKey.IndexOf(':') > 0)
                return def.displayNameKey;
        }
        return challengeKey;
    }

    /// <summary>
    /// Returns current progress toward a challenge threshold for HUD display.
    /// For HP thresholds: current HP (truncated) and threshold. For count-based: count and max.
    /// Returns (0, 0) if no progress data available.
    /// </summary>
    public (int current, int max) GetProgress(
        EncounterFightInstance instance, string playerUid, string challengeKey)
    {
        if (instance == null || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(challengeKey))
            return (0, 0);
        var session = instance.Session;
        if (session == null) return (0, 0);
        var conditions = instance.RolledChallenges;
        if (conditions == null) return (0, 0);
        // Progress is shown only for challenges actually rolled for this instance. The type
        // matches without regard to case, and the first match wins.
        var condition = conditions.FirstOrDefault(c => string.Equals(c?.type, challengeKey, StringComparison.OrdinalIgnoreCase));
        if (condition == null) return (0, 0);

        var key = challengeKey.ToLowerInvariant();
        switch (key)
        {
            case "minimalhits":
                {
                    var count = session.HitsTakenByPlayer.TryGetValue(playerUid, out var v) ? v : 0;
                    var max = GetMaxHits(key);
                    // A parseable per-condition parameter overrides the definition or default; a
                    // value that fails to parse keeps the earlier maximum.
                    if (condition.parameters != null && condition.parameters.TryGetValue("maxHits", out var raw) &&
                        int.TryParse(raw, out var p)) max = p;
                    return (count, max);
                }
            case "lowmaxhp":
                {
                    // LowMaxHp: current max HP vs threshold
                    var hp = session.MaxHpByPlayer.TryGetValue(playerUid, out var v) ? v : 0f;
                    var threshold = GetMaxHpThreshold(key);
                    if (condition.parameters != null && condition.parameters.TryGetValue("maxHpThreshold", out var raw) &&
                        float.TryParse(raw, out var tp)) threshold = tp;
                    return ((int)hp, (int)threshold);
                }
            case "underhp":
                {
                    // UnderHp: current HP vs threshold
                    var hp = session.LastKnownHealthByPlayer.TryGetValue(playerUid, out var v) ? v : 0f;
                    var threshold = GetHpThreshold(key);
                    if (condition.parameters != null && condition.parameters.TryGetValue("hpThreshold", out var raw) &&
                        float.TryParse(raw, out var tp)) threshold = tp;
                    return ((int)hp, (int)threshold);
                }
            default:
                // Other challenge types have no HUD progress and report (0, 0).
                return (0, 0);
        }
    }
}
