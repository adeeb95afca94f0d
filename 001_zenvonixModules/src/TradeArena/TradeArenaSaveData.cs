/*
 * Defines the data for a region rental system priced in rusty gears. TradeArenaSaveData is the
 * protobuf-serialised root: region states, anchor lists of longs per region, escrowed gears per
 * player UID and queued notices per player UID, with every dictionary keyed case-insensitively.
 * TradeArenaRegionState holds one region's auction, pending claim and lease fields.
 * TradeArenaSnapshot and TradeArenaRegionInfo have no ProtoContract; they add display values such
 * as player names and days left. All times are in game total days.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace zenvonix.Modules.TradeArena
{
    [ProtoContract]
    [Serializable]
    public class TradeArenaSaveData
    {
        [ProtoMember(1)]
        public Dictionary<string, TradeArenaRegionState> Regions { get; set; } = new Dictionary<string, TradeArenaRegionState>(StringComparer.OrdinalIgnoreCase);

        [ProtoMember(2)]
        public Dictionary<string, List<long>> AnchorsByRegion { get; set; } = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rusty gear amounts held in escrow, one entry per player UID.
        /// </summary>
        [ProtoMember(3)]
        public Dictionary<string, int> EscrowRustyGearsByPlayerUid { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Pending notices: playerUid -> queued user-facing notices.
        [ProtoMember(4)]
        public Dictionary<string, List<string>> PendingNoticesByPlayerUid { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    [Serializable]
    public class TradeArenaSnapshot
    {
        /// <summary>
        /// Game time at which the snapshot's values were computed.
        /// </summary>
        public double NowTotalDays { get; set; }
        public List<TradeArenaRegionInfo> Regions { get; set; } = new List<TradeArenaRegionInfo>();
    }

    [Serializable]
    public class TradeArenaRegionInfo
    {
        public string RegionName { get; set; }
        public int StartPriceRustyGears { get; set; }
        public bool AuctionActive { get; set; }
        public double AuctionEndTotalDays { get; set; }
        public string TopBidPlayerUid { get; set; }
        public int TopBidRustyGears { get; set; }
        public string TopBidPlayerName { get; set; }

        public bool Rented { get; set; }
        public string TenantPlayerUid { get; set; }
        public string TenantPlayerName { get; set; }
        public double RentStartTotalDays { get; set; }
        public double RentEndTotalDays { get; set; }
        public int PaidYears { get; set; }

        public double NowTotalDays { get; set; }
        /// <summary>
        /// Derived remaining times; the snapshot handler in the interop patch rounds these up and
        /// clamps them at zero before showing them.
        /// </summary>
        public double AuctionDaysLeft { get; set; }
        public double RentDaysLeft { get; set; }
    }

    /// <summary>
    /// Protobuf identifies saved fields by their ProtoMember numbers, so existing numbers must not
    /// be changed or reused without breaking saved data.
    /// </summary>
    [ProtoContract]
    [Serializable]
    public class TradeArenaRegionState
    {
        [ProtoMember(1)]
        public string RegionName { get; set; }

        [ProtoMember(2)]
        public int StartPriceRustyGears { get; set; }

        [ProtoMember(3)]
        public bool AuctionActive { get; set; }

        [ProtoMember(4)]
        public double AuctionEndTotalDays { get; set; }

        [ProtoMember(5)]
        public string TopBidPlayerUid { get; set; }

        [ProtoMember(6)]
        public int TopBidRustyGears { get; set; }

        // Temporary claim slot for the auction winner.
        [ProtoMember(7)]
        public string PendingWinnerPlayerUid { get; set; }

        /// <summary>
        /// Pairs with PendingWinnerPlayerUid: the winning bid amount kept until
        /// PendingClaimEndTotalDays.
        /// </summary>
        [ProtoMember(8)]
        public int PendingWinnerBidRustyGears { get; set; }

        [ProtoMember(9)]
        public double PendingClaimEndTotalDays { get; set; }

        // Active tenant and lease timeline.
        [ProtoMember(10)]
        public bool Rented { get; set; }

        [ProtoMember(11)]
        public string TenantPlayerUid { get; set; }

        [ProtoMember(12)]
        public double RentStartTotalDays { get; set; }

        [ProtoMember(13)]
        public double RentEndTotalDays { get; set; }

        /// <summary>
        /// Whole years paid for the current lease.
        /// </summary>
        [ProtoMember(14)]
        public int PaidYears { get; set; }
    }
}
