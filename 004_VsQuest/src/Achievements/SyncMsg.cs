/*
 * Defines the protobuf-net messages exchanged between server and client for achievements: full
 * player-state syncs, single unlock and progress notices, the catalog of definitions, collections
 * and leaderboard, and small request, claim and showcase messages. Every class uses
 * ImplicitFields.AllPublic, so protobuf-net numbers public properties in alphabetical order of
 * their names. Renaming, adding or removing a property can therefore renumber others, and both
 * sides must use matching definitions. Properties with initializers start as empty collections;
 * those without, such as requires, conditions, tierDefs, requiredTiers and milestones, can be null
 * after deserialization.
 */
using ProtoBuf;
using System.Collections.Generic;
namespace VsQuest.Achievements
{
    /// <summary>
    /// A player's whole achievement state in one message: per-achievement states, completed
    /// collections, points, rank, showcase and community progress.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class SyncMsg
    {
        /// <summary>Achievement id → <see cref="PlayerAchievementState"/>.</summary>
        public Dictionary<string, PlayerAchievementState> states { get; set; } = new Dictionary<string, PlayerAchievementState>();
        public Dictionary<string, bool> collsDone { get; set; } = new Dictionary<string, bool>();
        public int points { get; set; }
        public int rank { get; set; }
        public List<string> showcase { get; set; } = new List<string>();
        /// <summary>
        /// Carries the same kind of data as CatalogMsg.communityProgress, so the player sync can
        /// include community counters without the full catalog.
        /// </summary>
        public Dictionary<string, int> communityProgress { get; set; } = new Dictionary<string, int>();
    }
    /// <summary>
    /// Carries only the showcase list, in the same shape as SyncMsg.showcase, without the rest of
    /// the player state.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class ShowcaseUpdateMsg
    {
        public List<string> showcase { get; set; } = new List<string>();
    }
    /// <summary>
    /// A single unlock notice. Its rarity, points, tier and unlockSound match the same-named fields
    /// of AchievementDefDto.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class UnlockMsg
    {
        public string id { get; set; }
        public string title { get; set; }
        public int rarity { get; set; }
        public int points { get; set; }
        public int tier { get; set; }
        public string unlockSound { get; set; }
    }
    /// <summary>
    /// Pairs a progress count with its threshold for one achievement id, plus a conditionKey
    /// string.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class ProgressMsg
    {
        public string id { get; set; }
        public int progress { get; set; }
        public int threshold { get; set; }
        public string conditionKey { get; set; }
    }
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class CatalogMsg
    {
        public List<AchievementDefDto> defs { get; set; } = new List<AchievementDefDto>();
        public List<CollectionDto> collections { get; set; } = new List<CollectionDto>();
        public List<LeaderboardEntry> leaderboard { get; set; } = new List<LeaderboardEntry>();
        public Dictionary<string, int> globalCounts { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> communityProgress { get; set; } = new Dictionary<string, int>();
    }
    /// <summary>
    /// Has no fields, so it serializes to an empty payload and the message type alone is the
    /// request.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class RequestMsg { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class ClaimRewardMsg
    {
        public string id { get; set; } // achievement id
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class RewardClaimedMsg
    {
        public string id { get; set; } // achievement id
    }
    /// <summary>
    /// Because of alphabetical implicit numbering, a new property named between collectionId and
    /// conditions would take the number conditions has now, and every later property would shift by
    /// one.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class AchievementDefDto
    {
        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string icon { get; set; }
        public string category { get; set; }
        public int sortOrder { get; set; }
        public bool secret { get; set; }
        public int rarity { get; set; }
        public int threshold { get; set; }
        public bool hideProgress { get; set; }
        public bool showRequiresProgress { get; set; }
        public List<string> requires { get; set; }
        public int points { get; set; }
        public string collectionId { get; set; }
        public bool timeLimited { get; set; }
        public int streakRequired { get; set; }
        public bool repeatable { get; set; }
        public string triggerEvent { get; set; }
        public string triggerCode { get; set; }
        public string triggerExtra { get; set; }
        public int tier { get; set; }
        public int maxTier { get; set; }
        public bool hasTiers { get; set; }
        public bool isCommunity { get; set; }
        public string prerequisite { get; set; }
        public bool hasRewards { get; set; }
        public string unlockSound { get; set; }
        public List<ConditionDto> conditions { get; set; }
        public List<TierDto> tierDefs { get; set; }
    }
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class ConditionDto
    {
        public string triggerEvent { get; set; }
        public string triggerCode { get; set; }
        public int threshold { get; set; }
    }
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class TierDto
    {
        public int threshold { get; set; }
        public int rarity { get; set; }
        public string label { get; set; }
    }
    /// <summary>
    /// The achievements list always starts empty rather than null. requiredTiers and milestones
    /// have no initializer and may be null.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class CollectionDto
    {
        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string icon { get; set; }
        public int bonusPoints { get; set; }
        public List<string> achievements { get; set; } = new List<string>();
        public string sealIcon { get; set; }
        public bool isSeal { get; set; }
        public string titleReward { get; set; }
        public Dictionary<string, int> requiredTiers { get; set; }
        public int sortOrder { get; set; }
        public List<CollectionMilestone> milestones { get; set; } // milestone definitions
    }
    /// <summary>
    /// One row of CatalogMsg.leaderboard, carrying its own rank alongside the player name and
    /// points.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class LeaderboardEntry
    {
        public string name { get; set; }
        public int points { get; set; }
        public int rank { get; set; }
    }
    /// <summary>
    /// Notice of a completed collection, giving the collection id and the bonus points it awards.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class SealCompletedMsg
    {
        public string collectionId { get; set; }
        public int bonusPoints { get; set; }
    }
}
