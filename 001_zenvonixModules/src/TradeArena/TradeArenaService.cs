/*
 * Runs the rental market for named trade regions: each region is auctioned for rusty gears, the
 * top bidder becomes tenant for one year, and the tenant can lengthen the rent up to a fixed cap.
 * All state lives in one persisted save object (regions, escrowed refunds, queued chat notices,
 * anchor positions) that is loaded lazily and written back after each change. Tenancy is enforced
 * by rewriting the land claim whose description equals the region name. A periodic tick expires
 * rents, closes auctions, sends expiry warnings and checks that every region still has an anchor
 * block in the world. Refunds that cannot be handed to an online player are kept in escrow and
 * paid when that player joins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.TradeArena
{
    /// <summary>
    /// Every member is static, so one shared state serves the whole server; Initialize must run
    /// before the events and tick do anything, and Dispose resets everything so it can be
    /// initialized again.
    /// </summary>
    public static class TradeArenaService
    {
        /// <summary>
        /// Key under which the whole TradeArenaSaveData object is stored in and read from the save
        /// game.
        /// </summary>
        private const string SaveKey = "cyterex.tradearena";
        /// <summary>
        /// Upper bound on paid rent years; TryClaimAuctionWin rejects years above it and
        /// TryExtendRent clamps extensions so PaidYears never exceeds it.
        /// </summary>
        private const int MaxRentYears = 5;
        private const int MinRentYears = 1;
        /// <summary>
        /// Colour applied to every chat notice built by FormatNotice.
        /// </summary>
        private const string ChatColorHex = "#f2c94c";

        /// <summary>
        /// Used by OnGameTick as the minimum gap, in in-game days, between two expiry-warning
        /// scans, so with the value 0.25 a scan runs at most every quarter day.
        /// </summary>
        private const double PendingClaimMonths = 0.25;

        /// <summary>
        /// Item code of the currency; it is resolved to an item at each use, and inventory stacks
        /// are matched by reference against that resolved item.
        /// </summary>
        private static readonly AssetLocation RustyGearCode = new AssetLocation("gear-rusty");
        private const string EscrowSaveKey = "cyterex.tradearena.escrow";

        /// <summary>
        /// One entry is picked at random each time gears are taken from a player.
        /// </summary>
        private static readonly AssetLocation[] SpendSounds = new[]
        {
            new AssetLocation("sounds/player/coin1"),
            new AssetLocation("sounds/player/coin2"),
            new AssetLocation("sounds/player/coin3"),
            new AssetLocation("sounds/player/coin4"),
            new AssetLocation("sounds/player/coin5"),
            new AssetLocation("sounds/player/coin6"),
        };

        /// <summary>
        /// Server API captured by Initialize; while it is null the load, save, calendar and claim
        /// lookups return early or fall back to defaults.
        /// </summary>
        private static ICoreServerAPI sapi;
        /// <summary>
        /// Set only at the end of a successful Load, so EnsureLoaded keeps retrying until the save
        /// game is available.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Persisted root object; Load replaces it with the stored copy, and every mutation in this
        /// class edits it in place before calling Save.
        /// </summary>
        private static TradeArenaSaveData state = new TradeArenaSaveData();

        /// <summary>
        /// Handle of the five-second tick listener, kept so Dispose can unregister it; zero means
        /// none is registered.
        /// </summary>
        private static long gameTickListenerId;
        /// <summary>
        /// In-game day of the last warning scan; starting at zero, the first scan happens once
        /// TotalDays reaches 0.25.
        /// </summary>
        private static double lastWarningScanTotalDays;

        /// <summary>
        /// Guards only the in-memory anchor map below, not the persisted state object.
        /// </summary>
        private static readonly object AnchorLock = new object();
        /// <summary>
        /// In-memory copy of the anchor positions per region, keyed case-insensitively and holding
        /// positions packed by PackPos; it is rebuilt from the persisted lists on Load and decides
        /// when a region loses its last anchor.
        /// </summary>
        private static readonly Dictionary<string, HashSet<long>> AnchorsByRegion = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Real-time milliseconds (Environment.TickCount64) of the last anchor validation, which
        /// OnGameTick uses to run that scan at most once per minute.
        /// </summary>
        private static long lastAnchorScanAtMs;

        /// <summary>
        /// Looked up through Lang on every access, so it follows the current translation.
        /// </summary>
        private static string ChatPrefixText => L("tradearena:chat-prefix");

        private static string L(string key, params object[] args)
        {
            return Lang.Get(key, args);
        }

        /// <summary>
        /// Wraps a message in a font tag with the chat colour and the localized prefix; an empty or
        /// whitespace message yields the prefix alone.
        /// </summary>
        internal static string FormatNotice(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return $"<font color=\"{ChatColorHex}\">{ChatPrefixText}</font>";
            return $"<font color=\"{ChatColorHex}\">{ChatPrefixText} {message}</font>";
        }

        /// <summary>
        /// Resolves a display name by trying the online-player cache first and then the stored
        /// player data's last known name; returns null for a blank uid or when neither source knows
        /// the player.
        /// </summary>
        private static string GetPlayerNameByUid(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return null;
            var cached = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(playerUid);
            if (cached is not null) return cached.PlayerName;
            return sapi?.PlayerData?.GetPlayerDataByUid(playerUid)?.LastKnownPlayername;
        }

        /// <summary>
        /// Records an anchor position for a region in both the in-memory set and the persisted
        /// list; saving happens only when the persisted list did not already contain the position.
        /// </summary>
        internal static void RegisterAnchor(string regionName, BlockPos pos)
        {
            if (string.IsNullOrWhiteSpace(regionName) || pos is null) return;

            // The packed long is the identity used for duplicate checks in both the HashSet and
            // the persisted list.
            var packed = PackPos(pos);
            lock (AnchorLock)
            {
                if (!AnchorsByRegion.TryGetValue(regionName, out var set))
                {
                    set = new HashSet<long>();
                    AnchorsByRegion[regionName] = set;
                }
                set.Add(packed);
            }

            // Any failure while loading or saving is swallowed, leaving the in-memory set updated
            // even if the persisted list is not.
            try
            {
                EnsureLoaded();
                if (!state.AnchorsByRegion.TryGetValue(regionName, out var list))
                {
                    list = new List<long>();
                    state.AnchorsByRegion[regionName] = list;
                }
                if (!list.Contains(packed))
                {
                    list.Add(packed);
                    Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes one anchor position and, when that leaves the region's in-memory set empty,
        /// removes the whole region through RemoveRegion, which revokes the tenant's claim rights
        /// and refunds the top bid.
        /// </summary>
        internal static void UnregisterAnchorAndMaybeRemoveRegion(string regionName, BlockPos pos)
        {
            if (string.IsNullOrWhiteSpace(regionName) || pos is null) return;

            var key = PackPos(pos);
            // Decided under the lock but acted on after it, so RemoveRegion (which touches claims
            // and inventories) runs outside the lock.
            bool regionShouldBeRemoved = false;
            lock (AnchorLock)
            {
                if (AnchorsByRegion.TryGetValue(regionName, out var set))
                {
                    set.Remove(key);
                    // Only the in-memory set decides whether the region goes away; the persisted
                    // list is cleaned up separately below.
                    if (set.Count == 0)
                    {
                        AnchorsByRegion.Remove(regionName);
                        regionShouldBeRemoved = true;
                    }
                }
            }

            try
            {
                EnsureLoaded();
                if (state.AnchorsByRegion.TryGetValue(regionName, out var list) && list is not null)
                {
                    // RemoveAll deletes every copy of the position, in case the persisted list
                    // holds it more than once.
                    list.RemoveAll(v => v == key);
                    if (list.Count == 0)
                    {
                        state.AnchorsByRegion.Remove(regionName);
                    }
                    // Saved whenever the region had a persisted list, even if the position was not
                    // in it.
                    Save();
                }
            }
            catch { }

            if (regionShouldBeRemoved)
            {
                RemoveRegion(regionName);
            }
        }

        /// <summary>
        /// Because x occupies the top 26 bits, coordinates keep their low 26 bits for X and Z
        /// (range -33554432..33554431 after unpacking) and their low 12 bits for Y (-2048..2047);
        /// anything outside wraps.
        /// </summary>
        private static long PackPos(BlockPos pos)
        {
            // Packs X (26 bits), Z (26 bits), Y (12 bits) into a long.
            long x = pos.X & 0x3FFFFFF;
            // Example: Z = -5 masks to 67108859, which UnpackPos turns back into -5.
            long z = pos.Z & 0x3FFFFFF;
            long y = pos.Y & 0xFFF;
            return (x << 38) | (z << 12) | y;
        }

        /// <summary>
        /// Reverses PackPos, mapping each field back to a signed value by subtracting 2^bits when
        /// the field's top bit is set.
        /// </summary>
        private static BlockPos UnpackPos(long packed)
        {
            // The arithmetic right shift already sign-extends X, since its top bit is the sign bit
            // of the long.
            int x = (int)(packed >> 38);
            int z = (int)((packed >> 12) & 0x3FFFFFF);
            int y = (int)(packed & 0xFFF);

            // Example: Z field 67108859 is at least 33554432, so 67108864 is subtracted, giving
            // -5.
            if (x >= (1 << 25)) x -= 1 << 26;
            if (z >= (1 << 25)) z -= 1 << 26;
            if (y >= (1 << 11)) y -= 1 << 12;

            return new BlockPos(x, y, z);
        }

        /// <summary>
        /// Builds a read-only view of every region for callers such as a UI; any exception yields
        /// an empty snapshot instead of propagating.
        /// </summary>
        public static TradeArenaSnapshot GetSnapshot()
        {
            try
            {
                EnsureLoaded();
                var calendar = sapi?.World?.Calendar;
                // Without a calendar the current day is taken as zero, so the remaining-day fields
                // then equal the raw end days.
                double now = calendar?.TotalDays ?? 0;

                var res = new TradeArenaSnapshot();
                if (state?.Regions == null) return res;

                foreach (var kv in state.Regions)
                {
                    var regionName = kv.Key;
                    var r = kv.Value;
                    // Null entries from the save data are skipped rather than reported.
                    if (r == null) continue;

                    // The days-left values are plain differences and can be negative when an end
                    // has passed but OnGameTick has not yet processed it; for example an auction
                    // ending on day 40 read on day 40.3 shows -0.3.
                    var info = new TradeArenaRegionInfo
                    {
                        RegionName = string.IsNullOrWhiteSpace(r.RegionName) ? regionName : r.RegionName,
                        StartPriceRustyGears = r.StartPriceRustyGears,
                        AuctionActive = r.AuctionActive,
                        AuctionEndTotalDays = r.AuctionEndTotalDays,
                        TopBidRustyGears = r.TopBidRustyGears,
                        TopBidPlayerUid = r.TopBidPlayerUid,
                        TopBidPlayerName = GetPlayerNameByUid(r.TopBidPlayerUid),
                        Rented = r.Rented,
                        TenantPlayerUid = r.TenantPlayerUid,
                        RentStartTotalDays = r.RentStartTotalDays,
                        RentEndTotalDays = r.RentEndTotalDays,
                        PaidYears = r.PaidYears,
                        NowTotalDays = now,
                        AuctionDaysLeft = !r.AuctionActive ? 0 : (r.AuctionEndTotalDays - now),
                        RentDaysLeft = !r.Rented ? 0 : (r.RentEndTotalDays - now),
                    };

                    res.Regions.Add(info);
                }

                res.NowTotalDays = now;
                return res;
            }
            catch
            {
                return new TradeArenaSnapshot();
            }
        }

        /// <summary>
        /// Same projection as GetSnapshot for a single region; returns null for a blank name, an
        /// unknown region or any exception.
        /// </summary>
        public static TradeArenaRegionInfo GetRegionInfo(string regionName)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return null;

            try
            {
                EnsureLoaded();
                var calendar = sapi?.World?.Calendar;
                double now = calendar?.TotalDays ?? 0;

                if (state?.Regions == null) return null;
                // Lookup uses the regions dictionary's comparer, which is case-insensitive when
                // Load created the dictionary.
                if (!state.Regions.TryGetValue(regionName, out var r) || r == null) return null;

                var info = new TradeArenaRegionInfo
                {
                    RegionName = string.IsNullOrWhiteSpace(r.RegionName) ? regionName : r.RegionName,
                    StartPriceRustyGears = r.StartPriceRustyGears,
                    AuctionActive = r.AuctionActive,
                    AuctionEndTotalDays = r.AuctionEndTotalDays,
                    TopBidRustyGears = r.TopBidRustyGears,
                    TopBidPlayerUid = r.TopBidPlayerUid,
                    TopBidPlayerName = GetPlayerNameByUid(r.TopBidPlayerUid),
                    Rented = r.Rented,
                    TenantPlayerUid = r.TenantPlayerUid,
                    RentStartTotalDays = r.RentStartTotalDays,
                    RentEndTotalDays = r.RentEndTotalDays,
                    PaidYears = r.PaidYears,
                    NowTotalDays = now,
                    AuctionDaysLeft = !r.AuctionActive ? 0 : (r.AuctionEndTotalDays - now),
                    RentDaysLeft = !r.Rented ? 0 : (r.RentEndTotalDays - now),
                };

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the region if missing, sets its start price (which is both the minimum bid and
        /// the per-year rent price) and saves; errors are swallowed.
        /// </summary>
        public static void SetRegionConfig(string regionName, int startPriceRustyGears)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return;

            try
            {
                EnsureLoaded();
                if (!state.Regions.TryGetValue(regionName, out var r))
                {
                    r = new TradeArenaRegionState();
                    state.Regions[regionName] = r;
                }

                // Overwrites the stored name with the caller's spelling, which is what notices and
                // claim lookups use later.
                r.RegionName = regionName;
                r.StartPriceRustyGears = startPriceRustyGears;

                // Если регион свободен и аукцион не запущен — автостартуем.
                if (!r.Rented && !r.AuctionActive)
                {
                    // StartAuctionInternal only edits the object; the Save below persists it.
                    StartAuctionInternal(regionName, r);
                }

                Save();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Drops anchor positions whose block is no longer a trade arena block, then removes every
        /// region left without anchors; called from OnGameTick at most once a minute.
        /// </summary>
        private static void ValidateAnchorsAndCleanupRegions()
        {
            var world = sapi?.World;
            var blockAccessor = world?.BlockAccessor;
            // Without a block accessor nothing can be checked, so every anchor is kept.
            if (blockAccessor is null) return;

            EnsureLoaded();

            // Collected under the lock and processed afterwards, so RemoveRegion runs outside it.
            List<string> toRemove = null;
            lock (AnchorLock)
            {
                // Iterates a copy because entries are removed from the dictionary inside the loop.
                foreach (var kv in AnchorsByRegion.ToList())
                {
                    var regionName = kv.Key;
                    var set = kv.Value;
                    // An empty set can only come from data loaded with no positions; such a region
                    // is removed like one whose anchors all vanished.
                    if (set is null || set.Count == 0)
                    {
                        (toRemove ??= new List<string>()).Add(regionName);
                        continue;
                    }

                    // Remove positions that are no longer Trade Arena anchors.
                    var bad = new List<long>();
                    foreach (var packed in set)
                    {
                        var pos = UnpackPos(packed);
                        // This reads the block at the unpacked position. If the chunk there is not
                        // loaded, the anchor is kept until it can be checked.
                        if (sapi.World.BlockAccessor.GetChunkAtBlockPos(pos) == null) continue;
                        var block = sapi.World.BlockAccessor.GetBlock(pos);
                        // The block code is compared case-insensitively against a fixed code; a
                        // null block or missing code counts as not an anchor.
                        if (block?.Code == null || !string.Equals(block.Code.ToString(), "tradearena:trade_arena", StringComparison.OrdinalIgnoreCase))
                        {
                            bad.Add(packed);
                        }
                    }
                    // Removed after the scan because a HashSet cannot be changed while it is being
                    // enumerated.
                    for (int i = 0; i < bad.Count; i++) set.Remove(bad[i]);

                    // Only regions whose set became empty are dropped from the persisted anchor
                    // map in this method.
                    if (set.Count == 0)
                    {
                        AnchorsByRegion.Remove(regionName);
                        (toRemove ??= new List<string>()).Add(regionName);
                    }
                }
            }

            if (toRemove is not null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    var regionName = toRemove[i];
                    RemoveRegion(regionName);
                    // The persisted anchor list is removed after RemoveRegion, and one Save below
                    // covers all regions removed in this pass.
                    state.AnchorsByRegion.Remove(regionName);
                }
                Save();
            }
        }

        /// <summary>
        /// Convenience overload that discards the failure reason.
        /// </summary>
        public static bool TryClaimAuctionWin(IServerPlayer player, string regionName, int years)
        {
            string _;
            return TryClaimAuctionWin(player, regionName, years, out _);
        }

        /// <summary>
        /// Sets the current tenant's rent length to a total of years counted from rent start,
        /// charging the start price only for years beyond those already paid; returns false with a
        /// localized reason on any refusal or error.
        /// </summary>
        public static bool TryClaimAuctionWin(IServerPlayer player, string regionName, int years, out string failReason)
        {
            failReason = null;
            if (player is null)
            {
                failReason = L("tradearena:err-player-not-found");
                return false;
            }
            if (string.IsNullOrWhiteSpace(regionName))
            {
                failReason = L("tradearena:err-region-not-specified");
                return false;
            }

            // Range is MinRentYears to MaxRentYears inclusive, so 1..5.
            if (years < MinRentYears || years > MaxRentYears)
            {
                failReason = L("tradearena:err-years-range", MinRentYears, MaxRentYears);
                return false;
            }

            try
            {
                EnsureLoaded();
                if (state?.Regions == null)
                {
                    failReason = L("tradearena:err-regions-not-loaded");
                    return false;
                }

                // Calendar availability is checked before any state is touched.
                var calendar = sapi?.World?.Calendar;
                var nowDays = calendar?.TotalDays;
                if (nowDays == null)
                {
                    failReason = L("tradearena:err-calendar-unavailable");
                    return false;
                }

                if (!state.Regions.TryGetValue(regionName, out var r) || r == null)
                {
                    failReason = L("tradearena:err-region-not-found");
                    return false;
                }

                if (!r.Rented)
                {
                    failReason = L("tradearena:err-region-not-rented");
                    return false;
                }

                if (!string.Equals(r.TenantPlayerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    failReason = L("tradearena:err-not-tenant");
                    return false;
                }

                // Clamped to at least 1 so a calendar reporting zero days per year still gives a
                // non-zero rent length.
                int daysPerYear = Math.Max(1, sapi.World.Calendar.DaysPerYear);
                double now = sapi.World.Calendar.TotalDays;

                double start = r.RentStartTotalDays;
                // A non-positive start marks a rent with no recorded start; it is set to now and,
                // like PaidYears, stays stored even if payment fails later.
                if (start <= 0)
                {
                    start = now;
                    r.RentStartTotalDays = start;
                }

                // Example: start day 100, 3 years, 12 days per year gives an end on day 136.
                double newEnd = start + years * (double)daysPerYear;

                int alreadyPaid = Math.Max(0, r.PaidYears);
                // Asking for no more years than already paid succeeds without charging and leaves
                // the end day unchanged; the Save persists a start day set just above.
                if (years <= alreadyPaid)
                {
                    Save();
                    return true;
                }

                int payForYears = years - alreadyPaid;
                // Example: price 10, PaidYears 1, years 3 charges 10 × 2 = 20 gears; checked turns
                // an overflow into an exception that the catch maps to a server error.
                int total = checked(r.StartPriceRustyGears * payForYears);
                // A zero or negative price skips payment, so the years are granted for free.
                if (total > 0)
                {
                    bool ok = TryTakeRustyGearsFromPlayer(player, total);
                    if (!ok)
                    {
                        failReason = L("tradearena:err-not-enough-rusty-gears");
                        return false;
                    }
                }

                // The state changes only after payment succeeded.
                r.RentEndTotalDays = newEnd;
                r.PaidYears = years;
                Save();

                player.SendMessage(GlobalConstants.GeneralChatGroup, FormatNotice(L("tradearena:msg-rent-set", r.RegionName, years)), EnumChatType.OthersMessage);

                return true;
            }
            catch
            {
                // Exceptions from state access, the checked product or the message send all end
                // here.
                failReason = L("tradearena:err-server");
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards the failure reason.
        /// </summary>
        public static bool TryPlaceBid(IServerPlayer player, string regionName, int bidRustyGears)
        {
            string _;
            return TryPlaceBid(player, regionName, bidRustyGears, out _);
        }

        /// <summary>
        /// Takes the bid from the bidder's inventory, returns the previous top bid to its owner (or
        /// escrows it) and records the new top bid; rented regions refuse bids.
        /// </summary>
        public static bool TryPlaceBid(IServerPlayer player, string regionName, int bidRustyGears, out string failReason)
        {
            failReason = null;
            if (player is null)
            {
                failReason = L("tradearena:err-player-not-found");
                return false;
            }
            if (string.IsNullOrWhiteSpace(regionName))
            {
                failReason = L("tradearena:err-region-not-specified");
                return false;
            }
            // Zero and negative bids are refused before any state is read.
            if (bidRustyGears <= 0)
            {
                failReason = L("tradearena:err-bid-positive");
                return false;
            }

            try
            {
                EnsureLoaded();
                if (state?.Regions is null)
                {
                    failReason = L("tradearena:err-regions-not-loaded");
                    return false;
                }

                if (!state.Regions.TryGetValue(regionName, out var r) || r is null)
                {
                    failReason = L("tradearena:err-region-not-found");
                    return false;
                }

                if (r.Rented)
                {
                    failReason = L("tradearena:err-region-already-rented");
                    return false;
                }

                // A bid on an idle free region starts its auction first, which clears any existing
                // top bid and starts a one-month timer.
                if (!r.AuctionActive)
                {
                    StartAuctionInternal(regionName, r);
                }

                // Example: start price 10 and no bid gives minimum 10; with a top bid of 15 the
                // minimum is 16.
                int minBid = Math.Max(r.StartPriceRustyGears, r.TopBidRustyGears + 1);
                if (bidRustyGears < minBid)
                {
                    failReason = L("tradearena:err-bid-min", minBid);
                    return false;
                }

                // Gears are taken before the previous bidder is refunded, so a failed payment
                // leaves the current top bid untouched.
                if (!TryTakeRustyGearsFromPlayer(player, bidRustyGears))
                {
                    failReason = L("tradearena:err-not-enough-rusty-gears");
                    return false;
                }

                // refund prev top bidder
                if (!string.IsNullOrWhiteSpace(r.TopBidPlayerUid) && r.TopBidRustyGears > 0)
                {
                    // Only online players are refunded directly; an offline or full-inventory
                    // bidder gets the amount escrowed and paid on next join.
                    var prevPlayer = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(r.TopBidPlayerUid);
                    // This also runs when the bidder outbids themselves, returning their earlier
                    // bid to them.
                    if (prevPlayer is null || !TryGiveRustyGearsToPlayer(prevPlayer, r.TopBidRustyGears))
                        AddEscrow(r.TopBidPlayerUid, r.TopBidRustyGears);
                }

                // The new bid's gears are held by the system from here on and are not returned if
                // this player wins.
                r.TopBidPlayerUid = player.PlayerUID;
                r.TopBidRustyGears = bidRustyGears;

                // One save covers the new top bid and any escrow added above.
                Save();
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other operations, failures here are logged with the region, bid and
                // player before returning the generic reason.
                sapi?.Logger?.Error("[TradeArena] TryPlaceBid failed. region={0}, bid={1}, player={2}. Error: {3}", regionName, bidRustyGears, player?.PlayerUID, ex);
                failReason = L("tradearena:err-server");
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards the failure reason.
        /// </summary>
        public static bool TryExtendRent(IServerPlayer player, string regionName, int years)
        {
            string _;
            return TryExtendRent(player, regionName, years, out _);
        }

        /// <summary>
        /// Lets the current tenant buy more rent years at the start price each, capped so paid
        /// years never exceed MaxRentYears; the end day is recomputed from rent start.
        /// </summary>
        public static bool TryExtendRent(IServerPlayer player, string regionName, int years, out string failReason)
        {
            failReason = null;
            if (player is null)
            {
                failReason = L("tradearena:err-player-not-found");
                return false;
            }
            if (string.IsNullOrWhiteSpace(regionName))
            {
                failReason = L("tradearena:err-region-not-specified");
                return false;
            }
            // Any positive count is accepted here; the cap is applied further down by clamping.
            if (years < 1)
            {
                failReason = L("tradearena:err-years-min", 1);
                return false;
            }

            try
            {
                EnsureLoaded();
                if (state?.Regions is null)
                {
                    failReason = L("tradearena:err-regions-not-loaded");
                    return false;
                }

                if (!state.Regions.TryGetValue(regionName, out var r) || r is null)
                {
                    failReason = L("tradearena:err-region-not-found");
                    return false;
                }

                if (!r.Rented)
                {
                    failReason = L("tradearena:err-region-not-rented");
                    return false;
                }

                if (!string.Equals(r.TenantPlayerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    failReason = L("tradearena:err-not-tenant");
                    return false;
                }

                // A non-positive price blocks extension, unlike TryClaimAuctionWin which treats it
                // as free.
                if (r.StartPriceRustyGears <= 0)
                {
                    failReason = L("tradearena:err-start-price-missing");
                    return false;
                }

                var calendar = sapi?.World?.Calendar;
                if (calendar is null)
                {
                    failReason = L("tradearena:err-calendar-unavailable");
                    return false;
                }

                double now = calendar.TotalDays;
                int daysPerYear = Math.Max(1, calendar.DaysPerYear);

                // Same fallback as in TryClaimAuctionWin: a missing start is taken as now and
                // stored.
                double rentStart = r.RentStartTotalDays;
                if (rentStart <= 0)
                {
                    rentStart = now;
                    r.RentStartTotalDays = rentStart;
                }

                int alreadyPaid = Math.Max(0, r.PaidYears);
                // Example: with 4 years paid and a cap of 5, at most 1 more year can be bought.
                int maxExtend = MaxRentYears - alreadyPaid;
                if (maxExtend <= 0)
                {
                    failReason = L("tradearena:err-max-rent-reached");
                    return false;
                }

                // Requests above the remaining allowance are cut down rather than refused; asking
                // 3 with 1 left buys 1.
                int extendYears = Math.Min(maxExtend, years);
                // Example: price 10 and 1 extra year costs 10; the checked product turns an
                // overflow into an exception mapped to a server error.
                int total = checked(r.StartPriceRustyGears * extendYears);

                // Example: start day 100, 4 + 1 years and 12 days per year gives an end on day
                // 160, regardless of the previous end day.
                double newEnd = rentStart + (alreadyPaid + extendYears) * (double)daysPerYear;

                bool ok = TryTakeRustyGearsFromPlayer(player, total);
                if (!ok)
                {
                    failReason = L("tradearena:err-not-enough-rusty-gears");
                    return false;
                }

                // State changes only after the gears were taken.
                r.RentEndTotalDays = newEnd;
                r.PaidYears = alreadyPaid + extendYears;

                // End auction and clear bids on rent extension
                r.AuctionActive = false;
                r.AuctionEndTotalDays = 0;
                r.TopBidPlayerUid = null;
                r.TopBidRustyGears = 0;

                Save();
                return true;
            }
            catch
            {
                failReason = L("tradearena:err-server");
                return false;
            }
        }

        /// <summary>
        /// Restarts a free region's auction: the current top bid is refunded first, then a fresh
        /// one-month auction begins and is saved; returns false for blank, unknown or rented
        /// regions or on error.
        /// </summary>
        public static bool StartAuction(string regionName)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return false;

            try
            {
                EnsureLoaded();
                if (state?.Regions is null) return false;
                if (!state.Regions.TryGetValue(regionName, out var r) || r is null)
                {
                    return false;
                }

                // Rented regions are never put up for auction through this call.
                if (r.Rented) return false;

                // Must come before StartAuctionInternal, which clears the top-bid fields without
                // refunding them.
                RefundTopBid(r);
                StartAuctionInternal(regionName, r);
                Save();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a region after revoking the tenant's claim rights and refunding the top bid;
        /// errors are swallowed.
        /// </summary>
        public static void RemoveRegion(string regionName)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return;

            try
            {
                EnsureLoaded();
                if (state.Regions.TryGetValue(regionName, out var r) && r is not null)
                {
                    // Revocation rewrites the land claim whose description matches the region
                    // name, if one exists.
                    if (r.Rented) TryRevokeTenantAll(regionName, r.TenantPlayerUid);
                    RefundTopBid(r);
                }
                // Saves only if an entry was actually removed.
                if (state.Regions.Remove(regionName))
                {
                    Save();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Wires save, load and join events plus a five-second tick, then tries an immediate load;
        /// the load succeeds only if the save game is already available.
        /// </summary>
        public static void Initialize(ICoreServerAPI serverApi)
        {
            sapi = serverApi;

            sapi.Event.SaveGameLoaded += OnSaveGameLoaded;
            sapi.Event.GameWorldSave += OnGameWorldSave;
            sapi.Event.PlayerJoin += OnPlayerJoin;
            gameTickListenerId = sapi.Event.RegisterGameTickListener(OnGameTick, 5000); // раз в 5 секунд

            // If the save game is not ready yet, OnSaveGameLoaded performs the load later.
            EnsureLoaded();
        }

        /// <summary>
        /// Unhooks every event and the tick, then drops all in-memory state so a later Initialize
        /// starts clean; nothing is saved here.
        /// </summary>
        public static void Dispose()
        {
            if (sapi != null)
            {
                sapi.Event.SaveGameLoaded -= OnSaveGameLoaded;
                sapi.Event.GameWorldSave -= OnGameWorldSave;
                sapi.Event.PlayerJoin -= OnPlayerJoin;
                if (gameTickListenerId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(gameTickListenerId);
                    gameTickListenerId = 0;
                }
            }

            // Clearing loaded forces the next EnsureLoaded to read the save again.
            sapi = null;
            loaded = false;
            state = new TradeArenaSaveData();
            lock (AnchorLock)
            {
                AnchorsByRegion.Clear();
            }
        }

        /// <summary>
        /// Periodic driver: throttled expiry warnings, throttled anchor validation, then per-region
        /// rent expiry and auction closing, with one save at the end if anything changed; every
        /// exception is swallowed.
        /// </summary>
        private static void OnGameTick(float dt)
        {
            try
            {
                var calendar = sapi?.World?.Calendar;
                if (calendar is null) return;

                // Loading happens only after the calendar check, so ticks before the world
                // calendar exists do nothing.
                EnsureLoaded();
                if (state?.Regions is null || state.Regions.Count == 0) return;

                double now = sapi.World.Calendar.TotalDays;
                int daysPerMonth = sapi.World.Calendar.DaysPerMonth;
                int daysPerYear = sapi.World.Calendar.DaysPerYear;

                // Throttled in in-game days; for example with the last scan on day 10.0 the next
                // runs on the first tick at or after day 10.25.
                if (now - lastWarningScanTotalDays >= PendingClaimMonths)
                {
                    lastWarningScanTotalDays = now;
                    SendPeriodicExpiryWarnings(now, daysPerMonth);
                }

                // Throttled in real time instead, so anchor checks run about once a minute even
                // while game time is paused or fast.
                long tickMs = Environment.TickCount64;
                if (tickMs - lastAnchorScanAtMs >= 60_000)
                {
                    lastAnchorScanAtMs = tickMs;
                    ValidateAnchorsAndCleanupRegions();
                }

                // Collects whether any region or notice queue changed, so Save runs once per tick
                // at most.
                bool changed = false;

                // Iterates a copy because the anchor scan above or claim updates may touch the
                // dictionary.
                foreach (var kv in state.Regions.ToList())
                {
                    var regionName = kv.Key;
                    var r = kv.Value;

                    if (r is null || string.IsNullOrWhiteSpace(regionName)) continue;

                    // rent expired
                    if (r.Rented && now >= r.RentEndTotalDays)
                    {
                        // The uid is captured before the tenant fields are cleared below, because
                        // both the claim revocation and the notice need it.
                        var prevTenantUid = r.TenantPlayerUid;
                        TryRevokeTenantAll(regionName, prevTenantUid);
                        // The expiry notice is always queued, even for an online tenant, and
                        // delivered on their next join.
                        bool notCaptured = !string.IsNullOrWhiteSpace(prevTenantUid) && QueuePlayerNotice(prevTenantUid, FormatNotice(L("tradearena:msg-rent-expired", r.RegionName)));
                        if (notCaptured) changed = true;

                        // Resets all rent fields so the region reads as free, matching the
                        // normalization Load applies to unrented regions.
                        r.Rented = false;
                        r.TenantPlayerUid = null;
                        r.RentStartTotalDays = 0;
                        r.RentEndTotalDays = 0;
                        r.PaidYears = 0;

                        if (!r.AuctionActive)
                        {
                            // Start a new auction if none is running
                            r.AuctionActive = true;
                            // Equivalent to StartAuctionInternal except that the pending-winner
                            // fields are left as they are.
                            r.AuctionEndTotalDays = now + daysPerMonth;
                            r.TopBidPlayerUid = null;
                            r.TopBidRustyGears = 0;
                        }

                        changed = true;
                    }

                    // auction ends
                    if (r.AuctionActive && now >= r.AuctionEndTotalDays)
                    {
                        // Closing runs in the same pass as expiry, but an auction started just
                        // above ends a month later, so both rarely fire together.
                        r.AuctionActive = false;

                        // Winner becomes tenant immediately
                        if (!string.IsNullOrWhiteSpace(r.TopBidPlayerUid) && r.TopBidRustyGears > 0)
                        {
                            // Clamped to at least one day; PaidYears is set to 1 so the tenant can
                            // later buy up to the cap.
                            int rentDays = Math.Max(1, daysPerYear); // 1 year immediately 

                            // The winning bid was already taken from the winner when placed, so no
                            // further payment is collected here.
                            r.Rented = true;
                            r.TenantPlayerUid = r.TopBidPlayerUid;
                            r.RentStartTotalDays = now;
                            r.RentEndTotalDays = now + rentDays;
                            r.PaidYears = 1; // 1 year

                            // Gives the winner build, use and traverse rights on the matching
                            // claim, if one exists.
                            TryGrantTenantAll(regionName, r.TenantPlayerUid);
                        }

                        // Notice: win
                        if (!string.IsNullOrWhiteSpace(r.TopBidPlayerUid) && r.TopBidRustyGears > 0)
                        {
                            // Online winners are told directly; offline winners get the notice
                            // queued for their next join.
                            var wp = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(r.TopBidPlayerUid);
                            string msg = FormatNotice(L("tradearena:msg-auction-won", r.RegionName));
                            if (wp is not null)
                            {
                                wp.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.OthersMessage);
                            }
                            else if (QueuePlayerNotice(r.TopBidPlayerUid, msg))
                            {
                                changed = true;
                            }
                        }

                        // Cleared after the notice because the block above still reads the
                        // winner's uid.
                        r.TopBidPlayerUid = null;
                        r.TopBidRustyGears = 0;
                        r.AuctionEndTotalDays = 0;

                        // If nobody rents -> start a new auction immediately
                        if (!r.Rented)
                        {
                            StartAuctionInternal(regionName, r);
                        }

                        changed = true;
                    }
                }

                // Saves only when something changed, so idle ticks do not write the save game.
                if (changed) Save();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Tells each online tenant whose rent ends within two in-game months, at most once every
        /// half day per region, using a per-player watched attribute as the throttle.
        /// </summary>
        private static void SendPeriodicExpiryWarnings(double nowDays, int daysPerMonth)
        {
            if (sapi is null) return;
            if (state?.Regions is null) return;

            // Example: 9 days per month gives a 18-day warning window; zero days per month still
            // gives a window of 1 day.
            int warnBeforeDays = Math.Max(1, daysPerMonth * 2);

            // Loops over online players and then over all regions, so a tenant of several regions
            // gets one message per region.
            foreach (var wp in ArcanumServices.Get<OnlinePlayerCache>().All)
            {
                if (wp is null) continue;

                foreach (var kv in state.Regions)
                {
                    var r = kv.Value;
                    if (r == null || !r.Rented) continue;
                    if (!string.Equals(r.TenantPlayerUid, wp.PlayerUID, StringComparison.OrdinalIgnoreCase)) continue;

                    double daysLeft = r.RentEndTotalDays - nowDays;
                    if (daysLeft > warnBeforeDays) continue;

                    // The attribute name embeds the region name, giving each region its own
                    // throttle timestamp on the player entity.
                    string attrName = "tradearena:lastwarn:" + r.RegionName;
                    // A missing attribute or entity reads as double.MinValue, so the first warning
                    // always passes the check below.
                    double last = wp.Entity?.WatchedAttributes?.GetDouble(attrName, double.MinValue) ?? double.MinValue;

                    // Example: last warned on day 20.2, at day 20.6 the gap is 0.4 and the warning
                    // is skipped; at day 20.7 it is sent.
                    if (nowDays - last < 0.5) continue;

                    // The timestamp is written before sending and marked dirty so the attribute
                    // change is synced.
                    wp.Entity?.WatchedAttributes?.SetDouble(attrName, nowDays);
                    wp.Entity?.WatchedAttributes?.MarkPathDirty(attrName);

                    // hoursLeft holds the remaining days rounded up, floored at zero; 2.3 days
                    // left gives 3.
                    int hoursLeft = (int)Math.Ceiling(Math.Max(0, daysLeft));
                    wp.SendMessage(GlobalConstants.GeneralChatGroup, FormatNotice(L("tradearena:msg-rent-expiring", r.RegionName, hoursLeft)), EnumChatType.OthersMessage);
                }
            }
        }

        /// <summary>
        /// Returns the current top bid to its bidder, online directly or otherwise via escrow, then
        /// clears the top-bid fields; the caller is responsible for saving.
        /// </summary>
        private static void RefundTopBid(TradeArenaRegionState r)
        {
            // Nothing to refund when there is no bidder or a non-positive amount.
            if (string.IsNullOrWhiteSpace(r.TopBidPlayerUid) || r.TopBidRustyGears <= 0) return;
            // A give that fails, for example because the stack does not fit, falls back to escrow
            // as well.
            var prevPlayer = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(r.TopBidPlayerUid);
            if (prevPlayer is null || !TryGiveRustyGearsToPlayer(prevPlayer, r.TopBidRustyGears))
                AddEscrow(r.TopBidPlayerUid, r.TopBidRustyGears);
            // Cleared in every case, so a later refund of the same bid is impossible.
            r.TopBidPlayerUid = null;
            r.TopBidRustyGears = 0;
        }

        /// <summary>
        /// Adds to a player's pending refund total without saving; callers save afterwards, and the
        /// total is paid by TryPayoutEscrow on join.
        /// </summary>
        private static void AddEscrow(string playerUid, int amount)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            if (amount <= 0) return;
            EnsureLoaded();
            // Recreated case-insensitive if the loaded data lacked the dictionary.
            state.EscrowRustyGearsByPlayerUid ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // A missing key leaves cur at 0, so the first escrow simply stores the amount;
            // example: 15 then 20 gives 35.
            state.EscrowRustyGearsByPlayerUid.TryGetValue(playerUid, out int cur);
            state.EscrowRustyGearsByPlayerUid[playerUid] = cur + amount;
        }

        /// <summary>
        /// Appends a chat message to a player's persisted queue, delivered in order on next join;
        /// returns true when queued so the caller knows a save is needed.
        /// </summary>
        private static bool QueuePlayerNotice(string playerUid, string message)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return false;
            if (string.IsNullOrWhiteSpace(message)) return false;
            EnsureLoaded();
            // Recreated case-insensitive if the loaded data lacked the dictionary.
            state.PendingNoticesByPlayerUid ??= new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (!state.PendingNoticesByPlayerUid.TryGetValue(playerUid, out var list) || list is null)
            {
                list = new List<string>();
                state.PendingNoticesByPlayerUid[playerUid] = list;
            }
            list.Add(message);
            // Does not save; the caller marks a change and saves.
            return true;
        }

        /// <summary>
        /// Called on join: pays out the player's whole escrow in one stack and clears it only if
        /// the give succeeded, otherwise the amount waits for the next join.
        /// </summary>
        private static void TryPayoutEscrow(IServerPlayer player)
        {
            if (player is null) return;
            EnsureLoaded();
            if (state?.EscrowRustyGearsByPlayerUid is null) return;

            // Lookup by the joining player's uid; the dictionary created by Load or AddEscrow
            // ignores case.
            if (!state.EscrowRustyGearsByPlayerUid.TryGetValue(player.PlayerUID, out int amt)) return;
            // Non-positive leftovers are dropped without a save; the next save persists their
            // removal.
            if (amt <= 0)
            {
                state.EscrowRustyGearsByPlayerUid.Remove(player.PlayerUID);
                return;
            }

            // The whole amount is given at once; a partial give that drops the remainder at the
            // player still counts as success.
            if (TryGiveRustyGearsToPlayer(player, amt))
            {
                state.EscrowRustyGearsByPlayerUid.Remove(player.PlayerUID);
                Save();
            }
        }

        /// <summary>
        /// Finds the first land claim whose description equals the region name ignoring case; the
        /// claims' description is the only link between a region and its claim.
        /// </summary>
        private static LandClaim FindClaimByRegionName(string regionName)
        {
            if (sapi?.World?.Claims?.All is null) return null;
            if (string.IsNullOrWhiteSpace(regionName)) return null;

            return sapi.World.Claims.All.FirstOrDefault(c =>
                c is not null &&
                string.Equals(c.Description, regionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces a claim by removing the old one and adding the modified copy; exceptions are
        /// swallowed, which can leave the old claim removed and the new one missing.
        /// </summary>
        private static void UpdateClaim(LandClaim oldClaim, LandClaim newClaim)
        {
            if (oldClaim is null || newClaim is null) return;

            if (sapi?.World?.Claims is null) return;

            try
            {
                sapi.World.Claims.Remove(oldClaim);
                sapi.World.Claims.Add(newClaim);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Called on every grant and revoke, so each rewrite of a region claim also opens use and
        /// traverse to all players.
        /// </summary>
        private static void EnsureClaimAllowsUseEveryone(LandClaim claim)
        {
            if (claim is null) return;
            // Some claims may have global use permissions disabled; ensure traverse/use works for everyone.
            claim.AllowUseEveryone = true;
            claim.AllowTraverseEveryone = true;
        }

        /// <summary>
        /// Grants a player build, use and traverse rights on the region's claim by editing a clone
        /// and swapping it in; does nothing for blank input or when no claim matches.
        /// </summary>
        private static void TryGrantTenantAll(string regionName, string playerUid)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return;
            if (string.IsNullOrWhiteSpace(playerUid)) return;

            var claim = FindClaimByRegionName(regionName);
            if (claim is null) return;

            // The clone is modified rather than the live claim, and UpdateClaim then swaps the
            // two.
            var newClaim = claim.Clone();
            EnsureClaimAllowsUseEveryone(newClaim);

            // Overwrites any earlier flags the player had on this claim.
            newClaim.PermittedPlayerUids[playerUid] = EnumBlockAccessFlags.BuildOrBreak | EnumBlockAccessFlags.Use | EnumBlockAccessFlags.Traverse;
            UpdateClaim(claim, newClaim);
        }

        /// <summary>
        /// Removes a player's entry from the region's claim through the same clone-and-swap as
        /// TryGrantTenantAll.
        /// </summary>
        private static void TryRevokeTenantAll(string regionName, string playerUid)
        {
            if (string.IsNullOrWhiteSpace(regionName)) return;
            if (string.IsNullOrWhiteSpace(playerUid)) return;

            var claim = FindClaimByRegionName(regionName);
            if (claim is null) return;

            var newClaim = claim.Clone();
            EnsureClaimAllowsUseEveryone(newClaim);
            // Removing a uid that is not present leaves the permitted list unchanged, and the swap
            // still happens.
            newClaim.PermittedPlayerUids.Remove(playerUid);
            UpdateClaim(claim, newClaim);
        }

        /// <summary>
        /// Removes amount rusty gears from the player's inventories in two passes, first counting
        /// and then taking, so nothing is removed when the total is short; returns true once the
        /// full amount was taken.
        /// </summary>
        public static bool TryTakeRustyGearsFromPlayer(IServerPlayer player, int amount)
        {
            if (player == null || amount <= 0) return false;

            if (player.InventoryManager == null) return false;

            try
            {
                // Creative players pay nothing: the call succeeds without touching inventory or
                // playing a sound.
                if (player.WorldData?.CurrentGameMode == EnumGameMode.Creative)
                {
                    return true;
                }

                // If the item cannot be resolved no payment is possible.
                var rustyGear = sapi?.World?.GetItem(RustyGearCode);
                if (rustyGear == null) return false;

                // Count in player inventories
                int have = 0;
                // Every inventory the manager holds is searched, in dictionary order, and not just
                // the hotbar or backpack.
                foreach (var invObj in player.InventoryManager.Inventories.Values)
                {
                    if (invObj == null) continue;
                    if (invObj is not IInventory inv) continue;

                    int slotCount;
                    // Inventories that throw while being read are logged and skipped rather than
                    // aborting the payment.
                    try { slotCount = inv.Count; }
                    catch (Exception e)
                    {
                        sapi?.Logger?.Warning("[TradeArena] Failed reading inventory count. player={0}, inv={1}, err={2}", player.PlayerUID, inv.InventoryID, e);
                        continue;
                    }

                    for (int i = 0; i < slotCount; i++)
                    {
                        ItemSlot slot;
                        try { slot = inv[i]; }
                        catch (Exception e)
                        {
                            sapi?.Logger?.Warning("[TradeArena] Failed reading inventory slot. player={0}, inv={1}, slot={2}, err={3}", player.PlayerUID, inv.InventoryID, i, e);
                            continue;
                        }

                        if (slot?.Itemstack?.Collectible == null) continue;
                        // Reference comparison against the resolved item, so only exactly that
                        // item counts.
                        if (slot.Itemstack.Collectible != rustyGear) continue;

                        have += slot.Itemstack.StackSize;
                        // Counting stops early once enough is found; example: stacks of 8 and 6
                        // against a cost of 10 stop after the second slot.
                        if (have >= amount) break;
                    }

                    if (have >= amount) break;
                }

                // Short totals fail here, before anything is taken.
                if (have < amount) return false;

                // Take from player inventories
                int toTake = amount;
                // Take pass walks the same inventories again in the same order.
                foreach (var invObj in player.InventoryManager.Inventories.Values)
                {
                    if (invObj == null) continue;
                    if (invObj is not IInventory inv) continue;

                    int slotCount;
                    try { slotCount = inv.Count; }
                    catch (Exception e)
                    {
                        sapi?.Logger?.Warning("[TradeArena] Failed reading inventory count (take phase). player={0}, inv={1}, err={2}", player.PlayerUID, inv.InventoryID, e);
                        continue;
                    }

                    for (int i = 0; i < slotCount; i++)
                    {
                        ItemSlot slot;
                        try { slot = inv[i]; }
                        catch (Exception e)
                        {
                            sapi?.Logger?.Warning("[TradeArena] Failed reading inventory slot (take phase). player={0}, inv={1}, slot={2}, err={3}", player.PlayerUID, inv.InventoryID, i, e);
                            continue;
                        }

                        if (slot?.Itemstack?.Collectible == null) continue;
                        if (slot.Itemstack.Collectible != rustyGear) continue;

                        // Example: 10 still owed from a slot holding 8 takes 8, then 2 from the
                        // next.
                        int take = Math.Min(toTake, slot.Itemstack.StackSize);
                        if (take <= 0) continue;

                        // TakeOut removes the items from the slot, and MarkDirty syncs the change
                        // to the client.
                        slot.TakeOut(take);
                        slot.MarkDirty();

                        toTake -= take;
                        if (toTake <= 0)
                        {
                            // The sound plays only when the full amount has been taken.
                            PlaySpendSound(player);
                            return true;
                        }
                    }
                }

                // Reached only if the second pass finds fewer gears than the first pass counted.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Plays a randomly chosen coin sound at the player's position; skipped if the player has
        /// no position or the world is missing.
        /// </summary>
        private static void PlaySpendSound(IServerPlayer player)
        {
            if (player?.Entity?.Pos is null) return;
            if (sapi?.World is null) return;
            if (SpendSounds.Length == 0) return;

            var pos = player.Entity.Pos;
            // Next(Length) yields an index from 0 to Length-1.
            var sound = SpendSounds[sapi.World.Rand.Next(SpendSounds.Length)];

            // small radius, reduced volume
            sapi.World.PlaySoundAt(sound, pos.X, pos.InternalY, pos.Z, player, true, 16f, 0.8f);
        }

        /// <summary>
        /// Reloads state from the save once the save game exists, covering an Initialize that ran
        /// too early; errors are ignored.
        /// </summary>
        private static void OnSaveGameLoaded()
        {
            try
            {
                Load();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Writes the current state into the save game whenever the world saves.
        /// </summary>
        private static void OnGameWorldSave()
        {
            try
            {
                Save();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Join handling in order: pay escrow, deliver queued notices, then warn about any rent of
        /// this player ending within two months.
        /// </summary>
        private static void OnPlayerJoin(IServerPlayer player)
        {
            if (player is null) return;
            try
            {
                EnsureLoaded();

                // Escrow is paid before notices, so the player gets the refund even if a later
                // step throws.
                TryPayoutEscrow(player);

                // Messages are sent in the order they were queued, then the queue is removed and
                // saved so none is repeated.
                if (state?.PendingNoticesByPlayerUid != null &&
                    state.PendingNoticesByPlayerUid.TryGetValue(player.PlayerUID, out var msgs) &&
                    msgs != null && msgs.Count > 0)
                {
                    for (int i = 0; i < msgs.Count; i++)
                    {
                        player.SendMessage(GlobalConstants.GeneralChatGroup, msgs[i], EnumChatType.OthersMessage);
                    }
                    state.PendingNoticesByPlayerUid.Remove(player.PlayerUID);
                    Save();
                }

                var calendar = sapi?.World?.Calendar;
                if (calendar is null) return;
                double now = calendar.TotalDays;
                // Same two-month window as SendPeriodicExpiryWarnings, but this warning is not
                // throttled and uses a different message key.
                int warnBeforeDays = Math.Max(1, calendar.DaysPerMonth * 2);

                foreach (var kv in state.Regions)
                {
                    var r = kv.Value;
                    if (r is null || !r.Rented) continue;
                    if (!string.Equals(r.TenantPlayerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase)) continue;

                    double daysLeft = r.RentEndTotalDays - now;
                    if (daysLeft <= warnBeforeDays)
                    {
                        // As in the periodic warning, this value is the remaining days rounded up,
                        // floored at zero.
                        int hoursLeft = (int)Math.Ceiling(Math.Max(0, daysLeft));
                        player.SendMessage(GlobalConstants.GeneralChatGroup, FormatNotice(L("tradearena:msg-rent-expiring-ui", r.RegionName, hoursLeft)), EnumChatType.OthersMessage);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a one-month auction on a region and clears the top bid and pending-winner fields
        /// without refunding anything; callers refund first when needed and save afterwards.
        /// </summary>
        private static void StartAuctionInternal(string regionName, TradeArenaRegionState region)
        {
            if (region is null) return;

            // Without a calendar the region is left unchanged, so the auction is not started.
            var calendar = sapi?.World?.Calendar;
            if (calendar is null) return;

            region.RegionName = regionName;
            region.AuctionActive = true;

            // Example: day 120 with 9 days per month ends the auction on day 129.
            region.AuctionEndTotalDays = sapi.World.Calendar.TotalDays + sapi.World.Calendar.DaysPerMonth;

            region.TopBidPlayerUid = null;
            region.TopBidRustyGears = 0;
            // Pending-winner fields are reset here only; no other method in this class sets them.
            region.PendingWinnerPlayerUid = null;
            region.PendingWinnerBidRustyGears = 0;
            region.PendingClaimEndTotalDays = 0;
        }

        /// <summary>
        /// Puts amount rusty gears into the player's inventory as one stack; returns false when the
        /// player or item is missing, the entity is absent or an exception occurs.
        /// </summary>
        private static bool TryGiveRustyGearsToPlayer(IServerPlayer player, int amount)
        {
            if (player is null || amount <= 0) return false;

            var gear = sapi?.World?.GetItem(RustyGearCode);
            if (gear is null) return false;

            try
            {
                // A single stack of the full amount is created even if it exceeds the item's
                // normal stack size.
                var stack = new ItemStack(gear, amount);
                var entity = player.Entity;
                if (entity is not null)
                {
                    // If the stack does not fit, false is returned and callers fall back to
                    // escrow. On a partial give the remainder is dropped at the player.
                    bool given = entity.TryGiveItemStack(stack);
                    // After the give, StackSize holds what was not placed; a partial remainder is
                    // dropped at the player's feet and counted as success.
                    if (stack.StackSize > 0 && stack.StackSize < amount)
                    {
                        sapi.World.SpawnItemEntity(stack, entity.Pos.XYZ);
                        return true;
                    }
                    return given;
                }
            }
            catch
            {
                // fall through
            }

            return false;
        }

        /// <summary>
        /// Loads on first use; since Load can return without setting loaded, every later call
        /// retries until the save game is ready.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded) return;
            Load();
        }

        /// <summary>
        /// Reads the persisted state, rebuilds the in-memory anchor sets from it, fills in missing
        /// collections and normalizes rent fields; marks the service loaded only if the save game
        /// was available.
        /// </summary>
        private static void Load()
        {
            // Returning here leaves loaded false and the previous state untouched.
            if (sapi?.WorldManager?.SaveGame is null) return;

            // A missing or unreadable entry falls back to empty data.
            state = sapi.WorldManager.SaveGame.GetData(SaveKey, (TradeArenaSaveData)null) ?? new TradeArenaSaveData();

            // The in-memory map is cleared and refilled from the loaded lists, so both anchor
            // copies match after a load.
            lock (AnchorLock)
            {
                AnchorsByRegion.Clear();
                if (state.AnchorsByRegion != null)
                {
                    foreach (var kv in state.AnchorsByRegion)
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null || kv.Value.Count == 0) continue;
                        AnchorsByRegion[kv.Key] = new HashSet<long>(kv.Value);
                    }
                }
            }

            // The collections are created case-insensitive only when absent; a dictionary read
            // from the save keeps whatever comparer deserialization gave it.
            if (state.Regions is null)
            {
                state.Regions = new Dictionary<string, TradeArenaRegionState>(StringComparer.OrdinalIgnoreCase);
            }

            if (state.EscrowRustyGearsByPlayerUid is null)
            {
                state.EscrowRustyGearsByPlayerUid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            if (state.PendingNoticesByPlayerUid is null)
            {
                state.PendingNoticesByPlayerUid = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                // Enforces the rule that free regions carry no paid years or rent start and rented
                // regions have at least one paid year.
                foreach (var kv in state.Regions)
                {
                    var r = kv.Value;
                    if (r is null) continue;

                    if (!r.Rented)
                    {
                        if (r.PaidYears != 0) r.PaidYears = 0;
                        if (r.RentStartTotalDays != 0) r.RentStartTotalDays = 0;
                    }
                    else
                    {
                        // Example: a rented region stored with PaidYears 0 is treated as having
                        // one year paid, which limits later extensions to four more.
                        if (r.PaidYears <= 0) r.PaidYears = 1;
                    }
                }
            }
            catch
            {
            }

            // Set even if the normalization above threw, since that failure is swallowed.
            loaded = true;
        }

        /// <summary>
        /// Stores the whole state under the single save key; does nothing until the save game
        /// exists.
        /// </summary>
        private static void Save()
        {
            if (sapi?.WorldManager?.SaveGame is null) return;
            // Loading first ensures a state never read from the save cannot overwrite stored data
            // with empty defaults.
            EnsureLoaded();
            sapi.WorldManager.SaveGame.StoreData(SaveKey, state);
        }
    }
}
