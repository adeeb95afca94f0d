/*
 * Data shapes for the achievement system: definitions, collections and tiers read from config
 * files, tracker events that drive progress, per-player state, and the result type of the
 * back-fill pass. Reward, CollectionMilestone and PlayerAchievementState carry ProtoContract with
 * implicit public fields, so protobuf serializes every public member of them, and they travel
 * inside the network messages.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Achievements;

/// <summary>
/// A tiered unlock appears in both Unlocked and TieredUp. Progressed pairs an id with a progress
/// value still below its threshold.
/// </summary>
public class BackfillResult
{
    public List<string> Unlocked { get; set; } = new List<string>();
    public List<string> TieredUp { get; set; } = new List<string>();
    public List<(string Id, int Progress)> Progressed { get; set; } = new List<(string, int)>();
}

public class TrackerEvent
{
    public string Type { get; set; }
    public string Code { get; set; }
    public string QuestId { get; set; }
    public double Distance { get; set; }
    /// <summary>
    /// Defaults to 1, so an event without a count advances a threshold by one. For playtime,
    /// leaderrank and reputation events AchievementSystem takes this value as an absolute amount,
    /// not a delta.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public string Extra { get; set; }
    public List<string> Tags { get; set; } = new List<string>();
    public int GroupSize { get; set; }
    public double FightDurationMinutes { get; set; }
}

public class AchievementDef
{
    public string id { get; set; }
    public string title { get; set; }
    public string description { get; set; }
    public string icon { get; set; }
    public bool secret { get; set; }
    public string triggerEvent { get; set; }
    public string triggerCode { get; set; }
    /// <summary>
    /// A value of 0 with no tiers or conditions unlocks on the first matching event.
    /// </summary>
    public int threshold { get; set; }
    public bool hideProgress { get; set; }
    public bool showRequiresProgress { get; set; }
    public string streakType { get; set; }
    public int streakRequired { get; set; }
    /// <summary>
    /// Unix seconds, compared against the current UTC time.
    /// </summary>
    public long availableFrom { get; set; }
    public long availableUntil { get; set; }
    public List<int> seasonalMonths { get; set; }
    public bool repeatable { get; set; }
    public string category { get; set; } = "general";
    public int sortOrder { get; set; } = 100;
    public string collectionId { get; set; }
    public List<string> requires { get; set; }
    /// <summary>
    /// The rarity is cast to int to index PointsByRarity, unless customPoints overrides it.
    /// </summary>
    public EnumRarity rarity { get; set; } = EnumRarity.Common;
    public List<Reward> rewards { get; set; }
    public string titleReward { get; set; }
    /// <summary>
    /// Defaults to one day and is only consulted for repeatable achievements.
    /// </summary>
    public int cooldownSeconds { get; set; } = 86400;
    public string triggerExtra { get; set; }
    public bool requireSolo { get; set; }
    public int requireMinGroupSize { get; set; }
    public double requireMaxFightMinutes { get; set; }
    public List<string> requireNoTags { get; set; }
    public List<string> requireTags { get; set; }
    public List<AchievementCondition> conditions { get; set; }
    public List<AchievementTier> tiers { get; set; }
    public int? customPoints { get; set; }
    public string? prerequisite { get; set; }
    /// <summary>
    /// At asset load this is overwritten by the owning config file's broadcastUnlock value.
    /// </summary>
    public bool broadcastUnlock { get; set; } = true;
    public bool isCommunity { get; set; }
    public string? unlockSound { get; set; }
    public bool discoverable { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class Reward
{
    public EnumRewardType type { get; set; }
    public string? value { get; set; }
    public int quantity { get; set; } = 1;
    public string? label { get; set; }
    public string? firstValue { get; set; }
    public string? firstKey { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CollectionMilestone
{
    public int percent { get; set; }
    public string label { get; set; }
    public string icon { get; set; }
    public string description { get; set; }
    public List<Reward> rewards { get; set; } = new List<Reward>();
}

public class AchievementCollection
{
    public string id { get; set; }
    public string title { get; set; }
    public string description { get; set; }
    public string icon { get; set; }
    public List<string> achievements { get; set; } = new List<string>();
    public List<Reward> rewards { get; set; } = new List<Reward>();
    public string? titleReward { get; set; }
    /// <summary>
    /// Added to the player's points once, when every listed achievement is done.
    /// </summary>
    public int bonusPoints { get; set; } = 50;
    public int sortOrder { get; set; } = 100;
    public string sealIcon { get; set; }
    public bool isSeal { get; set; }
    /// <summary>
    /// Maps an achievement id to the minimum tier that must be reached before it counts toward
    /// completion.
    /// </summary>
    public Dictionary<string, int>? requiredTiers { get; set; }
    public List<CollectionMilestone> milestones { get; set; } = new List<CollectionMilestone>();
}


public class AchievementCondition
{
    public string triggerEvent { get; set; }
    public string? triggerCode { get; set; }
    /// <summary>
    /// Defaults to 1, so a condition with no threshold is met by one matching event.
    /// </summary>
    public int threshold { get; set; } = 1;
    public string? triggerExtra { get; set; }
}

public class AchievementTier
{
    /// <summary>
    /// Tiers are scanned from last to first and the first threshold met wins, so thresholds must
    /// ascend.
    /// </summary>
    public int threshold { get; set; }
    public List<Reward> rewards { get; set; }
    public string titleReward { get; set; }
    public string label { get; set; }
    public EnumRarity rarity { get; set; } = EnumRarity.Common;
}

public class AchievementConfig
{
    public List<AchievementDef> achievements { get; set; } = new List<AchievementDef>();
    public List<AchievementCollection> collections { get; set; } = new List<AchievementCollection>();
    public bool broadcastUnlock { get; set; } = true;
    public string? unlockSound { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PlayerAchievementState
{
    public bool unlocked { get; set; }
    public long unlockedAt { get; set; }
    public int progress { get; set; }
    /// <summary>
    /// Stored tier index. It is only meaningful while unlocked is true.
    /// </summary>
    public int tier { get; set; }
    public bool rewardsClaimed { get; set; }
    public Dictionary<string, int>? conditionProgress { get; set; }
}
