using ProtoBuf;
using System.Collections.Generic;
using VsQuest.Systems.Bounty;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>Persistent procedural bounty-board state owned by one ProceduralBountySystem instance.</summary>
    [ProtoContract]
    public class BountyBoardState
    {
        /// <summary>
        /// Identifies the board this state belongs to; new state objects start as the shared
        /// "global" board.
        /// </summary>
        [ProtoMember(1)] public string BoardKey = "global";
        /// <summary>
        /// Stored under protobuf tag 11 although declared second; tag numbers, not field order,
        /// decide the wire format, so existing tags must never be renumbered.
        /// </summary>
        [ProtoMember(11)] public int Version = 1;
        [ProtoMember(2)] public List<BountyContract> Contracts = new();
        /// <summary>Reward items reserved for fulfilled contracts but not yet delivered or returned expired to the author.</summary>
        [ProtoMember(3)] public Dictionary<string, List<byte[]>> EscrowStacksByContract = new();
        [ProtoMember(4)] public BountyFundState Fund = new();
        /// <summary>
        /// The Last*TotalDays maps hold in-game calendar TotalDays values, keyed by a string the
        /// owning system chooses.
        /// </summary>
        [ProtoMember(5)] public Dictionary<string, double> LastRotationTotalDays = new();
        [ProtoMember(6)] public Dictionary<string, double> LastPostTotalDays = new();
        [ProtoMember(7)] public Dictionary<string, double> LastPvPPostTotalDays = new();
        [ProtoMember(8)] public Dictionary<string, double> LastPvPTargetPostTotalDays = new();
        [ProtoMember(9)] public Dictionary<string, double> LastPvPAuthorTargetPostTotalDays = new();
        /// <summary>
        /// Keyed by player UID; the value is the TotalDays of that player's last shop restock,
        /// written and read by BountyShopService.EnsureRestock.
        /// </summary>
        [ProtoMember(10)] public Dictionary<string, double> PlayerShopRestockDays = new();
        /// <summary>Accepted contracts that were fulfilled while their author was offline; applied when that author reconnects.</summary>
        [ProtoMember(12)] public Dictionary<string, int> PendingFulfilledByAuthor = new();
    }
}
