/*
 * Exercises the quest mod's world content on a started game host: a seat and a brazier, cursed
 * items, the ash sling, the quest pack wand, ambient music by URL, patched items, entities, blocks
 * and dialogue, and the temporal and healing altars. Each test mixes typed commands through
 * h.Execute with direct calls on the server or client through h.OnServer and h.OnClient, then
 * checks either the output text or state read back from the owning side. Helpers fetch the block
 * entity at the fixed spot, hurt the player through a second player and read the player's health.
 * MusicStation and WaitFor are internal so that the jobs tests can reuse them for boss music.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GameHost;
using MelneVio.BlockEntities.Altars;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world features: altars, items, blocks, ambient music by URL and the Harmony patches.</summary>
    public class Part004_WorldTests
    {
        // The player stands at 512000 110 512000; blocks go next to it.
        const int X = 512002, Y = 110, Z = 512000;
        /// <summary>
        /// The same spot as X, Y, Z, kept as a BlockPos for API calls and as text for commands.
        /// </summary>
        static readonly BlockPos At = new BlockPos(X, Y, Z);
        const string AtText = "512002 110 512000";

        /// <summary>
        /// Returns the block entity at At, read on the server. The result is null if there is none
        /// there or it is of another type.
        /// </summary>
        static T ServerBe<T>(Host h) where T : BlockEntity => h.OnServer(() => h.Server.BlockAccessor.GetBlockEntity(At) as T);

        /// <summary>A rival's bare-handed hits (0.5 each) on the player; both take part in combat (001's /combat).</summary>
        static void Hurt(Host h, int hits)
        {
            // If the join output says "already online", an earlier call has already set Rival up.
            // Only the first call opts both players into combat, so later calls just add hits.
            if (!h.Execute("join Rival").Contains("already online")) { h.Execute("/combat yes"); h.Execute("as Rival /combat yes"); }
            // 20 hits at 0.5 each take 10 health.
            for (int i = 0; i < hits; i++) h.Execute("as Rival hit " + h.Player.Entity.EntityId);
        }

        /// <summary>
        /// Current health, read from the server's watched "health" tree.
        /// </summary>
        static float Health(Host h) => h.OnServer(() => h.Player.Entity.WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth"));




        // ------------------------------------------------------------------ blocks

        [Fact]
        public void PoseSeatSeatsThePlayerAndSneakingGetsThemUp()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:poseseat " + AtText);
            h.Execute("use " + AtText);
            // Using the placed seat mounts the player on this very block entity.
            var seat = ServerBe<BlockEntityPoseSeat>(h);
            Assert.Same(seat, h.OnServer(() => h.Player.Entity.MountedOn));
            // The seat position is the block centre raised by 0.4.
            Assert.Equal(new Vec3d(X + 0.5, Y + 0.4, Z + 0.5), h.OnServer(() => seat.SeatPosition.XYZ));
            // Taken: a second sitter is refused.
            string rival = System.Text.RegularExpressions.Regex.Match(h.Execute("join Rival"), @"joined as entity (\d+)").Groups[1].Value;
            // Rival's use of the occupied seat leaves Rival unmounted.
            h.Execute("as Rival use " + AtText);
            Assert.DoesNotContain("mounted on", h.Execute("entity " + rival));

            Assert.Contains("mounted on: poseseat-0", h.Execute("entity " + h.Player.Entity.EntityId));
            // Sneaking gets the player up, so the mount line disappears.
            h.Execute("keys shift");
            Assert.DoesNotContain("mounted on", h.Execute("entity " + h.Player.Entity.EntityId));
        }

        [Fact]
        public void BrazierLightsOnUseAndGoesOutWhenItsHoursHavePassed()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:brazier-unlit " + AtText);
            h.Execute("use " + AtText);
            Assert.Contains("[block] brinevan:brazier-lit", h.Execute("look " + AtText));
            h.Execute("tick 120");
            // 120 ticks alone do not put it out, because its burn time follows the world clock
            // rather than ticks.
            Assert.Contains("[block] brinevan:brazier-lit", h.Execute("look " + AtText));
            h.Execute("/time add 3");   // the world's clock 3 game hours on
            h.Execute("tick 120");
            Assert.Contains("[block] brinevan:brazier-unlit", h.Execute("look " + AtText));
        }

        // ------------------------------------------------------------------ items

        [Fact]
        public void HeldCursedIdolSlowsThePlayerAndTheSlowLingersBrieflyAfterPuttingItAway()
        {
            var h = Hosts.Start();
            float normal = h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed"));
            h.Execute("hold brinevan:cursedidol");
            h.Execute("tick 2");
            Assert.Equal(normal - 0.3f, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);
            h.Execute("inv backpack");
            // "put 0" moves the idol from the hand into backpack slot 0, leaving the hand empty.
            Assert.Contains("backpack-player1uid 0: brinevan:cursedidol x1; hand: empty", h.Execute("put 0"));
            h.Execute("tick 5");
            // 5 ticks after the idol is put away, the 0.3 slow is still there.
            Assert.Equal(normal - 0.3f, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);
            h.Execute("tick 30");
            // 30 ticks later the slow is gone and walk speed is back to normal.
            Assert.Equal(normal, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);
        }

        [Fact]
        public void DebugToolShowsTheIdOfTheEntityItIsUsedOn()
        {
            var h = Hosts.Start();
            var wolf = h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z));
            h.Execute("hold brinevan:debugtool");
            // One tick syncs the held tool before the interact. The output names the wolf's entity
            // id.
            h.Execute("tick 1");
            Assert.Contains("Selected entity id: " + wolf.EntityId, h.Execute("interact " + wolf.EntityId));
        }

        /// <summary>The stones put into hotbar slot 1 (what was there comes back to the hand and is dropped with the next hold).</summary>
        static void GiveAshstones(Host h, int n)
        {
            h.Execute("hold brinevan:ashstone " + n);
            h.Execute("inv hotbar");
            h.Execute("put 1");
        }

        [Fact]
        public void AshSlingThrowsABoltThatBurstsOnTheFirstCreatureInItsPath()
        {
            var h = Hosts.Start();
            // The guardian stands 5 blocks north, on the line toward the aim point 10 blocks
            // north.
            var target = h.Spawn("brinevan:duatguardian", new Vec3d(512000, 110, 511995));   // 20 hp
            GiveAshstones(h, 3);
            h.Execute("hold brinevan:ashsling");
            h.Execute("use 512000 112 511990 1");
            // A fully charged throw costs 2 stones: 3 − 2 leaves 1.
            Assert.Contains("1: brinevan:ashstone x1", h.Execute("inv hotbar"));
            h.Execute("tick 10");
            // 2 from the bolt itself, 6 from its burst.
            Assert.Contains("health 12/20", h.Execute("entity " + target.EntityId));
            // No live bolt remains once it has burst.
            Assert.DoesNotContain(h.Sapi.World.LoadedEntities.Values, e => e is EntityAshBolt && e.Alive);
        }

        [Fact]
        public void AshSlingNeedsAFullChargeAndEnoughStonesInOneStack()
        {
            var h = Hosts.Start();
            GiveAshstones(h, 1);
            h.Execute("hold brinevan:ashsling");
            // A single stone is too few, so the throw fails and the stone stays.
            h.Execute("use 512000 112 511990 1");
            Assert.Contains("1: brinevan:ashstone x1", h.Execute("inv hotbar"));
            // Clears slot 1 before it is filled with 5 stones.
            h.Execute("take 1");
            GiveAshstones(h, 5);
            h.Execute("hold brinevan:ashsling");
            h.Execute("use 512000 112 511990 0.2");
            // A 0.2 charge is not full: all 5 stones stay and no bolt is spawned.
            Assert.Contains("1: brinevan:ashstone x5", h.Execute("inv hotbar"));
            Assert.DoesNotContain(h.Sapi.World.LoadedEntities.Values, e => e is EntityAshBolt);
        }

        // ------------------------------------------------------------------ quest pack wand

        static string WandQuestFile(Host h) => Path.Combine(h.Sapi.GetOrCreateDataPath("questpack-wand-output"), "brinevan", "config", "quests", "wandtest.json");

        [Fact]
        public void QuestWandCapturesTheMarkedBlocksAndWritesThemIntoTheQuestFileInTheDataFolder()
        {
            var h = Hosts.Start();
            string file = WandQuestFile(h);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A minimal quest file, with one stage and an empty objective list, written where the
            // wand saves.
            File.WriteAllText(file, "{ \"id\": \"brinevan:wandtest\", \"stages\": [ { \"actionObjectives\": [] } ] }");
            Assert.Contains("Editing brinevan:wandtest, stage 1", h.Execute("/avq questwand quest brinevan:wandtest"));
            // The base name shrine; the capture is numbered from it, giving shrine1.
            h.Execute("/avq questwand base shrine");
            h.Execute("place brinevan:duatstone " + AtText);
            h.Execute("place brinevan:duatstone 512003 110 512001");
            h.Execute("hold brinevan:questwand");
            // Tool modes 5 and 6 mark the two placed stones, and mode 7 captures the marked
            // blocks.
            h.Execute("toolmode 5");
            h.Execute("use " + AtText);
            h.Execute("toolmode 6");
            h.Execute("use 512003 110 512001");
            h.Execute("toolmode 7");
            Assert.Contains("Captured 2 blocks into shrine1", h.Execute("use " + AtText));
            Assert.Contains("Saved " + file, h.Execute("/avq questwand save"));

            // The saved objective is an interactat, and its first argument lists each captured
            // block as x,y,z, joined with '|'.
            var objective = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["stages"][0]["actionObjectives"][0];
            Assert.Equal("interactat", (string)objective["id"]);
            Assert.Equal("shrine1", (string)objective["objectiveId"]);
            Assert.Equal("512002,110,512000|512003,110,512001", (string)objective["args"][0]);
            // After a save the wand no longer has a quest, so status asks for one again.
            Assert.Contains("Set a quest first", h.Execute("/avq questwand status"));
        }

        [Fact]
        public void QuestWandSavesNothingWithoutAQuestMarksOrQuestFile()
        {
            var h = Hosts.Start();
            // The save checks run in turn: a quest must be set, something must be marked, and the
            // quest file must exist.
            Assert.Contains("Set a quest first", h.Execute("/avq questwand save"));
            h.Execute("/avq questwand quest brinevan:wandtest");
            Assert.Contains("Nothing marked to save.", h.Execute("/avq questwand save"));
            h.Execute("place brinevan:duatstone " + AtText);
            h.Execute("hold brinevan:questwand");
            foreach (int mode in new[] { 5, 6, 7 }) { h.Execute("toolmode " + mode); h.Execute("use " + AtText); }
            Assert.Contains("Quest file not found: " + WandQuestFile(h), h.Execute("/avq questwand save"));
            // Failing the last check writes no file.
            Assert.False(File.Exists(WandQuestFile(h)));
        }

        [Fact]
        public void ValidatepackReportsTheLoadedPackAndReloadquestsReadsTheQuestsAgain()
        {
            var h = Hosts.Start();
            Assert.Contains("Pack validation: 0 error(s)", h.Execute("/avq validatepack"));
            // Reads the registry size first, so the reload can be checked against it.
            int quests = h.OnServer(() => h.Sapi.ModLoader.GetModSystem<QuestSystem>().QuestRegistry.Count);
            Assert.Contains("Reloaded " + quests + " quest(s)", h.Execute("/avq reloadquests"));
        }

        // ------------------------------------------------------------------ ambient music by URL

        /// <summary>A station (stubs/RadioStation) serving its tone under a name of its own, which no earlier game's music cache holds.</summary>
        internal static (RadioStation.Station station, string url, string path) MusicStation()
        {
            // A GUID file name in a new temp folder means no earlier game's cache holds this URL.
            string folder = Directory.CreateTempSubdirectory("part004").FullName, name = Guid.NewGuid().ToString("N") + ".mp3";
            File.Copy(Path.Combine(Host.RepositoryRoot(), "stubs/RadioStation/music/tone.mp3"), Path.Combine(folder, name));
            var station = RadioStation.Station.Start(folder);
            // The path is returned as well, so tests can count the station's requests for it.
            return (station, station.BaseUrl + "/" + name, "/" + name);
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart (about five seconds), then returns the
            // condition's final value whether it held or not.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void StartAmbientMusicDownloadsTheTrackFromItsUrlAndPlaysItUntilStopped()
        {
            var (server, url, path) = MusicStation();
            using var _ = server;
            var h = Hosts.Start();
            var music = h.OnClient(() => h.Capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>());
            // Runs the action string on the server with no quest. The start reaches the client by
            // the next tick.
            h.OnServer(() => ActionStringExecutor.Execute(h.Sapi, null, h.Player, "startambientmusic " + url));
            h.Execute("tick 1");
            Assert.True(WaitFor(() => music.IsPlaybackActive));
            Assert.Equal(url, music.CurrentKey);
            // The track was downloaded into the cache path for its URL.
            Assert.True(File.Exists(MusicCache.GetCachePathForUrl(url)));

            h.OnServer(() => ActionStringExecutor.Execute(h.Sapi, null, h.Player, "stopambientmusic"));
            h.Execute("tick 1");
            Assert.False(music.IsPlaybackActive);
            Assert.Null(music.CurrentKey);

            // Played again, the track comes from the cache: the server is asked once.
            h.OnClient(() => music.Start(url));
            Assert.True(WaitFor(() => music.IsPlaybackActive));
            // The station counts requests per path: two plays, one download.
            Assert.Equal(1, server.Count(path));
        }

        [Fact]
        public void AmbientMusicThatCannotBeFetchedNeverPlaysAndAMutedPlayerStartsNothing()
        {
            var (server, url, path) = MusicStation();
            using var _ = server;
            var h = Hosts.Start();
            var music = h.OnClient(() => h.Capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>());
            string missing = server.BaseUrl + "/missing.mp3";
            h.OnClient(() => music.Start(missing));
            // A missing file sets LastError. Nothing plays and nothing is written to the cache.
            Assert.True(WaitFor(() => music.LastError != null));
            Assert.False(music.IsPlaybackActive);
            Assert.False(File.Exists(MusicCache.GetCachePathForUrl(missing)));

            h.OnClient(() => music.SetUserMuted(true));
            // While muted, Start returns false and makes no request: the missing file was asked
            // for once, the real track never.
            Assert.False(h.OnClient(() => music.Start(url)));
            Assert.Equal((1, 0), (server.Count("/missing.mp3"), server.Count(path)));
        }


        // ------------------------------------------------------------------ Harmony patches

        [Fact]
        public void ItemPatchesBlockQuestItemsFromGearSlotsBoostStatsOfEatenFoodAndDriveToolModesFromAttributes()
        {
            var h = Hosts.Start();
            float normal = h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed"));
            h.Execute("hold brinevan:sunberry 2");
            // A use held to 1.2 eats one of the two berries.
            h.Execute("use 512000 112 511990 1.2");
            Assert.Equal(1, h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.StackSize));
            // The eaten berry raises walk speed by 0.2 for a while; after 50 ticks it is back to
            // normal.
            Assert.Equal(normal + 0.2f, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);
            h.Execute("tick 50");
            Assert.Equal(normal, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);

            h.OnServer(() =>
            {
                var token = new ItemStack(h.Server.GetItem(new AssetLocation("brinevan:questtoken")));
                // An action item id marks the token as an action item. The head gear slot is built
                // with no inventory.
                token.Attributes.SetString(ItemAttributeUtils.ActionItemIdKey, "relic");
                var source = new DummySlot(token);
                var gearSlot = new ItemSlotCharacter("head", null);
                // Without the block flag, taking from the source gives the same answer as holding
                // it.
                Assert.True(gearSlot.CanTakeFrom(source) == gearSlot.CanHold(source));
                // With the equip block flag set, the gear slot refuses both to hold the token and
                // to take it.
                token.Attributes.SetBool(ItemAttributeUtils.BlockEquipKey, true);
                Assert.False(gearSlot.CanHold(source));
                Assert.False(gearSlot.CanTakeFrom(source));

                var config = CyterexItemModeConfig.Config;
                // The modes come from a string array under the configured attribute key.
                token.Attributes[config.ModesAttributeKey] = new StringArrayAttribute(new[] { "heal", "smite", "ward" });
                var collectible = token.Collectible;
                // Asking for mode 7 when there are only three modes reads back as 2, the last one.
                collectible.SetToolMode(source, h.Player, null, 7);
                Assert.Equal(2, collectible.GetToolMode(source, h.Player, null));
            });
        }

        [Fact]
        public void EntityPatchesNameQuestBossesFromTheLangFileAndHideTheirInfoText()
        {
            var h = Hosts.Start();
            var guardian = h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z));
            var wolf = h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z));
            // Both the name and the prefixed creature name come from the lang file.
            Assert.Equal("Duat Guardian", h.OnServer(() => guardian.GetName()));
            Assert.Equal("Duat Guardian", h.OnServer(() => guardian.GetPrefixAndCreatureName()));
            // The guardian's info text is hidden (empty), while the wolf's is not.
            Assert.Equal("", h.OnServer(() => guardian.GetInfoText()));
            Assert.NotEqual("", h.OnServer(() => wolf.GetInfoText()));
        }

        [Fact]
        public void PlayerDamagePatchReportsHitsOnlyToPlayersWhoTurnedDebuggingOn()
        {
            var h = Hosts.Start();
            var wolf = h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z));
            // The hit output and the next tick's output are joined, because the report may appear
            // in either.
            Assert.DoesNotContain("[damage]", h.Execute("hit " + wolf.EntityId) + h.Execute("tick 1"));
            try
            {
                // The admin radial menu's debug damage item turns it on.
                h.Execute("/gamemode creative");
                h.Execute("key brinevan:adminradial");
                // In creative mode, item 8 of the admin radial menu turns debug damage on for this
                // player.
                Assert.Contains("Debug damage enabled.", h.Execute("click item-8"));
                // The bare-handed hit on the wolf is reported as 0.5 of BluntAttack.
                Assert.Contains("[damage] Wolf took 0.5 (BluntAttack)", h.Execute("hit " + wolf.EntityId) + h.Execute("tick 1"));
            }
            finally { DebugDamageCommandHandler.EnabledPlayers.Clear(); }
        }

        [Fact]
        public void BlockPatchKeepsMultiblocksWholeInAnExplosion()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:duatstone " + AtText);
            h.OnServer(() =>
            {
                // A bare multiblock part built by hand, with its behaviour registered both as a
                // block behaviour and as a collectible behaviour.
                var part = new Block { Code = new AssetLocation("brinevan:bigstatue") };
                var behavior = new BlockBehaviorMultiblock(part);
                part.BlockBehaviors = new BlockBehavior[] { behavior };
                part.CollectibleBehaviors = new CollectibleBehavior[] { behavior };
                // Exploding the part at At must leave the stone that stands there.
                part.OnBlockExploded(h.Server, At, At, EnumBlastType.RockBlast, null);
            });
            Assert.Equal("brinevan:duatstone", h.OnServer(() => h.Server.GetBlock(At).Code.ToString()));
            // The stone's own explosion removes it, leaving block id 0.
            h.OnServer(() => h.Server.GetBlock(At).OnBlockExploded(h.Server, At, At, EnumBlastType.RockBlast, null));
            Assert.Equal(0, h.OnServer(() => h.Server.GetBlock(At).BlockId));
        }

        [Fact]
        public void DialoguePatchAnswersQuestAndReputationConditionsFromThePlayersQuests()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:wolfhunt");
            var talk = new DlgTalkComponent { Code = "ask", Owner = "npc" };
            h.OnServer(() =>
            {
                // Building the controller ties the talk component to this player, so its
                // conditions read that player's quests.
                new DialogueController(h.Sapi, h.Player.Entity, null, new DialogueComponent[] { talk });
                Assert.True(talk.IsConditionMet("questactive.brinevan:wolfhunt", null, false));
                // The quest is active, not completed.
                Assert.False(talk.IsConditionMet("questcompleted.brinevan:wolfhunt", null, false));
                // With the last argument true, the not-completed quest answers true.
                Assert.True(talk.IsConditionMet("questcompleted.brinevan:wolfhunt", null, true));
                // Reputation with the ferryman starts below 10.
                Assert.False(talk.IsConditionMet("reputation.npc.ferryman", "10", false));
            });
            h.Execute("/avq rep set Player1 ferryman 12");
            // A reputation of 12 meets the threshold of 10.
            Assert.True(h.OnServer(() => talk.IsConditionMet("reputation.npc.ferryman", "10", false)));
        }

        [Fact]
        public void DialogueAnswersThatHangOnAConditionAreColouredAndMenuJumpsStandOut()
        {
            var h = Hosts.Start();
            var links = h.OnClient(() =>
            {
                var answers = new DlgTalkComponent
                {
                    Code = "answers", Owner = "player",
                    Text = new[]
                    {
                        new DialogeTextElement { Value = "brinevan:quest-accept", JumpTo = "shop" },
                        new DialogeTextElement { Value = "brinevan:quest-complete", Conditions = new[] { new ConditionElement { Variable = "player.metguide", IsValue = "1", Invert = true } } },
                        new DialogeTextElement { Value = "brinevan:quest-select-title" },
                    }
                };
                // The answer "Accept" jumps to this component, whose trigger opens the shop.
                var shop = new DlgTalkComponent { Code = "shop", Owner = "npc", Trigger = "openshop" };
                var controller = new DialogueController(h.Capi, h.ClientPlayer.Entity, null, new DialogueComponent[] { answers, shop });
                RichTextComponentBase[] shown = null;
                // Only the first emitted batch of text is kept.
                controller.DialogueEmitted += c => shown ??= c;
                controller.ContinueExecute();
                return shown.OfType<LinkTextComponent>().ToArray();
            });
            Assert.Equal(new[] { "Accept", "Complete", "Quests" }, links.Select(l => l.DisplayText));
            // The answer that jumps to the shop is drawn in gold.
            Assert.Equal(new[] { 1.0, 0.85, 0.2, 1.0 }, links[0].Font.Color);
            // The answer that hangs on a condition is drawn in blue.
            Assert.Equal(new[] { 0.2, 0.7, 1.0, 1.0 }, links[1].Font.Color);
            // The plain answer is not drawn in blue.
            Assert.NotEqual(new[] { 0.2, 0.7, 1.0, 1.0 }, links[2].Font.Color);
        }

        [Fact]
        public void QuestGiversTalkInTheFrameworksDialogueWindowOtherNpcsInTheGamesOwn()
        {
            var h = Hosts.Start();
            var giver = h.Spawn("brinevan:questgiver", new Vec3d(X, Y, Z));
            var wolf = h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z + 2));
            // The tick gives the client its copies of both entities, which the dialogs are built
            // against.
            h.Execute("tick 1");
            GuiElement Scrollbar(Entity npc) => h.OnClient(() =>
            {
                var dlg = new GuiDialogueDialog(h.Capi, (EntityAgent)h.Client.GetEntityById(npc.EntityId));
                dlg.Compose();
                // Returns the "scrollbar" element if the composed dialog has one.
                return dlg.SingleComposer.GetElement("scrollbar");
            });
            Assert.IsType<ArcanumLib.Gui.Controls.ArcanumScrollbar>(Scrollbar(giver));
            // The giver's dialog uses the framework's scrollbar, while the wolf's dialog has no
            // element under that key.
            Assert.Null(Scrollbar(wolf));
        }

        // ------------------------------------------------------------------ altars

        [Fact]
        public void TemporalAltarOpensItsPanelTakesFuelFromThePanelAndShieldsPlayersInRange()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:altar-temporal " + AtText);
            Assert.Contains("[dialog opened] TemporalAltarGui", h.Execute("use " + AtText));
            h.Execute("hold brinevan:temporalgear 3");
            // 3 gears at 7 days each give 21 days.
            Assert.Contains("Added 3 fuel for 21 days", h.Execute("click Refuel"));
            var snapshot = ServerBe<BlockEntityAltarTemporal>(h).BuildSnapshot();
            Assert.True(snapshot.IsActive);
            Assert.Equal(21, snapshot.DaysRemaining, 3);
            // The gears leave the hand.
            Assert.True(h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.Empty));
            h.Execute("tick 60");
            // After 60 ticks, a player in range carries the temporal blocker flag.
            Assert.True(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("vsquest:temporalblocker")));
        }

        [Fact]
        public void TemporalAltarRefusesToStartEmptyOrFromAfarAndItsShieldLapsesWhenSwitchedOff()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:altar-temporal " + AtText);
            h.Execute("use " + AtText);
            // A reply may come on the next tick, so the tick's output is joined to the click's.
            Assert.Contains("The altar has no fuel.", h.Execute("click Activate") + h.Execute("tick 1"));
            Assert.Contains("You carry no fuel for this altar.", h.Execute("click Refuel") + h.Execute("tick 1"));

            h.Execute("hold brinevan:temporalgear 20");
            h.Execute("type fuelAmount 0");
            h.Execute("click Refuel");
            // Only part of the 20 gears is taken.
            h.Execute("tick 1");
            // 70 days at most, 7 a gear: ten gears fill it and the rest stay in the hand.
            Assert.Contains("0: brinevan:temporalgear x10", h.Execute("inv hotbar"));
            Assert.Contains("The altar is full (70 days).", h.Execute("click Refuel") + h.Execute("tick 1"));

            h.Execute("tick 60");
            Assert.True(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("vsquest:temporalblocker")));
            // Switched off, the altar announces it, and after 60 ticks the flag is gone.
            Assert.Contains("The altar is now inactive.", h.Execute("click Deactivate") + h.Execute("tick 60"));
            Assert.False(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("vsquest:temporalblocker")));

            // Teleporting 40 blocks east puts the player too far away to activate it.
            h.Execute("/tp " + (X + 40) + " " + Y + " " + Z);
            Assert.Contains("You are too far from the altar.", h.Execute("click Activate") + h.Execute("tick 1"));
        }

        [Fact]
        public void HealingAltarHealsAHurtPlayerInRangeUntilFullAndStopsWhenToggledOff()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:altar-healing " + AtText);
            // 20 hits take health from 20 to 10.
            Hurt(h, 20);
            h.Execute("tick 60");
            // 60 ticks heal once, by 2, to 12.
            Assert.Equal(12, Health(h));
            h.Execute("tick 400");
            // 400 more ticks heal up to 20 and no further.
            Assert.Equal(20, Health(h));

            // This use switches the altar off, which its status line reports as inactive.
            Assert.Contains("Healing altar: radius 8, heals 2, inactive", h.Execute("use " + AtText));
            Hurt(h, 20);
            h.Execute("tick 120");
            // Hurt back to 10, the player stays at 10 through 120 ticks because the altar no
            // longer heals.
            Assert.Equal(10, Health(h));
        }
    }
}
