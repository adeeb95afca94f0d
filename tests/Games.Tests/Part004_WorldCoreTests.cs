/*
 * Exercises the mod's world features and quest core on a scripted host: runes and their abilities,
 * chat notify settings, account pairing, player animations, arena bots, quest actions, guide
 * anchors and fog, angled decor, data imports and a mine-block objective. Shared helpers hold the
 * repeated steps: OpenRuneTab followed by ClickCard with the card coordinates equips or removes
 * runes through the profile, while Runes and Stacks read server state. Files written under
 * ModConfig before the host starts, or under ModData before a command runs, decide what the mod
 * loads. Each test starts its own host, and ticks give server and client time to sync before they
 * are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameHost;
using VsQuest;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world features and quest core jobs: runes and rune abilities, ...</summary>
    public class Part004_WorldCoreTests
    {
        /// <summary>
        /// Unlike the screen tests' helper, this one returns the last opened dialog of the type, so
        /// the most recently opened one wins.
        /// </summary>
        static T OpenDialog<T>(Host h) where T : GuiDialog
            => h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<T>().LastOrDefault());

        /// <summary>
        /// Returns the server's rune state for the host player; each call reads it anew.
        /// </summary>
        static RuneState Runes(Host h) => h.OnServer(() => h.Sapi.ModLoader.GetModSystem<RuneSystem>().GetPlayerState(h.Player));

        // ------------------------------------------------------------------ runes

        /// <summary>The profile's Runes tab; its cards list the core first, then the shard.</summary>
        static void OpenRuneTab(Host h)
        {
            // The click at 105 302 selects the Runes tab, and the ten ticks let its cards lay out
            // before any card is clicked.
            foreach (var line in new[] { "/profile", "tick 2", "click 105 302", "tick 10" }) h.Execute(line);
        }

        /// <summary>
        /// The shard's card sits 58 pixels below the core's, since the tab lists the core first.
        /// </summary>
        const string CoreCard = "605 208", ShardCard = "605 266";

        /// <summary>A click on a rune card equips it, or takes it off when equipped (the tab ignores a second click within 0.4 s).</summary>
        static void ClickCard(Host h, string card)
        {
            h.Execute("click " + card);
            // The ten ticks let the equip reach the server and its new state come back to the
            // client before the next step.
            h.Execute("tick 10");
        }

        /// <summary>
        /// Returns 0 when the ability has no state yet, which is the case before its first cast.
        /// </summary>
        static int Stacks(Host h, string ability) => h.OnServer(() =>
            h.Sapi.ModLoader.GetModSystem<AbilitySystem>().TryGetState(h.Player.Entity, ability)?.GetStacks() ?? 0);

        /// <summary>Whether a jump survives the client's ground physics step (the jump patch clears it during a cast).</summary>
        static bool Jumps(Host h) => h.OnClient(() =>
        {
            // Fresh controls with only Jump set are run through one ground physics step of 0.05 s
            // for the client's own entity.
            var controls = new EntityControls();
            controls.Flags[(int)EnumEntityAction.Jump] = true;
            new Vintagestory.GameContent.PModuleOnGround().DoApply(0.05f, h.ClientPlayer.Entity, h.ClientPlayer.Entity.Pos, controls);
            // The flag is still set when nothing cleared it, which is how a cast in progress shows
            // up.
            return controls.Flags[(int)EnumEntityAction.Jump];
        });

        [Fact]
        public void TheAbilityHotkeyCastsTheOnlyAbilityOrOpensTheRadialMenuAndACastTimeShowsTheCastBar()
        {
            var h = Hosts.Start();
            h.Execute("/avq rune unlock ashen-core");
            h.Execute("/profile");
            h.Execute("tick 2");
            h.Execute("click 105 302");
            h.Execute("tick 10");
            h.Execute("click 605 208");
            h.Execute("tick 2");
            // The reply proves the core is equipped; at level 1 it has a single ability, so the
            // hotkey casts it at once and adds one stack.
            Assert.Contains("Set 1 equipped rune(s) to level 1", h.Execute("/avq rune levelequipped 1"));
            h.Execute("key escape");
            h.Execute("key runesability");
            h.Tick(1);
            Assert.Equal(1, Stacks(h, "emberburst"));

            // At level 3 the core has two abilities, so the same hotkey opens the radial menu
            // instead of casting.
            h.Execute("/avq rune level ashen-core 3");
            h.Tick(1);
            Assert.Contains("[dialog opened] RadialMenuGui", h.Execute("key runesability"));
            Assert.Equal(2, OpenDialog<ArcanumLib.Gui.RadialMenu.RadialMenuGui>(h).Items.Count);
            Assert.Contains("[dialog opened] RuneCastBarHud", h.Execute("click item-1") + h.Execute("tick 2"));
            // Emberbrand has a cast time, so no stack exists and jumping is blocked while the cast
            // bar runs.
            Assert.Equal(0, Stacks(h, "emberbrand"));
            Assert.False(Jumps(h));
            h.Tick(30);
            // After 30 ticks the cast has finished, the stack is applied and jumping works again.
            Assert.Equal(1, Stacks(h, "emberbrand"));
            Assert.True(Jumps(h));
        }

        [Fact]
        public void RuneCommandsUnlockLevelGiveCurrencyAndReset()
        {
            var h = Hosts.Start();
            Assert.Contains("Rune 'ashen-core' unlocked for Player1.", h.Execute("/avq rune unlock ashen-core"));
            Assert.Contains("already unlocked", h.Execute("/avq rune unlock ashen-core"));
            Assert.Contains("Rune 'nope' not found.", h.Execute("/avq rune unlock nope"));
            // A level above the top is clamped: 9 becomes 5.
            Assert.Contains("set to level 5", h.Execute("/avq rune level ashen-core 9"));
            Assert.Contains("is not unlocked", h.Execute("/avq rune level ember-shard 2"));
            // Unlockall adds only the one rune not yet owned, bringing the total to 2.
            Assert.Contains("Unlocked 1 rune(s) for Player1 (total: 2).", h.Execute("/avq rune unlockall"));
            Assert.Contains("Set 2 rune(s) to level 3", h.Execute("/avq rune levelall Player1 3"));
            // Levelequipped needs equipped runes, and none are equipped here.
            Assert.Contains("has no equipped runes", h.Execute("/avq rune levelequipped 2"));
            Assert.Contains("Awarded 4 currency to core 'ashen-core'", h.Execute("/avq rune currency ashen-core 4"));
            // Currency can only go to a core rune, so the shard is refused.
            Assert.Contains("is not a core rune", h.Execute("/avq rune currency ember-shard 4"));
            var state = Runes(h);
            // Levelall set both runes to 3 and the core holds the 4 awarded currency.
            Assert.Equal((3, 4, 3), (state.GetLevel("ashen-core"), state.Unlocked["ashen-core"].Currency, state.GetLevel("ember-shard")));
            Assert.Contains("cooldowns DISABLED", h.Execute("/avq rune nocd"));
            // Nocd toggles: the first call turns cooldowns off and the second turns them back on.
            Assert.Contains("cooldowns ENABLED", h.Execute("/avq rune nocd"));
            Assert.Contains("All runes reset for Player1.", h.Execute("/avq rune reset"));
            Assert.Empty(Runes(h).Unlocked);
        }

        [Fact]
        public void TheRuneTabEquipsTheCoreThenTheShardAndTheClientGetsTheState()
        {
            var h = Hosts.Start();
            h.Execute("/avq rune unlockall");
            OpenRuneTab(h);
            // Without an equipped core there is no slot for a shard, so this click changes
            // nothing, as the next reply shows.
            ClickCard(h, ShardCard);   // no core yet: no slot for a shard
            Assert.Contains("Player1 has no equipped runes.", h.Execute("/avq rune levelequipped 2"));
            ClickCard(h, CoreCard);
            ClickCard(h, ShardCard);
            Assert.Equal(("ashen-core", "ember-shard"), (Runes(h).EquippedCore, Runes(h).EquippedShards[0]));
            Assert.Equal("ember-shard", h.OnClient(() => h.Capi.ModLoader.GetModSystem<RuneSystem>().ClientState.EquippedShards[0]));
            Assert.Contains("Set 2 equipped rune(s) to level 2", h.Execute("/avq rune levelequipped 2"));
            // Clicking the equipped shard removes it, leaving only the core, so one rune gets the
            // new level.
            ClickCard(h, ShardCard);
            Assert.Contains("Set 1 equipped rune(s) to level 3", h.Execute("/avq rune levelequipped 3"));
            // Removing the core leaves nothing equipped.
            ClickCard(h, CoreCard);
            Assert.Contains("Player1 has no equipped runes.", h.Execute("/avq rune levelequipped 3"));
        }

        [Fact]
        public void AnEquippedCoresProtectionAndProccedShieldLowerIncomingDamageAndItsWalkSpeedAddsUp()
        {
            var h = Hosts.Start();
            // Hit adds a health behavior if the player lacks one, restores full health, deals 8
            // blunt internal damage and returns the health lost.
            float Hit() => h.OnServer(() =>
            {
                var health = h.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
                if (health == null) h.Player.Entity.AddBehavior(health = new Vintagestory.GameContent.EntityBehaviorHealth(h.Player.Entity));
                health.Health = health.MaxHealth;
                h.Player.Entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.BluntAttack }, 8);
                return health.MaxHealth - health.Health;
            });
            float walk = h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed"));
            // Without runes the full 8 points land.
            Assert.Equal(8f, Hit(), 3);
            h.Execute("/avq rune unlock ashen-core");
            OpenRuneTab(h);
            ClickCard(h, CoreCard);
            // The equipped core halves the hit from 8 to 4 and adds 0.1 to the blended walk speed.
            Assert.Equal(4f, Hit(), 3);
            Assert.Equal(walk + 0.1f, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);
            // The first hit procced the core's shield for 3 s; its 30 s cooldown keeps it from coming back.
            Assert.Equal(2f, Hit(), 3);
            // Seventy ticks outlast the shield but not its cooldown.
            h.Tick(70);
            Assert.Equal(4f, Hit(), 3);
            // A second hit at 4 shows the shield stays off for the whole cooldown, not just one
            // hit.
            Assert.Equal(4f, Hit(), 3);
        }

        [Fact]
        public void AnEquippedShardsDespairAuraSlowsCreaturesNearThePlayerUntilItIsTakenOff()
        {
            var h = Hosts.Start();
            // The wolf stands three blocks east of the player, inside the aura's reach.
            var wolf = h.Spawn("brinevan:wolf", h.OnServer(() => h.Player.Entity.Pos.XYZ.AddCopy(3, 0, 0)));
            float WolfSpeed() => h.OnServer(() => wolf.Stats.GetBlended("walkspeed"));
            float speed = WolfSpeed();
            h.Execute("/avq rune unlockall");
            OpenRuneTab(h);
            ClickCard(h, CoreCard);
            ClickCard(h, ShardCard);
            h.Tick(25);
            // Twenty-five ticks after the shard is equipped, the wolf's blended walk speed is 0.5
            // lower.
            Assert.Equal(speed - 0.5f, WolfSpeed(), 3);
            ClickCard(h, ShardCard);
            h.Tick(50);
            // Once the shard is taken off, the wolf's speed returns to exactly its starting value.
            Assert.Equal(speed, WolfSpeed(), 3);
        }

        // ------------------------------------------------------------------ chat notify preferences

        // The announcements shown to the host's player and to Alt (who has no client).
        static (int, int) Broadcasts(string output) => (Announcements(output, "[chat]"), Announcements(output, "[to Alt]"));
        /// <summary>
        /// Counts the output lines that start with the recipient's prefix and contain the
        /// announcement text.
        /// </summary>
        static int Announcements(string output, string to) => output.Split('\n').Count(l => l.StartsWith(to) && l.Contains("unlocked the achievement"));

        /// <summary>
        /// Alt joins through the host, which gives it the uid altuid, looked up on the server.
        /// </summary>
        static Vintagestory.Server.ServerPlayer JoinSecond(Host h) { h.Execute("join Alt"); return (Vintagestory.Server.ServerPlayer)h.Server.PlayerByUid("altuid"); }

        [Fact]
        public void AChatNotifyCategorySetOffOnTheClientKeepsOthersAnnouncementsAwayButNotOnesOwn()
        {
            var h = Hosts.Start();
            JoinSecond(h);
            // The profile's settings (the gear) open on the chat notify page: the achievements row's All and Off.
            foreach (var line in new[] { "/profile", "tick 2", "click 50 65", "tick 2", "click 692 207" }) h.Execute(line);
            h.Tick(1);
            // The choice is stored as a ChatNotifyMode integer on the player's watched attributes,
            // where the server reads it.
            Assert.Equal((int)ChatNotifyMode.Off, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetInt("brinevan:chatnotify:achievements")));
            // A grant to Alt reaches Alt but not the host player, whose achievements category is
            // Off.
            Assert.Equal((0, 1), Broadcasts(h.Execute("/avq ach grant brinevan:firstwarden Alt")));
            // The player's own grant is still announced to him despite Off.
            Assert.Equal((1, 1), Broadcasts(h.Execute("/avq ach grant brinevan:firstwarden")));

            // The click at 492 207 picks All on the same row.
            h.Execute("click 492 207");
            h.Tick(1);
            // Alt already holds the achievement, so it is reset first for the grant to announce
            // again.
            h.Execute("/avq ach reset brinevan:firstwarden Alt");
            Assert.Equal((1, 1), Broadcasts(h.Execute("/avq ach grant brinevan:firstwarden Alt")));
        }

        // ------------------------------------------------------------------ Discord account pairing

        [Fact]
        public void DiscordPairingGivesACodeShowsTheLinkAndUnlinksAndSaysWhenNoBackendIsThere()
        {
            var h = Hosts.Start();
            var link = h.OnClient(() => h.Capi.ModLoader.GetModSystem<DiscordLinkSystem>());
            // The profile's gear, its Discord page, then the page's "Get code".
            foreach (var line in new[] { "/profile", "tick 2", "click 50 65", "tick 2", "click 105 312", "tick 4" }) h.Execute(line);
            // A backend is present and the account is not linked yet.
            Assert.Equal((true, false), (link.State.Available, link.State.Linked));
            string said = h.Execute("click 670 207") + h.Execute("tick 4");
            // The pairing code is taken from the chat line the click produced.
            string code = System.Text.RegularExpressions.Regex.Match(said, @"pairing code (\w+) for Player1").Groups[1].Value;
            Assert.Equal((code, false), (link.State.Code, link.Waiting));
            // A fresh code has 300 seconds left.
            Assert.Equal(300, h.OnClient(() => link.CodeSecondsLeft));

            // The bot command redeems the code for a chat account and links it to Player1.
            Assert.Contains("disco#1 is linked to Player1.", h.Execute("/discordbot disco#1 /link code:" + code));
            h.Tick(2);
            // The page shows the link: its button is Unlink now, which asks for no code; then "Really unlink?".
            Assert.DoesNotContain("pairing code", string.Concat(new[] { "click 670 207", "tick 2", "click 517 207" }.Select(h.Execute)));
            // Polls up to 20 times, 20 ms apart, until the unlink request is done and the state
            // shows no link.
            for (int i = 0; i < 20 && (link.Waiting || link.State.Linked); i++) { Thread.Sleep(20); h.Tick(1); }
            Assert.Equal((false, null), (link.State.Linked, link.State.ErrorKey));
            h.OnClient(() => link.Request("unlink"));
            for (int i = 0; i < 20 && link.Waiting; i++) { Thread.Sleep(20); h.Tick(1); }
            // Unlinking an account that is not linked ends with the unlink error key.
            Assert.Equal("brinevan:discordlink-error-unlink", link.State.ErrorKey);

            // Without a bridge mod there is no backend.
            DiscordLinkSystem.Provider = null;
            // With no provider set, the next request marks pairing as unavailable.
            h.OnClient(() => link.Request("code"));
            h.Tick(2);
            Assert.False(link.State.Available);
        }

        // ------------------------------------------------------------------ player animations

        [Fact]
        public void ACastPlaysItsLoadedPlayerAnimationsAndALocalAnimationIsRelayedByTheServer()
        {
            var h = Hosts.Start();
            h.Execute("/avq rune unlock ashen-core");
            h.Execute("/avq rune level ashen-core 3");
            OpenRuneTab(h);
            ClickCard(h, CoreCard);
            h.Execute("key escape");
            var anims = h.OnClient(() => h.ClientPlayer.Entity.AnimManager);
            h.Execute("key runesability");
            // At level 3 the radial menu lists two abilities, and item-1 picks the second.
            h.Execute("click item-1");   // the radial menu's second ability, emberbrand
            h.Tick(2);
            // The channel animation plays while the cast runs.
            Assert.True(h.OnClient(() => anims.IsAnimationActive("emberchannel")));
            h.Tick(30);
            // When the cast ends, the channel animation stops and the release animation plays.
            Assert.Equal((false, true), h.OnClient(() => (anims.IsAnimationActive("emberchannel"), anims.IsAnimationActive("emberrelease"))));

            // No file of the part plays a local animation: the call other mods make.
            var system = h.OnClient(() => h.Capi.ModLoader.GetModSystem<PlayerAnimationSystem>());
            // The client-side call other mods make, with the animation to start first and the one
            // to stop second.
            h.OnClient(() => system.PlayLocal("emberchannel", "emberrelease", "nope"));
            h.Tick(1);
            var sync = h.OnServer(() => h.Player.Entity.WatchedAttributes.GetTreeAttribute(PlayerAnimationSystem.SyncAttribute));
            // The server has copied the request into the player's sync attribute, with self false.
            Assert.Equal(("emberchannel", "emberrelease", false), (sync.GetString("start"), sync.GetString("stop"), sync.GetBool("self")));
        }

        // ------------------------------------------------------------------ arena bots

        static Host StartWithCoreConfig(string json)
        {
            // The core config is written before Host.Start, so the mod loads it at startup.
            string dir = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            File.WriteAllText(Path.Combine(dir, "ModConfig", "brinevan-config.json"), json);
            return Host.Start(dir);
        }

        /// <summary>
        /// Counts living wolves within 20 blocks horizontally and vertically of the arena anchor at
        /// 5 1 5.
        /// </summary>
        static int Wolves(Host h) => h.OnServer(() => h.Sapi.World.GetEntitiesAround(new Vec3d(5, 1, 5), 20, 20, e => e.Alive && e.Code?.ToString() == "brinevan:wolf").Length);

        [Fact]
        public void ArenaBotsSpawnWithTheMatchAreToppedUpAndLeaveWhenItEnds()
        {
            // A 1-second countdown with mutators off and two wolves as bots.
            var h = StartWithCoreConfig("{ \"ChaosArena\": { \"Enabled\": true, \"CountdownSeconds\": 1, \"MutatorsEnabled\": false, \"BotConfig\": { \"EntityCode\": \"brinevan:wolf\", \"Count\": 2 } } }");
            var pos = new BlockPos(5, 1, 5);
            h.Place("brinevan:chaosarenaanchor", pos);
            h.Execute("join Rival admin");
            h.Execute("use 5 1 5");
            // Both players join by using the anchor, Rival through the as prefix.
            h.Execute("as Rival use 5 1 5");
            // No bot spawns before the match starts.
            Assert.Equal(0, Wolves(h));
            h.Tick(60);
            Assert.Equal(2, Wolves(h));

            // One of the two bots is killed, leaving one.
            Hosts.Kill(h, h.OnServer(() => h.Sapi.World.GetEntitiesAround(new Vec3d(5, 1, 5), 20, 20, e => e.Alive && e.Code?.ToString() == "brinevan:wolf")[0].EntityId));
            Assert.Equal(1, Wolves(h));
            // Within 110 ticks the arena tops the bots back up to two.
            h.Tick(110);
            Assert.Equal(2, Wolves(h));

            // When Rival leaves the match, every bot is removed within 5 ticks.
            h.Execute("as Rival /chaosarena leave");
            h.Tick(5);
            Assert.Equal(0, Wolves(h));
        }

        // ------------------------------------------------------------------ quest actions

        /// <summary>The actions as a quest runs them: no quest of the part's assets runs these (README 004: reached only by the tests).</summary>
        static void RunAction(Host h, string actions) =>
            h.OnServer(() => ActionStringExecutor.Execute(h.Sapi, new QuestAcceptedMessage { questId = "brinevan:errand" }, h.Player, actions));

        [Fact]
        public void ShowQuestFinalDialogActionOpensTheFinalDialog()
        {
            var h = Hosts.Start();
            // The action takes the title, text and button keys of the final dialog.
            RunAction(h, "showquestfinaldialog brinevan:final-title brinevan:final-text brinevan:final-yes");
            Assert.Contains("[dialog opened] QuestFinalDialogGui", h.Execute("tick 1"));
        }

        [Fact]
        public void AddTraitsGivesThePlayerTheTraitsThatRemoveTraitsTakesAgain()
        {
            var h = Hosts.Start();
            // Actions separated by semicolons run in order, so removetraits takes swift off again
            // and only brawny is left.
            RunAction(h, "addtraits brawny swift; removetraits swift");
            Assert.Equal(new[] { "brawny" }, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetStringArray("extraTraits")));
        }

        [Fact]
        public void RuneQuestActionsUnlockAndLevelTheNamedRunes()
        {
            var h = Hosts.Start();
            // After these four actions the core ends at level 2 and the shard at level 1.
            RunAction(h, "unlockaspect ashen-core; addcorelevel ashen-core; addcorelevel ember-shard; addaspectlevel ember-shard");
            var state = Runes(h);
            Assert.Equal((2, 1), (state.GetLevel("ashen-core"), state.GetLevel("ember-shard")));
        }

        // ------------------------------------------------------------------ guide anchors and fog

        [Fact]
        public void AnAnchoredGuidePointTakesThePlacedAnchorsPositionUntilItIsBroken()
        {
            var h = Hosts.Start();
            // Before an anchor is placed, the shrine point has no position.
            Assert.Contains("That guide point has no position yet.", h.Execute("/guidepoints tp shrine"));
            h.Place("brinevan:guideanchor", new BlockPos(30, 100, 30));
            h.Execute("/guidepoints tp shrine");
            h.Tick(80);
            // The teleport lands within 1.5 blocks of the anchor block's centre.
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(new Vec3d(30.5, 100, 30.5)) < 1.5);
            h.Execute("break 30 100 30");
            // Breaking the anchor clears the point's position again.
            Assert.Contains("That guide point has no position yet.", h.Execute("/guidepoints tp shrine"));
        }

        [Fact]
        public void AMovedGuideAnchorKeepsItsNewPositionWhenTheOldOneIsBroken()
        {
            var h = Hosts.Start();
            h.Place("brinevan:guideanchor", new BlockPos(30, 100, 30));
            h.Place("brinevan:guideanchor", new BlockPos(40, 100, 40));
            // Breaking the old anchor leaves the point at the newer anchor.
            h.Execute("break 30 100 30");
            h.Execute("/guidepoints tp shrine");
            h.Tick(80);
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(new Vec3d(40.5, 100, 40.5)) < 1.5);
            h.Execute("break 40 100 40");
            // Breaking the last anchor clears the position.
            Assert.Contains("That guide point has no position yet.", h.Execute("/guidepoints tp shrine"));
        }

        [Fact]
        public void TheGuideTeleportFogsTheScreenDuringTheChargeAndClearsOnArrival()
        {
            var h = Hosts.Start();
            // Returns -1 when the fog modifier is absent, otherwise its fog density weight.
            float Fog() => h.OnClient(() => h.Capi.Ambient.CurrentModifiers.TryGetValue("brinevan:guide-teleport-fog", out var m) ? m.FogDensity.Weight : -1);
            h.Execute("/guidepoints tp hub");
            h.Tick(20);
            // The fog is at full weight during the teleport's charge.
            Assert.Equal(1f, Fog());
            h.Tick(80);
            // On arrival the modifier is still there but its weight is 0.
            Assert.Equal(0f, Fog());
        }

        // ------------------------------------------------------------------ angled decor

        static float PlaceDecorFrom(Host h, double x, double z)
        {
            // The invariant format keeps the decimal point in the coordinates whatever the
            // culture.
            h.Execute(FormattableString.Invariant($"/tp {x} 100 {z}"));
            h.Execute("place brinevan:angleddecor-south 6 100 6");
            float angle = h.OnServer(() => ((BlockEntityAngledDecor)h.Server.BlockAccessor.GetBlockEntity(new BlockPos(6, 100, 6))).AngleOffset);
            // The decor is broken after each read, so the next placement lands on the same free
            // position.
            h.Execute("break 6 100 6");
            return angle;
        }

        [Fact]
        public void AngledDecorTurnsTowardsThePlacingPlayerInStepsOfAtMostTwo()
        {
            var h = Hosts.Start();
            // The decor's centre is 6.5, 6.5; from 8.5, 12 the player is 2 east and 5.5 south,
            // which gives one step, PI / 8.
            Assert.Equal(GameMath.PI / 8, PlaceDecorFrom(h, 8.5, 12), 4);
            // From 20, 6.5 the player is straight east, a quarter turn away, but the turn stops at
            // two steps, PI / 4.
            Assert.Equal(GameMath.PI / 4, PlaceDecorFrom(h, 20, 6.5), 4);
            // From straight south at 6.5, 12 no turn is needed.
            Assert.Equal(0f, PlaceDecorFrom(h, 6.5, 12), 4);
        }

        // ------------------------------------------------------------------ imports

        static void WriteImport(Host h, string file, string json)
        {
            // Import files are read from an imports folder under the world's ModData path.
            string dir = Path.Combine(h.Sapi.GetOrCreateDataPath("ModData"), "imports");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), json);
        }

        [Fact]
        public void ImportPlaytimeTakesHoursByNameAndSaysWhoIsUnknown()
        {
            var h = Hosts.Start();
            // Without the default file the command reports that it was not found.
            Assert.Contains("File not found", h.Execute("/avq importplaytime"));
            // Player1's hours are a string and still parsed as 12.5, Ghost has no known player,
            // and the zero entry is skipped.
            WriteImport(h, "playtime_import.json", "{ \"Player1\": \"12.5\", \"Ghost\": 5, \"player1uid-long-enough\": 0 }");
            string reply = h.Execute("/avq importplaytime");
            Assert.Contains("Imported 1 playtime entries. Unresolved names: Ghost. Skipped 1 zero/invalid entries.", reply);
            Assert.Contains("Playtime for Player1: 12.50 hours.", h.Execute("/avq playtime"));
        }

        [Fact]
        public void ImportBossKillsSetsTheKillCountsOfKnownPlayers()
        {
            var h = Hosts.Start();
            WriteImport(h, "kills.json", "[ { \"player_name\": \"Player1\", \"boss_key\": \"sandwraith\", \"kill_count\": 3 }, { \"player_name\": \"Ghost\", \"boss_key\": \"sandwraith\", \"kill_count\": 1 }, { \"player_uid\": \"x\", \"kill_count\": 2 } ]");
            // Player1's kills count, Ghost is unresolved, and the entry without a name or boss key
            // is skipped as invalid.
            Assert.Contains("Imported 1 boss kill entries for 1 players. Unresolved names: Ghost. Skipped 1 invalid entries.", h.Execute("/avq importbosskills kills.json"));
            Assert.Equal(3, h.OnServer(() => h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>().GetKillCount(h.Player.PlayerUID, "sandwraith")));
        }

        // ------------------------------------------------------------------ mine block objective

        [Fact]
        public void BreakingMatchingBlocksCountsTowardsTheMineBlockObjective()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:quarry");
            // The quarry quest needs two matching blocks broken.
            Assert.Contains("Active: brinevan:quarry [0/2]", h.Execute("/avq quest check"));
            h.Place("brinevan:guideanchor", new BlockPos(3, 100, 3));
            // Breaking a block that does not match leaves the count unchanged.
            h.Execute("break 3 100 3");
            // Three matching stones are broken, but the count stops at the 2 required.
            for (int x = 3; x <= 5; x++) { h.Place("brinevan:duatstone", new BlockPos(x, 100, 5)); h.Execute($"break {x} 100 5"); }
            Assert.Contains("Active: brinevan:quarry [2/2]", h.Execute("/avq quest check"));
            // The only active quest can now be completed.
            Assert.True(h.OnServer(() => h.Sapi.ModLoader.GetModSystem<QuestSystem>().GetPlayerQuests(h.Player.PlayerUID).Single().IsCompletable(h.Player)));
        }
    }
}
