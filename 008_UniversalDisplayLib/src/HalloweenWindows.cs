using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Makes universal displays creak and open by themselves, a little like the window in the
    /// documentary, but only at Halloween (25 October to 1 November).
    ///
    /// Every player has their own clock, drawn when they are first seen. Every so often a player hears a
    /// window or a display somewhere near them open on its own.
    /// </summary>
    public class HalloweenWindows : ModSystem
    {
        /// <summary>How near a player has to be for a window of theirs to be one that creaks open.</summary>
        private const int RangeBlocks = 24;
        /// <summary>The shortest wait a player can get between seeing one of their windows open,
        /// counted in milliseconds: half a minute.</summary>
        private const int MinGapMs = 30000;
        /// <summary>The longest wait a player can get: two minutes.</summary>
        private const int MaxGapMs = 120000;
        /// <summary>How long a window we did not shut yet sits open.</summary>
        private const int MinOpenMs = 1000;
        private const int MaxOpenMs = 3000;
        /// <summary>How long a live item we made vanish stays away before it is put back.</summary>
        private const int MinFloatMs = 3000;
        private const int MaxFloatMs = 6000;
        /// <summary>How long a player has to wait between the creak of anything at all.</summary>
        private const int MinCreakGapMs = 20000;
        private const int MaxCreakGapMs = 60000;
        /// <summary>The rarer, fuller thing: between five and ten minutes a player hears the whole
        /// room go, a gust through the windows, the table rattling and several things at once.</summary>
        private const int MinBigGapMs = 300000;
        private const int MaxBigGapMs = 600000;
        private ICoreServerAPI sapi;
        private readonly Random rnd = new();
        private readonly Dictionary<string, long> nextAt = new();
        private readonly Dictionary<string, long> nextCreakAt = new();
        private readonly Dictionary<string, long> nextBigAt = new();

        /// <summary>True while someone has forced the windows on with the command, by season or not.</summary>
        private bool forced;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Read once when the server comes up, so the switch holds across restarts.
            // `.udhaunt off` from then on.
            try { switchedOff = api.LoadModConfig<HauntSwitch>(SwitchFile)?.Off == true; } catch { switchedOff = false; }
            // Every five seconds, checked against each player's own clock. A player due a new one gets
            // the next clock started; one due an open gets a window of theirs near them.
            api.Event.RegisterGameTickListener(Tick, 5000, 5000);
            // Forgetting the clocks on leaving means a player who comes back draws new waits.
            api.Event.PlayerDisconnect += p =>
            {
                nextAt.Remove(p.PlayerUID);
                nextCreakAt.Remove(p.PlayerUID);
                nextBigAt.Remove(p.PlayerUID);
            };

            // Make one happen now, outside the season, to check them.
            // `.udhaunt off` and `.udhaunt on` switch the whole thing off and back on,
            // kept in the mod config so it stays that way.
            api.ChatCommands.Create("udhaunt")
                .WithDescription("Universal Display: test the Halloween windows")
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("season"), api.ChatCommands.Parsers.OptionalWord("onoff"))
                .HandleWith(args =>
                {
                    // With no word given this is null, and the chain below falls through to
                    // HauntSomething.
                    string what = args[0] as string;
                    if (what == "off" || what == "on")
                    {
                        switchedOff = what == "off";
                        api.StoreModConfig(new HauntSwitch { Off = switchedOff }, SwitchFile);
                        return TextCommandResult.Success(switchedOff
                            ? "The Halloween haunting is off on this world."
                            : "The Halloween haunting is on again.");
                    }

                    // Each thing it can make, all on their own, so each can be heard by itself.
                    // `.udhaunt slam` lists them; `.udhaunt slam 3` plays one by number.
                    if (what == "slam")
                    {
                        var slams = BEUniversalDisplay.SlamCandidates;
                        // With no number, one that is not a number, or one outside 1 to the count,
                        // the list is shown instead.
                        if (!int.TryParse(args[1] as string, out int slamNum) || slamNum < 1 || slamNum > slams.Length)
                            return TextCommandResult.Success("Slams: " + string.Join(", ", slams.Select(
                                (s, i) => (i + 1) + " " + s[(s.LastIndexOf('/') + 1)..])));
                        var slamCaller = args.Caller.Player.Entity;
                        // The sound is put 1.5 blocks ahead along the view. Its height comes from
                        // the feet plus one, not from the view.
                        var slamAt = slamCaller.Pos.XYZ.Add(slamCaller.Pos.GetViewVector().ToVec3d().Normalize().Mul(1.5));
                        BEUniversalDisplay.PlaySlam(sapi.World, slamAt.X, slamCaller.Pos.Y + 1, slamAt.Z,
                            slams[slamNum - 1], BEUniversalDisplay.SlamSnap, volume: 0.7f);
                        return TextCommandResult.Success("Slam " + slamNum + ": " + slams[slamNum - 1]);
                    }

                    if (what == "snap")
                    {
                        var snaps = BEUniversalDisplay.SnapCandidates;
                        if (!int.TryParse(args[1] as string, out int snapNum) || snapNum < 1 || snapNum > snaps.Length)
                            return TextCommandResult.Success("Snaps: " + string.Join(", ", snaps.Select(
                                (s, i) => (i + 1) + " " + s.Item1[(s.Item1.LastIndexOf('/') + 1)..])));
                        var snapCaller = args.Caller.Player.Entity;
                        var snapAt = snapCaller.Pos.XYZ.Add(snapCaller.Pos.GetViewVector().ToVec3d().Normalize().Mul(1.5));
                        BEUniversalDisplay.PlaySlam(sapi.World, snapAt.X, snapCaller.Pos.Y + 1, snapAt.Z,
                            "game:sounds/block/barrelclose", snaps[snapNum - 1], volume: 0.7f);
                        return TextCommandResult.Success("Snap " + snapNum + ": " + snaps[snapNum - 1].Item1);
                    }

                    if (what == "season")
                    {
                        // Any word but "on", or none at all, hands control back to the calendar.
                        forced = args[1] as string == "on";
                        return TextCommandResult.Success(forced ? "Halloween windows forced on" : "Halloween windows follow the calendar");
                    }

                    // `.udhaunt creak` the pair alone, `.udhaunt big` the whole room, `.udhaunt
                    // rattle` just the table, `.udhaunt window` a window, `.udhaunt gust` a gust at
                    // one, `.udhaunt float` one of their things, `.udhaunt floatmany` all of theirs,
                    // and with none, whatever the clock would have picked.
                    // Commands search up to 99 displays, and the timed ones only 6, so a test
                    // nearly always finds something if anything is in range.
                    bool did =
                        what == "creak" ? TryNear(args.Caller.Player, 99, be => be.HauntCreak(rnd)) :
                        what == "big" ? Big(args.Caller.Player) :
                        what == "rattle" ? Rattle(args.Caller.Player) :
                        what == "window" ? HauntWindow(args.Caller.Player, 99, gust: false) :
                        what == "gust" ? HauntWindow(args.Caller.Player, 99, gust: true) :
                        what == "float" ? HauntItem(args.Caller.Player, 99, several: false) :
                        what == "floatmany" ? HauntItem(args.Caller.Player, 99, several: true) :
                        HauntSomething(args.Caller.Player, 99);
                    return TextCommandResult.Success(did ? "Boo." : "Nothing near you can be haunted.");
                });
        }

        /// <summary>25 October through 1 November, by the real calendar.</summary>
        public static bool InSeason(DateTime now) =>
            (now.Month == 10 && now.Day >= 25) || (now.Month == 11 && now.Day == 1);

        /// <summary>
        /// Give every player their own draw of the next open, check for players with nothing drawn
        /// yet, and run any that are due.
        /// </summary>
        private void Tick(float dt)
        {
            // Windows are checked against the calendar every time; the switch above turns them off
            // whatever the calendar says. Forced by the command, they work any day.
            if (!forced && (switchedOff || !InSeason(DateTime.Now)))
            {
                // Clearing the clocks out of season means that when it comes back on, every player
                // draws fresh waits instead of firing overdue times all at once.
                nextAt.Clear();
                nextCreakAt.Clear();
                nextBigAt.Clear();
                return;
            }

            long now = sapi.World.ElapsedMilliseconds;
            foreach (IPlayer p in sapi.World.AllOnlinePlayers)
            {
                // Players still connecting, or with no entity yet, are skipped and get no clock
                // until they are playing.
                if (p is not IServerPlayer sp || sp.ConnectionState != EnumClientState.Playing || p.Entity == null) continue;

                // The big, rarer thing, with its own clock.
                if (!nextBigAt.TryGetValue(p.PlayerUID, out long bigDue))
                    nextBigAt[p.PlayerUID] = now + rnd.Next(MinBigGapMs, MaxBigGapMs + 1);
                else if (now >= bigDue)
                {
                    // The next time is drawn before the effect runs, so a player with nothing near
                    // still waits a full gap instead of retrying every tick.
                    nextBigAt[p.PlayerUID] = now + rnd.Next(MinBigGapMs, MaxBigGapMs + 1);
                    Big(p);
                }

                // The smaller thing, on its own clock too, it can come before a window is due.
                if (!nextCreakAt.TryGetValue(p.PlayerUID, out long creakDue))
                    nextCreakAt[p.PlayerUID] = now + rnd.Next(MinCreakGapMs, MaxCreakGapMs + 1);
                else if (now >= creakDue)
                {
                    nextCreakAt[p.PlayerUID] = now + rnd.Next(MinCreakGapMs, MaxCreakGapMs + 1);
                    TryNear(p, 6, be => be.HauntCreak(rnd));
                }

                // A player seen for the first time only gets a clock, so nothing happens to them
                // on the tick they first appear.
                if (!nextAt.TryGetValue(p.PlayerUID, out long due))
                {
                    nextAt[p.PlayerUID] = now + Gap();
                    continue;
                }
                // Due times are only checked every five seconds, so a real wait can run up to five
                // seconds past the one drawn.
                if (now < due) continue;

                nextAt[p.PlayerUID] = now + Gap();
                HauntSomething(p, 6);
            }
        }

        /// <summary>The big, rarer one: a gust through the windows, then the table rattling a few
        /// times, then several things lifting at once.</summary>
        private bool Big(IPlayer p)
        {
            // Only the gust's result is returned. The rattles and the lift are scheduled whether
            // or not any window opened.
            bool gust = Gust(p, 0, true);
            sapi.Event.RegisterCallback(_ =>
            {
                // Two or three rattles all run at once, each picking its own display at random, so
                // the same display can be picked twice.
                for (int k = 2 + rnd.Next(2); k > 0; k--) Rattle(p);
            }, 500);
            // The lift starts 1000 ms in, after the gust has begun and 500 ms after the rattles.
            sapi.Event.RegisterCallback(_ => HauntItem(p, 12, several: true, severalEach: true), MinOpenMs);
            return gust;
        }

        private bool Rattle(IPlayer p) => TryNear(p, 6, be => be.HauntRattle(rnd, 3 + rnd.Next(3)));

        /// <summary>Pick something at random, and if that kind has nowhere near this player, the
        /// other kind instead.</summary>
        private bool HauntSomething(IPlayer p, int tries)
        {
            // Either kind goes first with even odds, and the other is only tried if the first
            // finds nothing.
            return rnd.Next(2) == 0
                ? HauntItem(p, tries) || HauntWindow(p, tries)
                : HauntWindow(p, tries) || HauntItem(p, tries);
        }

        /// <summary>
        /// One of the windows near this player opens on its own, and closes again behind it. Mostly
        /// just the one; one in four becomes a gust.
        /// </summary>
        private bool HauntWindow(IPlayer p, int tries, bool? gust = null)
        {
            int openMs = rnd.Next(MinOpenMs, MaxOpenMs + 1);

            // With no choice given, one in four becomes a gust.
            if (gust == true || (gust == null && rnd.Next(4) == 0))
                return Gust(p, openMs);

            return TryNear(p, tries, be => be.Haunt(rnd, openMs));
        }

        /// <summary>
        /// A few windows near this player open one after another, a little apart, as if a
        /// draught came through the room.
        /// </summary>
        private bool Gust(IPlayer p, int openMs, bool big = false)
        {
            if (p?.Entity == null) return false;
            var near = BEUniversalDisplay.ServerWindowsNear(p.Entity.Pos.AsBlockPos, RangeBlocks);
            // A big gust opens 4 to 7 windows, an ordinary one 2 or 3.
            int count = big ? 4 + rnd.Next(4) : 2 + rnd.Next(2);
            int done = 0, step = 0;
            while (near.Count > 0 && done < count)
            {
                int i = rnd.Next(near.Count);
                var be = near[i];
                near.RemoveAt(i);
                // In a big gust each display draws its own open time of 1000 to 5000 ms, and the
                // openMs passed in is not used. That is why Big can pass 0.
                int ms = big ? rnd.Next(MinOpenMs, 5001) : openMs;
                // Only the first display must actually open to count. Every later one counts as
                // done once it is scheduled, before it runs, so a true result can rest on displays
                // that have not opened yet.
                if (done == 0) { if (be.Haunt(rnd, ms)) done++; continue; }
                // The delays add up, so the displays follow each other. With steps of 600 and 900
                // ms, the second opens at 600 ms and the third at 1500 ms.
                step += big ? rnd.Next(250, 701) : rnd.Next(500, 1001);
                sapi.Event.RegisterCallback(_ => be.Haunt(rnd, ms), step);
                done++;
            }
            return done > 0;
        }

        /// <summary>
        /// A live item on a display lifts away and is back in a few seconds. Half the time just the
        /// one; otherwise several displays go, a little apart.
        /// </summary>
        private bool HauntItem(IPlayer p, int tries, bool? several = null, bool severalEach = false)
        {
            int floatMs = rnd.Next(MinFloatMs, MaxFloatMs + 1);

            if (several == true || (several == null && rnd.Next(2) == 0))
            {
                if (p?.Entity == null) return false;
                var near = BEUniversalDisplay.ServerWindowsNear(p.Entity.Pos.AsBlockPos, RangeBlocks);
                // The big room lifts from 3 to 5 displays, an ordinary one from 2 to 4.
                int count = severalEach ? 3 + rnd.Next(3) : 2 + rnd.Next(3);
                int done = 0, step = 0;
                while (near.Count > 0 && done < count)
                {
                    int i = rnd.Next(near.Count);
                    var be = near[i];
                    near.RemoveAt(i);
                    // Only the first lift has to succeed to count. The later ones are 300 to 800
                    // ms apart and count once scheduled.
                    if (done == 0) { if (be.HauntFloat(rnd, floatMs, severalEach)) done++; continue; }
                    step += rnd.Next(300, 801);
                    sapi.Event.RegisterCallback(_ => be.HauntFloat(rnd, floatMs, severalEach), step);
                    done++;
                }
                return done > 0;
            }

            return TryNear(p, tries, be => be.HauntFloat(rnd, floatMs, false));
        }

        /// <summary>Tries displays near this player, at random, until one haunts.</summary>
        private bool TryNear(IPlayer p, int tries, Func<BEUniversalDisplay, bool> haunt)
        {
            if (p?.Entity == null) return false;
            var near = BEUniversalDisplay.ServerWindowsNear(p.Entity.Pos.AsBlockPos, RangeBlocks);
            // Each display that refuses is dropped, so a player with few displays near runs out
            // before the tries do. Six tries from the tick check at most six displays.
            for (int n = 0; n < tries && near.Count > 0; n++)
            {
                int i = rnd.Next(near.Count);
                if (haunt(near[i])) return true;
                near.RemoveAt(i);
            }
            return false;
        }

        /// <summary>The wait until the next one of a player's own: between thirty and a hundred and
        /// twenty seconds.</summary>
        private long Gap() => rnd.Next(MinGapMs, MaxGapMs + 1);

        /// <summary>Off, with the command. Kept in a mod config file, so it holds across
        /// restarts.</summary>
        private bool switchedOff;

        /// <summary>The switch, kept between runs in its own file.</summary>
        public class HauntSwitch { public bool Off { get; set; } }
        private const string SwitchFile = "universaldisplaylib-halloween.json";
    }
}
