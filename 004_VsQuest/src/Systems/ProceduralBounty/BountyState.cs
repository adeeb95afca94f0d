/*
 * Holds the persisted bounty records: contracts with their targets, progress, rewards and claim
 * details, and the shared fund with its per-key reservations, all marked as protobuf contracts.
 * The ProtoMember numbers identify fields in serialized data, so an existing number must keep its
 * meaning when fields are added.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Systems.ProceduralBounty
{
    [ProtoContract]
    public class BountyContract
    {
        [ProtoMember(1)]
        public string Id;
        [ProtoMember(2)]
        public string BoardKey = "global"; // e.g. "global" or "player:<uid>"
        [ProtoMember(3)]
        public string Source = "server"; // "server" or "player"
        [ProtoMember(4)]
        public string AuthorUid;
        [ProtoMember(5)]
        public string AuthorName;
        [ProtoMember(6)]
        public string Rarity = "common";
        [ProtoMember(7)]
        public string SeasonTag;
        [ProtoMember(8)]
        public string Kind; // e.g. "kill_entity", "gather_item", "break_block", "complete_encounter"
        [ProtoMember(9)]
        public string TargetCode;
        [ProtoMember(10)]
        public string TargetTag;
        /// <summary>
        /// Demand is the goal count that Progress counts toward.
        /// </summary>
        [ProtoMember(11)]
        public int Demand;
        [ProtoMember(12)]
        public int Progress;
        [ProtoMember(13)]
        public string TargetPlayerUid; // Specific target for PvP contracts
        [ProtoMember(14)]
        public string TargetPlayerName;
        [ProtoMember(15)]
        public string CustomTitle;
        [ProtoMember(16)]
        public string CustomDescription;
        /// <summary>
        /// Starts as an empty list, so a contract with no rewards never holds a null list.
        /// </summary>
        [ProtoMember(17)]
        public List<BountyRewardEntry> Rewards = new List<BountyRewardEntry>();
        [ProtoMember(18)]
        public double CreatedTotalDays;
        [ProtoMember(19)]
        public double ExpireTotalDays;
        [ProtoMember(20)]
        public double ClaimedTotalDays;
        /// <summary>
        /// BountyEncounterTracker completes only contracts whose State is exactly "claimed".
        /// </summary>
        [ProtoMember(21)]
        public string State = "open"; // e.g. "open", "claimed"
        [ProtoMember(22)]
        public string ClaimedByUid;
        [ProtoMember(23)]
        public string ClaimedByName;
        [ProtoMember(24)]
        public string TargetDifficulty;
        [ProtoMember(25)]
        public string TargetName;
        [ProtoMember(26)]
        public string TargetDifficultyName;
        [ProtoMember(27)]
        public double RewardMultiplier = 1.0;
        /// <summary>
        /// Item stacks are stored as raw bytes, and unlike Rewards this list starts as null.
        /// </summary>
        [ProtoMember(28)]
        public List<byte[]> PendingItemStackBytes;

        /// <summary>
        /// For example, Id "abc" gives the quest id "bounty-abc".
        /// </summary>
        public string GetRuntimeQuestId() => "bounty-" + Id;
    }

    [ProtoContract]
    public class BountyRewardEntry
    {
        [ProtoMember(1)]
        public string ItemCode;
        [ProtoMember(2)]
        public int ItemAmount;
        [ProtoMember(3)]
        public string CurrencyKey;
        [ProtoMember(4)]
        public int CurrencyAmount;
        [ProtoMember(5)]
        public string ReputationKey;
        [ProtoMember(6)]
        public int ReputationAmount;
    }

    [ProtoContract]
    public class BountyFundState
    {
        /// <summary>
        /// Fund items are stored as serialized stack bytes, and currencies as amounts keyed by
        /// currency key.
        /// </summary>
        [ProtoMember(1)]
        public List<byte[]> ItemStackBytes = new List<byte[]>();
        [ProtoMember(2)]
        public Dictionary<string, int> Currencies = new Dictionary<string, int>();
        /// <summary>
        /// Each key maps to its own reserve, which keeps items, currencies and minted items
        /// separate from the fund's free balances.
        /// </summary>
        [ProtoMember(3)]
        public Dictionary<string, BountyFundReserve> Reserved = new Dictionary<string, BountyFundReserve>();
    }

    [ProtoContract]
    public class BountyFundReserve
    {
        [ProtoMember(1)]
        public List<byte[]> ItemStackBytes = new List<byte[]>();
        [ProtoMember(2)]
        public Dictionary<string, int> Currencies = new Dictionary<string, int>();
        /// <summary>
        /// Minted stacks are kept in a list separate from the reserved fund stacks above.
        /// </summary>
        [ProtoMember(3)]
        public List<byte[]> MintedItemStackBytes = new List<byte[]>();
    }
}
