/*
 * Harmony patch on VsQuest's ActionStringExecutor.Execute, located by type name at runtime, that
 * takes over "tradearena" commands in quest action strings. Prepare skips the patch when that type
 * is absent, and TargetMethod binds to Execute by name alone. The prefix splits the action string
 * on semicolons and runs each tradearena part through HandleTradeArenaAction, after a 250 ms
 * per-player duplicate filter. It then rewrites actionString to the remaining parts, or skips
 * VsQuest entirely when none remain. HandleTradeArenaAction sends help, ui, snapshot, bid, term
 * and extend subcommands to TradeArenaService and reports results as chat notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ArcanumLib.Common;
using ArcanumLib.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TradeArena
{
    [HarmonyPatch]
    public static class TradeArenaVsQuestInteropPatch
    {
        /// <summary>
        /// Guards the static dedup dictionary, which every call of the prefix shares.
        /// </summary>
        private static readonly object DedupLock = new();
        private static readonly Dictionary<string, long> LastActionAtMsByKey = new(StringComparer.Ordinal);
        private const int DuplicateSuppressMs = 250;

        private static string L(string key, params object[] args) => Lang.Get(key, args);

        /// <summary>
        /// Harmony calls Prepare before patching; false skips this patch when VsQuest is not
        /// loaded.
        /// </summary>
        private static bool Prepare()
        {
            var executorType = AccessTools.TypeByName("VsQuest.ActionStringExecutor");
            return executorType != null;
        }

        private static MethodBase TargetMethod()
        {
            var executorType = AccessTools.TypeByName("VsQuest.ActionStringExecutor");
            if (executorType == null)
            {
                throw new InvalidOperationException("VsQuest.ActionStringExecutor type not found");
            }

            // Bind to Execute(...) to avoid brittle exact parameter-type dependency.
            return AccessTools.Method(executorType, "Execute", null, null);
        }

        /// <summary>
        /// Harmony binds these parameters by name to Execute's parameters. Returning true runs
        /// Execute with the possibly rewritten actionString; returning false skips it.
        /// </summary>
        private static bool Prefix(ICoreServerAPI sapi, object message, IServerPlayer player, ref string actionString)
        {
            // Incomplete input is passed to VsQuest untouched.
            if (sapi == null || player == null || string.IsNullOrWhiteSpace(actionString))
            {
                return true;
            }

            try
            {
                var parts = actionString.Split(';').Select(s => s.Trim());
                bool handled = false;
                var rest = new List<string>();

                foreach (var part in parts)
                {
                    if (string.IsNullOrWhiteSpace(part))
                    {
                        continue;
                    }

                    // Each token is either single-quoted text (group 1, quotes removed) or a run
                    // without whitespace (group 2). For example, "tradearena bid 'North Gate' 50"
                    // yields tradearena, bid, North Gate, 50.
                    var matches = Regex.Matches(part, @"(?:'([^']*)')|([^\s]+)");
                    if (matches.Count == 0)
                    {
                        rest.Add(part);
                        continue;
                    }

                    // The first token is compared as matched text, so a quoted first word keeps
                    // its quotes and is not recognised as tradearena.
                    var action = matches[0].Value;
                    if (!string.Equals(action, "tradearena", StringComparison.OrdinalIgnoreCase))
                    {
                        rest.Add(part);
                        continue;
                    }

                    // Handled is set even for a suppressed duplicate, so the duplicate is dropped
                    // instead of being passed to VsQuest.
                    handled = true;
                    if (ShouldSuppressDuplicate(player, part))
                    {
                        continue;
                    }

                    // Arguments start after the action word; args[0] becomes the subcommand.
                    var args = matches
                        .Cast<Match>()
                        .Skip(1)
                        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                        .ToArray();

                    // Tradearena parts are withheld from VsQuest; the other parts are passed on
                    // to it below.
                    HandleTradeArenaAction(sapi, player, args);
                }

                // If this was our command, let vsquest run only the remaining parts.
                if (!handled)
                {
                    // With no tradearena part, VsQuest receives the original string exactly as
                    // given.
                    return true;
                }

                if (rest.Count == 0)
                {
                    // Only tradearena parts were present, so VsQuest's Execute is skipped.
                    return false;
                }

                // The remaining trimmed parts are rejoined without spaces and empty parts are
                // dropped. For example, "tradearena ui; giveitem x" becomes "giveitem x".
                actionString = string.Join(";", rest);
                return true;
            }
            catch
            {
                // actionString is assigned only as the last step, so after an exception VsQuest
                // gets the full original string, even if some tradearena parts already ran.
                return true;
            }
        }

        /// <summary>
        /// The key is player UID plus the trimmed part. A suppressed call does not refresh the
        /// timestamp, so the window counts from the last accepted run: accepted at 1000 ms,
        /// suppressed at 1200, accepted again at 1300.
        /// </summary>
        private static bool ShouldSuppressDuplicate(IServerPlayer player, string action)
        {
            if (player == null || string.IsNullOrWhiteSpace(action))
            {
                return false;
            }

            // A player without a UID is never suppressed.
            var uid = player.PlayerUID ?? "";
            if (uid.Length == 0)
            {
                return false;
            }

            var key = uid + "|" + action;
            // TickCount64 is a monotonic millisecond counter, so the wall clock does not affect
            // the window.
            var now = Environment.TickCount64;

            lock (DedupLock)
            {
                if (LastActionAtMsByKey.TryGetValue(key, out var lastAt))
                {
                    if (now - lastAt >= 0 && now - lastAt < DuplicateSuppressMs)
                    {
                        return true;
                    }
                }

                LastActionAtMsByKey[key] = now;

                // Pruning starts only above 512 keys and removes entries older than 10 s. If all
                // entries are recent, none are removed and the pruning scan runs again on the next
                // call.
                if (LastActionAtMsByKey.Count > 512)
                {
                    var cutoff = now - 10_000;
                    var stale = LastActionAtMsByKey.Where(kvp => kvp.Value < cutoff).Select(kvp => kvp.Key).ToList();
                    for (var i = 0; i < stale.Count; i++)
                    {
                        LastActionAtMsByKey.Remove(stale[i]);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers the online player cache, then the last known name from stored player data;
        /// returns null when neither has the UID.
        /// </summary>
        private static string GetPlayerNameByUid(ICoreServerAPI sapi, string playerUid)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid))
            {
                return null;
            }

            var online = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(playerUid);
            if (online != null)
            {
                return online.PlayerName;
            }

            return sapi.PlayerData?.GetPlayerDataByUid(playerUid)?.LastKnownPlayername;
        }

        /// <summary>
        /// Subcommands match case-insensitively. A missing subcommand, unknown subcommand, too few
        /// arguments or a non-integer number all lead to the help notice.
        /// </summary>
        internal static void HandleTradeArenaAction(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            if (args == null || args.Length == 0)
            {
                SendHelp(player);
                return;
            }

            var action = args[0] ?? "";

            if (string.Equals(action, "help", StringComparison.OrdinalIgnoreCase))
            {
                SendHelp(player);
                return;
            }

            if (string.Equals(action, "ui", StringComparison.OrdinalIgnoreCase))
            {
                // Any failure while finding the network system or opening the UI is ignored, and
                // the player gets no message.
                try
                {
                    var net = sapi.ModLoader.GetModSystem<global::TradeArena.TradeArenaNetworkSystem>(true);
                    net?.OpenFor(player);
                }
                catch
                {
                }
                return;
            }

            if (string.Equals(action, "snapshot", StringComparison.OrdinalIgnoreCase))
            {
                var snapshot = TradeArenaService.GetSnapshot();
                if (snapshot?.Regions == null || snapshot.Regions.Count == 0)
                {
                    player.SendMessage(GlobalConstants.GeneralChatGroup,
                        TradeArenaService.FormatNotice(L("tradearena:msg-no-regions")),
                        EnumChatType.Notification);
                    return;
                }

                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    TradeArenaService.FormatNotice(L("tradearena:msg-region-count", snapshot.Regions.Count)),
                    EnumChatType.Notification);

                // Regions are listed by name. An active auction takes precedence over a lease, and
                // anything else is reported as free at its start price.
                foreach (var r in snapshot.Regions.OrderBy(r => r.RegionName))
                {
                    if (r.AuctionActive)
                    {
                        // Remaining days are rounded up, and negatives become zero: 2.1 shows as
                        // 3, -0.5 as 0.
                        var d = (int)Math.Ceiling(Math.Max(0, r.AuctionDaysLeft));
                        player.SendMessage(GlobalConstants.GeneralChatGroup,
                            TradeArenaService.FormatNotice(L("tradearena:msg-snapshot-auction", r.RegionName, r.TopBidRustyGears, d)),
                            EnumChatType.Notification);
                    }
                    else if (r.Rented)
                    {
                        var daysLeft = (int)Math.Ceiling(Math.Max(0, r.RentDaysLeft));
                        var tenantName = GetPlayerNameByUid(sapi, r.TenantPlayerUid);
                        // Falls back to a localised unknown label when no name is found for the
                        // tenant UID.
                        if (string.IsNullOrWhiteSpace(tenantName)) tenantName = L("tradearena:unknown");
                        player.SendMessage(GlobalConstants.GeneralChatGroup,
                            TradeArenaService.FormatNotice(L("tradearena:msg-snapshot-rented", r.RegionName, tenantName, daysLeft, r.PaidYears)),
                            EnumChatType.Notification);
                    }
                    else
                    {
                        player.SendMessage(GlobalConstants.GeneralChatGroup,
                            TradeArenaService.FormatNotice(L("tradearena:msg-snapshot-free", r.RegionName, r.StartPriceRustyGears)),
                            EnumChatType.Notification);
                    }
                }

                return;
            }

            if (string.Equals(action, "bid", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length < 3)
                {
                    SendHelp(player);
                    return;
                }

                // A region name containing spaces must be single-quoted in the action string to
                // arrive as one argument.
                var region = args[1];
                // Integer style allows a leading sign, so "-5" parses and is passed on to
                // TryPlaceBid unchanged.
                if (!int.TryParse(args[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var gears))
                {
                    SendHelp(player);
                    return;
                }

                var ok = TradeArenaService.TryPlaceBid(player, region, gears);

                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    TradeArenaService.FormatNotice(ok ? L("tradearena:msg-bid-accepted") : L("tradearena:msg-bid-rejected")),
                    EnumChatType.Notification);
                return;
            }

            if (string.Equals(action, "term", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length < 3)
                {
                    SendHelp(player);
                    return;
                }

                var region = args[1];
                if (!int.TryParse(args[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var years))
                {
                    SendHelp(player);
                    return;
                }

                // The years argument is passed to TryClaimAuctionWin; the player gets one of two
                // notices from its boolean result.
                var ok = TradeArenaService.TryClaimAuctionWin(player, region, years);
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    TradeArenaService.FormatNotice(ok ? L("tradearena:msg-term-set") : L("tradearena:msg-term-failed")),
                    EnumChatType.Notification);
                return;
            }

            if (string.Equals(action, "extend", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length < 3)
                {
                    SendHelp(player);
                    return;
                }

                var region = args[1];
                if (!int.TryParse(args[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var years))
                {
                    SendHelp(player);
                    return;
                }

                // Same argument handling as term, but the years go to TryExtendRent.
                var ok = TradeArenaService.TryExtendRent(player, region, years);
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    TradeArenaService.FormatNotice(ok ? L("tradearena:msg-extend-success") : L("tradearena:msg-extend-failed")),
                    EnumChatType.Notification);
                return;
            }

            SendHelp(player);
        }

        private static void SendHelp(IServerPlayer player)
        {
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                TradeArenaService.FormatNotice(L("tradearena:msg-cmd-help")),
                EnumChatType.Notification);
        }
    }
}
