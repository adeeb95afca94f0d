using System.Collections.Generic;
using VsQuest.Systems.Combat;
using VsQuest.Systems.EncounterEngine.Combat;
using Vintagestory.API.Common.Entities;

namespace VsQuest.Systems.Interfaces
{
    /// <summary>
    /// Extended <see cref="IQuestModule"/> for combat-specific decoder modules.
    /// Provides reputation tracking, damage event handling, and hour-window
    /// rotation support. Typically implemented by a combat decoder module
    /// that tracks bosses, Rep/Cur currencies, and temporal boss rotation.
    /// </summary>
    public interface ICombatQuestModule : IQuestModule
    {
        /// <summary>
        /// Asset key for the Rep (Reputation) shop currency.
        /// Used by WorldTreeDialogueHandler to query/award Rep rank.
        /// </summary>
        string ReputationKey { get; }

        /// <summary>
        /// Asset key for the Cur (Currency) shop currency.
        /// Earned by defeating bosses, spent on mod-specific loot.
        /// </summary>
        string CurrencyKey { get; }

        /// <summary>
        /// Get boss keys currently active in the hour-based rotation window.
        /// </summary>
        List<string> GetActiveBossKeys();

        /// <summary>
        /// Get the highest accessible quest tier for a player.
        /// Maps Dawnrot Rank (ranks 1-10) to maximum unlocked quest tier.
        /// </summary>
        int GetMaxAccessibleTier(string playerUid);

        /// <summary>
        /// Get all boss keys defined in the mod, including inactive bosses.
        /// </summary>
        List<string> GetAllBossKeys();

        /// <summary>
        /// Check if this module handles a given pickup TargetId.
        /// Test key module overrides this to return true for TestKey pickups.
        /// </summary>
        bool IsModuleTargetId(string targetId);

        /// <summary>
        /// Handle boss damage received. Called when a tracked boss entity is hit.
        /// </summary>
        void OnBossDamaged(
            Entity bossEntity,
            Vintagestory.API.Common.DamageSource damageSource,
            float damage);

        /// <summary>
        /// Handle player taking damage from a boss or boss minion.
        /// </summary>
        void OnPlayerDamagedByBoss(
            Vintagestory.API.Server.IServerPlayer player,
            float damage,
            Entity sourceAgent,
            Vintagestory.API.Common.DamageSource damageSource = null);

        /// <summary>
        /// Get hours remaining until next boss rotation (for UI display).
        /// </summary>
        double GetHoursUntilRotation();

        /// <summary>
        /// Localization prefix for defeat messages.
        /// </summary>
        string DefeatMessageLocalizationPrefix { get; }

        /// <summary>
        /// Get the localized rank name for a player.
        /// </summary>
        string GetRankName(string playerUid);

        /// <summary>
        /// Get the current reputation total for a player.
        /// </summary>
        int GetReputation(string playerUid);

        /// <summary>
        /// Get the current currency total for a player.
        /// </summary>
        int GetCurrency(string playerUid);

        /// <summary>
        /// Get boss profile entries for /cq pbp player-bested-bosses command.
        /// Returns boss keys (and optional metadata like name, difficulty, beaten status).
        /// </summary>
        List<(string EntityCode, string BossKey, string QuestId, bool HasTiers)> GetBossProfileEntries();

        /// <summary>
        /// Get the best result for a player against a specific boss.
        /// </summary>
        (int score, double elapsedHours) GetBestResult(string playerUid, string bossKey);

        /// <summary>
        /// Get every (tier) clear for a player on a boss — for /cq status.
        /// Returns (variant, successCount, failCount, bestHours, bestMask, bestBarText, bestWallClockSeconds) per completed variant.
        /// Times are persisted per-variant on <c>EncounterPlayerState.bestTimeSecondsByVariant</c>
        /// and survive <c>/cq reset_quests</c>. <c>bestHours</c> is in-game hours (Calendar.TotalHours) — retained for
        /// backward compatibility; <c>bestWallClockSeconds</c> is the replacement (wall-clock).
        /// </summary>
        List<(int Tier, int LifetimeClears, int DeathlessClears, double BestTimeSeconds, int ServerRank, string RecordHolder, double RecordSeconds)> GetTierClears(string playerUid, string bossKey) => new();

        /// <summary>
        /// The boss category (e.g. "dawnrot") a bossKey belongs to, or null for ungrouped bosses.
        /// </summary>
        string GetBossCategoryKey(string bossKey) => null;

        /// <summary>
        /// Get the tier (1-10) for a given quest ID.
        /// </summary>
        int GetTierForQuestId(string questId);

        /// <summary>
        /// Get the required reputation threshold for a given quest ID.
        /// </summary>
        int GetRequiredReputationForQuestId(string questId);

        /// <summary>
        /// Check whether a quest ID belongs to a given boss key.
        /// </summary>
        bool IsBossForQuest(string questId, string bossKey);

        /// <summary>
        /// Localization key for the active modifier's display name — used to label
        /// the pity-counter header in loot dialogue ("<Modifier>").
        /// Null when no modifier trait is active.
        /// </summary>
        string GetActiveModifierNameKey();

        /// <summary>
        /// Host-mod shop handler interface. Used in Phase E by VsCore's generic
        /// /shop dispatcher which calls open/close/item-lookup via reflection,
        /// so VsCore never needs to reference the host mod's shop types directly.
        /// </summary>
        object GetShopHandler();

        /// <summary>
        /// Build one status entry per configured challenge condition for a player's
        /// active fight. Returns empty if not in an active fight or no encounter matches.
        /// Each entry contains both a human-readable display name (which may be multi-word
        /// e.g. "No Armor No Melee (Unarmed only)") and a stable lookup key (single word,
        /// e.g. "noarmornomelee") for +N detection in encounter dialogue.
        /// </summary>
        List<EncounterChallengeConditionStatusEntry> GetChallengeConditionStatuses(string playerUid, string questId);

        /// <summary>
        /// Check if player has an active fight against a specific quest
        /// (their state.fightActive == true AND state.fightQuestId == questId).
        /// Used by DiscoveryPickupListener's tier-upgrade-offer trigger gate (v1.7.0+).
        /// </summary>
        bool HasActiveFightForQuest(string playerUid, string questId);

        /// <summary>
        /// Return the minion-solo-violation dialogue langKey that should fire on the
        /// requested quest, or null if the quest isn't a player-form boss variant.
        /// Used by the suspend handler to fire a boss-voiced warning before leaving
        /// the dimension.
        /// </summary>
        string GetSoloViolationLangKey(string questId);

        /// <summary>
        /// Return the legacy reputation key for a given quest id, or null if the quest
        /// has no legacy-rep concept. Phase 2b relocated this from the kernel-bypass
        /// token-check on Kronk's Thumbprint ("kronksthumb"); the method now
        /// encapsulates both (a) which Tier 2 bosses have a prior tier and
        /// (b) the rep key to credit on the player's next attempt.
        /// </summary>
        string GetLegacyReputationKey(string questId);

        /// <summary>
        /// Phase 2b streak recovery: ask the module to soft-reset a player's
        /// encounter-state for the given bossKey so they can re-engage. Only
        /// fires when state.awaitingRotation == false (player is actively in
        /// the failure loop). Called by EncounterProgressTracker after the
        /// streak counter trips the configured threshold.
        /// </summary>
        void SoftResetForQuest(string questId, string playerUid);

        /// <summary>
        /// Phase 10 (v1.3.1) — Percentage (0–100) of custom boss damage to
        /// distribute to tier-level CUSTOM "DamageSurvivor" rep service(s) at
        /// victory, scaled to the (Tier, Variant) combination actually fought.
        /// The host additionally requires ≥50% of defeat mask satisfied
        /// (consecutive-defeat gate; not exposed here — host-internal rule).
        /// VsCore reads this via the SoloDamage layer after victory currency
        /// distribution and routes the award through
        /// <c>distributeRepToServices(playerUid, "DamageSurvivor", soloDmg, 100)</c>.
        /// </summary>
        float GetSoloDamageSharePercent(string questId);
    }
}
