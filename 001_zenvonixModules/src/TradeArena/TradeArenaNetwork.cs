/*
 * Defines the protobuf messages exchanged for the trade arena: an open message carrying the broker
 * position, a snapshot request and response, per-region status, and an action request with its
 * reply. FromSnapshot and FromInfo build these messages from untyped objects by reading public
 * properties by name through reflection. Any source whose property names and types match can
 * therefore be converted. Missing, mistyped or throwing properties become default values instead
 * of errors.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Common;

namespace TradeArena
{
    /// <summary>
    /// The ProtoMember numbers identify fields on the wire, so client and server must agree on
    /// them; renumbering breaks decoding of messages built with the old numbers.
    /// </summary>
    [ProtoContract]
    public class TradeArenaOpenGuiMessage
    {
        [ProtoMember(1)] public double X { get; set; }
        [ProtoMember(2)] public double Y { get; set; }
        [ProtoMember(3)] public double Z { get; set; }
    }

    [ProtoContract]
    public class TradeArenaSnapshotRequestMessage
    {
        [ProtoMember(1)] public bool IncludeAll { get; set; }
    }

    [ProtoContract]
    public class TradeArenaSnapshotResponseMessage
    {
        [ProtoMember(1)]
        public double NowTotalDays { get; set; }

        [ProtoMember(2)]
        public List<TradeArenaRegionStatusDto> Regions { get; set; } = new List<TradeArenaRegionStatusDto>();

        [ProtoMember(3)]
        public string Error { get; set; }

        /// <summary>
        /// Returns an empty message for null input. NowTotalDays is copied only when the property
        /// holds a boxed double. Regions accepts any IEnumerable, skipping null items and
        /// converting the rest with FromInfo.
        /// </summary>
        public static TradeArenaSnapshotResponseMessage FromSnapshot(object snap)
        {
            var msg = new TradeArenaSnapshotResponseMessage();
            if (snap == null) return msg;

            var nowProp = snap.GetType().GetProperty("NowTotalDays");
            if (nowProp != null)
            {
                var val = nowProp.GetValue(snap);
                if (val is double) msg.NowTotalDays = (double)val;
            }

            var regionsProp = snap.GetType().GetProperty("Regions");
            var regionsVal = regionsProp?.GetValue(snap);
            var enumerableRegions = regionsVal as System.Collections.IEnumerable;
            if (enumerableRegions != null)
            {
                foreach (var r in enumerableRegions)
                {
                    if (r == null) continue;
                    msg.Regions.Add(TradeArenaRegionStatusDto.FromInfo(r));
                }
            }

            return msg;
        }
    }

    /// <summary>
    /// Describes one region's status for display. Auction, bid and rent fields stay zero, false or
    /// null when the source lacks them.
    /// </summary>
    [ProtoContract]
    public class TradeArenaRegionStatusDto
    {
        [ProtoMember(1)] public string RegionName { get; set; }
        [ProtoMember(2)] public int StartPriceRustyGears { get; set; }

        [ProtoMember(3)] public bool AuctionActive { get; set; }
        [ProtoMember(4)] public double AuctionDaysLeft { get; set; }
        [ProtoMember(5)] public int TopBidRustyGears { get; set; }
        [ProtoMember(6)] public string TopBidPlayerUid { get; set; }
        [ProtoMember(7)] public string TopBidPlayerName { get; set; }

        [ProtoMember(8)] public bool Rented { get; set; }
        [ProtoMember(9)] public double RentDaysLeft { get; set; }
        [ProtoMember(10)] public string TenantPlayerUid { get; set; }
        [ProtoMember(11)] public int PaidYears { get; set; }

        /// <summary>
        /// Each field is read independently, so one missing property leaves only that field at its
        /// default.
        /// </summary>
        public static TradeArenaRegionStatusDto FromInfo(object info)
        {
            var dto = new TradeArenaRegionStatusDto();
            if (info == null) return dto;

            dto.RegionName = GetString(info, "RegionName");
            dto.StartPriceRustyGears = GetInt(info, "StartPriceRustyGears");

            dto.AuctionActive = GetBool(info, "AuctionActive");
            dto.AuctionDaysLeft = GetDouble(info, "AuctionDaysLeft");
            dto.TopBidRustyGears = GetInt(info, "TopBidRustyGears");
            dto.TopBidPlayerUid = GetString(info, "TopBidPlayerUid");
            dto.TopBidPlayerName = GetString(info, "TopBidPlayerName");

            dto.Rented = GetBool(info, "Rented");
            dto.RentDaysLeft = GetDouble(info, "RentDaysLeft");
            dto.TenantPlayerUid = GetString(info, "TenantPlayerUid");
            dto.PaidYears = GetInt(info, "PaidYears");

            return dto;
        }

        /// <summary>
        /// Returns null when the property is missing or not a string. The catch also swallows
        /// exceptions thrown by the property getter.
        /// </summary>
        private static string GetString(object obj, string prop)
        {
            try
            {
                return obj.GetType().GetProperty(prop)?.GetValue(obj) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The value must be exactly a boxed int: a long or short stored in the property yields 0,
        /// as does a missing property.
        /// </summary>
        private static int GetInt(object obj, string prop)
        {
            try
            {
                object v = obj.GetType().GetProperty(prop)?.GetValue(obj);
                return v is int i ? i : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The same rule applies for double: an int or float value yields 0 rather than being
        /// widened.
        /// </summary>
        private static double GetDouble(object obj, string prop)
        {
            try
            {
                object v = obj.GetType().GetProperty(prop)?.GetValue(obj);
                return v is double d ? d : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Missing or non-bool values read as false.
        /// </summary>
        private static bool GetBool(object obj, string prop)
        {
            try
            {
                object v = obj.GetType().GetProperty(prop)?.GetValue(obj);
                return v is bool b ? b : false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Carries the action kind, the target region and one integer amount.
    /// </summary>
    [ProtoContract]
    public class TradeArenaActionRequestMessage
    {
        [ProtoMember(1)] public EnumTradeArenaAction Action { get; set; }
        [ProtoMember(2)] public string RegionName { get; set; }
        [ProtoMember(3)] public int Amount { get; set; }
    }

    [ProtoContract]
    public class TradeArenaActionResponseMessage
    {
        [ProtoMember(1)] public bool Ok { get; set; }
        [ProtoMember(2)] public string Message { get; set; }
    }
}
