using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using zenvonix.Core;
using ArcanumLib.Common;
using ArcanumLib.Core;
using HarmonyLib;
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Discord.Bot;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.TemporalStormVote
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class TemporalVotePacket
    {
        /// <summary>
        /// The packet type is 0 for start, 1 for update and 2 for end. Start is also resent to
        /// players joining mid-vote.
        /// </summary>
        public int Type;      // 0: start, 1: update, 2: end
        public int Yes;
        public int No;
        public int TimeRemaining;
        public bool Skipped;
    }

    public class TemporalStormVoteModule : IModule
    {
        private const string ChannelName = "zenvonix:temporalvote";
        private const int VoteDurationSeconds = 180;

        private const string LangPrefix = "zenvonix:";

        private class VoteState
        {
            public bool Active;
            public Dictionary<string, bool> Votes = new Dictionary<string, bool>();
            public int TimeRemaining;
            public SystemTemporalStability StabilitySystem;
        }

        private ICoreServerAPI? _sapi;
        private ICoreClientAPI? _capi;
        private Harmony? _harmony;
        private IServerNetworkChannel? _serverChannel;
        private IClientNetworkChannel? _clientChannel;

        private VoteState? _vote;
        private Stopwatch? _voteStopwatch;
        private long _voteTickListener;
        private bool _patchApplied;
        private double _lastVoteForNextStormTotalDays;

        public string Name => "TemporalStormVote";

        public static TemporalStormVoteModule? Instance { get; private set; }

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            _harmony = harmony;

            if (api.Side == EnumAppSide.Server)
            {
                Instance = this;
                _sapi = (ICoreServerAPI)api;
                ApplyPatch();
                RegisterCommands();
                RegisterServerNetwork();
                _sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
            }

            if (api.Side == EnumAppSide.Client)
            {
                _capi = (ICoreClientAPI)api;
                RegisterClientNetwork();
            }
        }

        public void Dispose(Harmony harmony)
        {
            if (_voteTickListener != 0 && _sapi != null)
            {
                _sapi.Event.UnregisterGameTickListener(_voteTickListener);
                _voteTickListener = 0;
            }

            if (_sapi != null)
            {
                _sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            }

            if (_patchApplied && _harmony != null)
            {
                try
                {
                    var originalMethod = AccessTools.Method(typeof(SystemTemporalStability), "onTempStormTick");
                    if (originalMethod != null)
                        _harmony.Unpatch(originalMethod, HarmonyPatchType.Postfix, _harmony.Id);
                }
                catch { }
                _patchApplied = false;
            }
        }

        private void ApplyPatch()
        {
            if (_patchApplied) return;
            if (_harmony == null) return;

            var originalMethod = AccessTools.Method(typeof(SystemTemporalStability), "onTempStormTick");
            if (originalMethod == null) return;

            _harmony.Patch(
                originalMethod,
                postfix: new HarmonyMethod(typeof(TemporalStormVoteModule), nameof(OnTempStormTickPostfix))
            );

            _patchApplied = true;
        }

        private void RegisterCommands()
        {
            if (_sapi == null) return;

            _sapi.ChatCommands
                .Create("yes")
                .WithDescription(Lang.Get("zenvonix:stormvote-yes-desc"))
                .RequiresPlayer()
                .RequiresPrivilege(Privilege.chat)
                .HandleWith(args => OnVote(args.Caller.Player as IServerPlayer, true));

            _sapi.ChatCommands
                .Create("no")
                .WithDescription(Lang.Get("zenvonix:stormvote-no-desc"))
                .RequiresPlayer()
                .RequiresPrivilege(Privilege.chat)
                .HandleWith(args => OnVote(args.Caller.Player as IServerPlayer, false));

            // Admin-only command to initiate a storm vote with configurable delay
            _sapi.ChatCommands
                .Create("stormvote")
                .WithDescription(Lang.Get("zenvonix:stormvote-admin-cmd-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("start")
                    .WithDescription(Lang.Get("zenvonix:stormvote-admin-start-desc"))
                    .WithArgs(_sapi.ChatCommands.Parsers.OptionalInt("delayMinutes", 15))
                    .HandleWith(OnStormVoteStart)
                .EndSubCommand();
        }

        private TextCommandResult OnVote(IServerPlayer? player, bool yes)
        {
            if (_sapi == null || player == null)
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-error"));

            var vote = _vote;
            if (vote == null || !vote.Active)
            {
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-no-active"));
            }

            // Keyed by player UID, so a repeat vote replaces the earlier choice instead of adding
            // another.
            vote.Votes[player.PlayerUID] = yes;
            string voteKey = yes ? "zenvonix:stormvote-yes" : "zenvonix:stormvote-no";
            string voteColor = yes ? "9FCB6E" : "CD665C";
            string decoratedVote = $"<font color=\"#{voteColor}\"><strong>{Lang.Get(voteKey)}</strong></font>";
            string decoratedPlayer = $"<font color=\"#E9DDCE\">{player.PlayerName}</font>";
            _sapi.BroadcastMessageToAllGroups(Lang.Get("zenvonix:stormvote-voted", decoratedPlayer, decoratedVote), EnumChatType.OthersMessage);

            BroadcastUpdate();

            TryEndEarly();
            return TextCommandResult.Success();
        }

        private TextCommandResult OnStormVoteStart(TextCommandCallingArgs args)
        {
            if (_sapi == null) return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-error"));

            var vote = _vote;
            if (vote != null && vote.Active)
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-admin-already-active"));

            var stability = _sapi.ModLoader.GetModSystem<SystemTemporalStability>();
            if (stability == null)
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-admin-no-stability"));

            if (stability.StormData is not { } data)
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-error"));

            if (data.nowStormActive)
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-admin-storm-active"));

            int delayMinutes = 15;
            if (args.Parsers.Count > 0 && args.Parsers[0].GetValue() is int parsed)
                delayMinutes = parsed;

            if (delayMinutes <= 0)
                return TextCommandResult.Error(Lang.Get("zenvonix:stormvote-admin-invalid-delay"));

            // Silently trigger the next storm schedule
            var mi = AccessTools.Method(typeof(SystemTemporalStability), "prepareNextStorm");
            if (mi != null)
            {
                try { mi.Invoke(stability, null); }
                catch { }
            }

            // Shift the storm by the requested delay in game days
            var cal = _sapi.World.Calendar;
            // Converts real-time minutes into game days: minutes times the game speed multipliers
            // gives game minutes, divided by minutes per game day. For example, 15 minutes at
            // SpeedOfTime 60, CalendarSpeedMul 0.5 and 24 hours per day gives 450 / 1440 = 0.3125
            // days.
            double days = (delayMinutes * cal.SpeedOfTime * cal.CalendarSpeedMul) / (cal.HoursPerDay * 60.0);

            // Clamp to a safe range
            if (days < 0.08) days = 0.08;
            if (days > 0.35) days = 0.35;

            data.nextStormTotalDays = cal.TotalDays + days;
            // The value 99 is the same marker SkipStorm uses to silence a pending notice.
            // StartVote then sees it is not 1 and broadcasts its own warning instead.
            data.stormDayNotify = 99; // prevent the natural notify tick from broadcasting

            // The timestamp passed here is recorded as the last voted storm, so the tick postfix
            // will not open a second vote for this same schedule.
            StartVote(stability, data.nextStormTotalDays);

            // Inverse of the conversion above, applied after clamping, so the reply reports the
            // delay actually used rather than the one requested. Integer truncation can make it
            // one minute short.
            int actualMinutes = (int)((days * cal.HoursPerDay * 60.0) / (cal.SpeedOfTime * cal.CalendarSpeedMul));
            return TextCommandResult.Success(Lang.Get("zenvonix:stormvote-admin-started", actualMinutes));
        }

        private void RegisterServerNetwork()
        {
            if (_sapi == null) return;
            _serverChannel = _sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType(typeof(TemporalVotePacket));
        }

        private void RegisterClientNetwork()
        {
            if (_capi == null) return;

            TemporalStormVoteHud.SetCapi(_capi);

            _clientChannel = _capi.Network
                .RegisterChannel(ChannelName)
                .RegisterMessageType(typeof(TemporalVotePacket))
                .SetMessageHandler<TemporalVotePacket>(TemporalStormVoteHud.HandlePacket);
        }

        // This is called when the original method finishes
        public static void OnTempStormTickPostfix(SystemTemporalStability __instance)
        {
            var module = Instance;
            if (module?._sapi == null) return;

            var data = __instance.StormData;
            if (data == null || data.nowStormActive) return;

            var vote = module._vote;
            if (vote != null && vote.Active) return;

            // Only start a new vote when a genuinely new storm schedule is created.
            if (Math.Abs(module._lastVoteForNextStormTotalDays - data.nextStormTotalDays) < 0.0001)
                return;

            // Start voting only when the storm is approaching within the warning window.
            var daysLeft = data.nextStormTotalDays - module._sapi.World.Calendar.TotalDays;
            // The lower bound stops a vote from opening when too little game time remains for it
            // to finish before the storm begins.
            if (daysLeft > 0.03 && daysLeft < 0.35)
            {
                module._sapi.Logger.Notification("[TemporalStormVote] Starting vote: nextStormDaysLeft={0:0.0000}, stormDayNotify={1}", daysLeft, data.stormDayNotify);
                module.StartVote(__instance, data.nextStormTotalDays);
            }
        }

        private void StartVote(SystemTemporalStability stability, double nextStormTotalDays)
        {
            if (_sapi == null) return;

            var data = stability.StormData;
            if (data == null) return;

            // Remember which storm this vote is for so it is not started twice.
            _lastVoteForNextStormTotalDays = nextStormTotalDays;

            _sapi.Logger.Notification("[TemporalStormVote] StartVote called for nextStormTotalDays={0:0.0000}, stormDayNotify={1}, nowStormActive={2}",
                nextStormTotalDays,
                data.stormDayNotify,
                data.nowStormActive);

            _vote = new VoteState
            {
                Active = true,
                Votes = new Dictionary<string, bool>(),
                TimeRemaining = VoteDurationSeconds,
                StabilitySystem = stability
            };

            // Vote time is measured in real seconds from this stopwatch, not from tick dt, so
            // server lag does not stretch the three-minute window.
            _voteStopwatch = Stopwatch.StartNew();

            // notify players of the approaching storm
            if (data.stormDayNotify != 1)
            {
                data.stormDayNotify = 1;
                var strengthText = data.nextStormStrength.ToString().ToLowerInvariant();
                var warningMsg = Lang.Get($"A {strengthText} temporal storm is approaching");
                _sapi.BroadcastMessageToAllGroups($"<font color=\"#9BC5E6\">{warningMsg}</font>", EnumChatType.Notification);
            }

            var startMsg = Lang.Get("zenvonix:stormvote-started");
            _sapi.BroadcastMessageToAllGroups($"<font color=\"#E3A86A\">{startMsg}</font>", EnumChatType.Notification);

            BroadcastPacket(new TemporalVotePacket { Type = 0, Yes = 0, No = 0, TimeRemaining = VoteDurationSeconds });

            SendDiscordVote("stormvote-discord-started", VoteDurationSeconds / 60);

            // A fresh listener is registered per vote. EndVote unregisters it and resets the id to
            // 0, which Dispose also checks.
            _voteTickListener = _sapi.Event.RegisterGameTickListener(VoteTick, 1000);
        }

        private void VoteTick(float dt)
        {
            var vote = _vote;
            if (!(vote is { Active: true } && _sapi != null) || _voteStopwatch == null) return;

            // Elapsed time is truncated to whole seconds, and remaining is floored at 0 so clients
            // never receive a negative countdown.
            int elapsed = (int)_voteStopwatch.Elapsed.TotalSeconds;
            int remaining = VoteDurationSeconds - elapsed;
            if (remaining < 0) remaining = 0;

            vote.TimeRemaining = remaining;

            BroadcastUpdate();

            if (remaining <= 0)
            {
                // When time runs out a simple majority decides. A tie, including no votes at all,
                // means the storm is not skipped.
                int yes = vote.Votes.Count(v => v.Value);
                int no = vote.Votes.Count(v => !v.Value);
                EndVote(yes > no);
                return;
            }

            TryEndEarly();
        }

        private void TryEndEarly()
        {
            var vote = _vote;
            if (!(vote is { Active: true }) || _sapi == null)
                return;

            // Use the total online player count from the cache.
            var total = ArcanumServices.Get<OnlinePlayerCache>().Count;
            // With nobody online the threshold would be 0 and any count would end the vote, so the
            // early end is skipped.
            if (total == 0) return;

            // Rounded up, so 5 players need 4 votes and 1 player needs 1. Votes from players who
            // have since left still count toward the tally.
            int majority = (int)Math.Ceiling(total * 0.8); // 80% threshold
            int yes = vote.Votes.Count(v => v.Value);
            int no = vote.Votes.Count(v => !v.Value);

            // Storm is skipped if a supermajority votes to SKIP it
            if (yes >= majority)
            {
                EndVote(true); // Skip storm early
            }
            // Storm happens early if a supermajority votes to NOT SKIP it
            else if (no >= majority)
            {
                EndVote(false); // Don't skip storm early
            }
        }

        private void EndVote(bool skip)
        {
            var vote = _vote;
            if (!(vote is { Active: true }) || _sapi == null)
                return;

            // Cleared first so re-entrant calls from OnVote, VoteTick or TryEndEarly see the vote
            // as finished and return.
            vote.Active = false;

            if (_voteTickListener != 0)
            {
                _sapi.Event.UnregisterGameTickListener(_voteTickListener);
                _voteTickListener = 0;
            }

            int yes = vote.Votes.Count(v => v.Value);
            int no = vote.Votes.Count(v => !v.Value);

            if (skip)
            {
                SkipStorm(vote.StabilitySystem);
                var msg = Lang.Get("zenvonix:stormvote-skipped", yes, no);
                _sapi.BroadcastMessageToAllGroups($"<font color=\"#9FCB6E\">{msg}</font>", EnumChatType.Notification);
            }
            else
            {
                // The argument order is reversed compared with the skipped message, so the winning
                // side's count comes first.
                var msg = Lang.Get("zenvonix:stormvote-not-skipped", no, yes);
                _sapi.BroadcastMessageToAllGroups($"<font color=\"#CD665C\">{msg}</font>", EnumChatType.Notification);
            }

            BroadcastPacket(new TemporalVotePacket
            {
                Type = 2,
                Yes = yes,
                No = no,
                TimeRemaining = 0,
                Skipped = skip
            });

            SendDiscordVote(skip ? "stormvote-discord-skipped" : "stormvote-discord-not-skipped", yes, no);

            // Clearing the state lets OnStormVoteStart and the postfix open a new vote later.
            _vote = null;
            _voteStopwatch = null;
        }

        /// <summary>
        /// A player who joins mid-vote gets a start packet carrying the current tally and time
        /// left, so their HUD can show the running vote.
        /// </summary>
        private void OnPlayerNowPlaying(IServerPlayer player)
        {
            var vote = _vote;
            if (!(vote is { Active: true } && _sapi != null) || _serverChannel == null) return;

            int yes = vote.Votes.Count(v => v.Value);
            int no = vote.Votes.Count(v => !v.Value);
            _serverChannel.SendPacket(new TemporalVotePacket
            {
                Type = 0,
                Yes = yes,
                No = no,
                TimeRemaining = vote.TimeRemaining
            }, player);
        }

        private void SkipStorm(SystemTemporalStability? stability)
        {
            if (stability == null) return;

            // Suppress the pending storm notification
            if (stability.StormData is { } data)
                data.stormDayNotify = 99;

            // Reschedule the next storm
            var mi = AccessTools.Method(typeof(SystemTemporalStability), "prepareNextStorm");
            // This triggers the balance module's prefix and postfix, so the new schedule follows
            // the configured frequency and strength.
            mi?.Invoke(stability, null);
        }

        private void BroadcastUpdate()
        {
            var vote = _vote;
            if (!(vote is { Active: true } && _sapi != null)) return;

            int yes = vote.Votes.Count(v => v.Value);
            int no = vote.Votes.Count(v => !v.Value);

            BroadcastPacket(new TemporalVotePacket
            {
                Type = 1,
                Yes = yes,
                No = no,
                TimeRemaining = vote.TimeRemaining
            });
        }

        private void BroadcastPacket(TemporalVotePacket packet)
        {
            if (_serverChannel == null || _sapi == null) return;
            _serverChannel.BroadcastPacket(packet);
        }

        private void SendDiscordVote(string langKey, params object[] args)
        {
            try
            {
                var svc = ModServices.Get<IDiscordService>();
                if (svc == null) return;
                var text = Lang.Get(LangPrefix + langKey, args);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    svc.SendVoteEmbed(text);
                }
            }
            catch { }
        }
    }
}
