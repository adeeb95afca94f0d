/*
 * Drives a started game host through typed commands and direct server or client calls, then checks
 * kill drops, boss music by URL, the altar's rolled modifier and the behaviour the patches change
 * in items, entities, input and dialogs. Each test starts its own host, through Hosts.Start or
 * through StartWithConfig when it needs a config file. h.Execute runs console-style commands and
 * ticks and returns their text output. h.OnServer and h.OnClient run a delegate on the matching
 * side, so game state is always read or changed on the side that owns it. The music helpers are
 * borrowed from Part004_WorldTests.
 */
using System;
using System.IO;
using System.Linq;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world jobs: kill drops, boss music by URL, temporary modifiers and the remaining Harmony patches.</summary>
    public class Part004_WorldJobsTests
    {
        /// <summary>
        /// Two blocks east of where the player stands, so spawned creatures and placed blocks are
        /// within reach. The world tests use the same spot.
        /// </summary>
        const int X = 512002, Y = 110, Z = 512000;

        /// <summary>
        /// Writes the JSON as the mod's config file into a fresh data folder before the host
        /// starts, so the host finds it when it loads. The folder is not removed afterwards.
        /// </summary>
        static Host StartWithConfig(string coreConfig)
        {
            // A new GUID per call keeps repeated or parallel tests from sharing a data folder or
            // reading each other's config.
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-config.json"), coreConfig);
            return Host.Start(dataPath: data);
        }

        // ------------------------------------------------------------------ kill drops

        static int[] DroppedTokens(Host h) => h.OnServer(() => h.Server.LoadedEntities.Values.OfType<EntityItem>()
            .Where(e => e.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Select(e => e.Itemstack.StackSize).ToArray());

        /// <summary>
        /// Ends the victim's life with a fall damage source, so the death has no player behind it.
        /// </summary>
        static void Fall(Host h, Entity victim) => h.OnServer(() => victim.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Fall }));

        [Fact]
        public void APlayersKillOfAMatchingCreatureDropsTheRulesItems()
        {
            var h = Hosts.Start();
            // Hosts.Kill has the player kill the guardian. The drop rule for this creature code
            // yields one item entity holding a stack of 2 tokens, which is why the expected array
            // is { 2 }.
            Hosts.Kill(h, h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z)).EntityId);
            Assert.Equal(new[] { 2 }, DroppedTokens(h));
        }

        [Fact]
        public void KillDropsNeedAPlayersKillAndAMatchingCode()
        {
            var h = Hosts.Start();
            // The right creature, but killed by a fall and not by a player.
            Fall(h, h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z)));
            // A player kill, but of a creature whose code the rule does not name. Since neither
            // death drops anything, the token list stays empty.
            Hosts.Kill(h, h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z)).EntityId);
            Assert.Empty(DroppedTokens(h));
        }

        // ------------------------------------------------------------------ boss music by URL

        [Fact]
        public void ABossNamedInTheUrlMapPlaysItsThemeFromTheUrlUntilTheSongStops()
        {
            // The station serves a newly named file, so the cache-file check below can only pass
            // if this test downloaded it.
            var (server, url, _) = Part004_WorldTests.MusicStation();
            // Disposing the station at the end of the test stops it.
            using var station = server;
            // The URL map keys the boss's entity code to the station's URL.
            var h = StartWithConfig("{ \"BossMusic\": { \"UrlMap\": { \"brinevan:duatguardian\": \"" + url + "\" } } }");
            var boss = h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z));
            // One tick lets the spawned boss reach the client before any packet about it is
            // broadcast.
            h.Execute("tick 1");
            var music = h.OnClient(() => h.Capi.ModLoader.GetModSystem<BossMusicUrlSystem>());
            // The payload is the game's own SongPacket, serialized, starting at zero seconds.
            byte[] song = SerializerUtil.Serialize(new SongPacket { SoundLocation = "music/boss", SecondsPassed = 0 });
            // The cast gives access to BroadcastEntityPacket, which sends the packet for the boss
            // to the clients.
            h.OnServer(() => ((Vintagestory.API.Server.IServerNetworkAPI)h.Sapi.Network).BroadcastEntityPacket(boss.EntityId, 201, song));
            h.Execute("tick 1");
            // The download and the start happen off the tick loop, so WaitFor polls instead of
            // asserting at once.
            Assert.True(Part004_WorldTests.WaitFor(() => music.IsPlaybackActive));
            Assert.Equal(url, music.CurrentKey);
            // A file at the cache path for this URL shows that the track was fetched and stored.
            Assert.True(File.Exists(MusicCache.GetCachePathForUrl(url)));

            // A second packet for the same boss with no payload. After one tick playback has ended
            // and the current key has been cleared.
            h.OnServer(() => ((Vintagestory.API.Server.IServerNetworkAPI)h.Sapi.Network).BroadcastEntityPacket(boss.EntityId, 202, null));
            h.Execute("tick 1");
            Assert.False(music.IsPlaybackActive);
            Assert.Null(music.CurrentKey);
        }

        // ------------------------------------------------------------------ temporary modifiers

        [Fact]
        public void AnAmbientAltarRollsItsModifierFromTheConfigAndAnnouncesTheRerollAfterItsInterval()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:encounterambient " + X + " " + Y + " " + Z);
            // During the first 40 ticks the reroll is not announced, even though the modifier has
            // already been rolled.
            Assert.DoesNotContain("The Duat stirs", h.Execute("tick 40"));
            // The altar rolls its modifier when it starts; the encounter module names it.
            Assert.Equal("brinevan:modifier-bloodmoon", h.OnServer(() => ((VsQuest.Systems.Interfaces.ICombatQuestModule)h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>()).GetActiveModifierNameKey()));

            // Moving the world clock on by 25 passes the altar's interval, so the next 40 ticks
            // carry the announcement with the modifier's name.
            h.Execute("/time add 25");
            Assert.Contains("The Duat stirs: Blood Moon", h.Execute("tick 40"));
        }

        [Fact]
        public void TheAltarsModifierMultipliesTheShardsItsBossQuestPays()
        {
            var h = Hosts.Start();
            // Start, complete, then forgive. Forgiving leaves the quest startable again, so the
            // same boss quest can be cleared twice in one test.
            void CompleteBossQuest()
            {
                h.Execute("/avq quest start brinevan:guardianhunt");
                h.Execute("/avq quest complete brinevan:guardianhunt");
                h.Execute("/avq quest forgive brinevan:guardianhunt");
            }
            // No altar, no modifier: 20 shards for the kill and 30 for the first clear.
            CompleteBossQuest();
            Assert.Contains("Currency 'duatshards' for Player1: 50", h.Execute("/avq cur get Player1 duatshards"));
            // Under the altar's blood moon the kill pays twice as many.
            h.Execute("place brinevan:encounterambient " + X + " " + Y + " " + Z);
            // The ticks let the newly placed altar start and roll its modifier before the second
            // clear.
            h.Execute("tick 40");
            CompleteBossQuest();
            // 50 plus a doubled kill of 2 × 20 = 40 gives 90. A rise of exactly 40 also shows that
            // the first-clear 30 is not paid a second time.
            Assert.Contains("Currency 'duatshards' for Player1: 90", h.Execute("/avq cur get Player1 duatshards"));
        }

        // ------------------------------------------------------------------ Harmony patches

        static ItemStack Token(Host h) => new ItemStack(h.Server.GetItem(new AssetLocation("brinevan:questtoken")));

        [Fact]
        public void ItemNamePatchNamesActionItemsAndQuestItemsInItalics()
        {
            var h = Hosts.Start();
            // A token with neither an action id nor a quest name keeps its plain name in the
            // tooltip.
            h.Execute("hold brinevan:questtoken");
            h.Execute("inv hotbar");
            Assert.Contains("[tooltip] Quest token", h.Execute("hover 0"));
            // An action item from the warden's shop.
            h.Execute("spawn brinevan:shopkeeper 512002 110 512002");
            h.Execute("/avq cur add Player1 gold 1");
            h.Execute("/avq quest start brinevan:shopvisit");
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("click confirm-buy");
            // Escape closes the shop, so the hotbar listing and the hover act on the inventory
            // again. The bought helm lands in slot 1.
            h.Execute("key escape");
            h.Execute("inv hotbar");
            Assert.Contains("[tooltip] <i>Warden's helm</i>", h.Execute("hover 1"));
            // A stack named after its quest: no quest of the part's assets names its rewards so.
            h.OnServer(() =>
            {
                var token = Token(h);
                // The quest name attribute replaces the item's own name, and the result is wrapped
                // in italic tags.
                token.Attributes.SetString("brinevan:questName", "Wolf hunt");
                Assert.Equal("<i>Wolf hunt</i>", token.Collectible.GetHeldItemName(token));
            });
        }

        [Fact]
        public void AShieldThatBreaksAtZeroStaysInTheHandMarkedBroken()
        {
            var h = Hosts.Start();
            h.Execute("hold brinevan:wardenshield");
            var info = h.OnServer(() =>
            {
                var slot = h.Player.InventoryManager.ActiveHotbarSlot;
                // Damages the held shield by 5. Afterwards the stack is still in the slot, at zero
                // durability and marked broken, rather than being destroyed.
                slot.Itemstack.Collectible.DamageItem(h.Server, h.Player.Entity, slot, 5, true);
                Assert.False(slot.Empty);
                Assert.Equal(0, slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack));
                Assert.True(ItemAttributeUtils.IsBroken(slot.Itemstack));
                // The held-item info is built on the server and returned, so the text check runs
                // outside the server call.
                var dsc = new System.Text.StringBuilder();
                slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, h.Server, false);
                return dsc.ToString();
            });
            Assert.Contains("Broken", info);
        }

        [Fact]
        public void RightClickingAGearPouchSlotWithAnEmptyHandTakesOnePieceOut()
        {
            var h = Hosts.Start();
            h.Execute("hold brinevan:gearpouch");
            h.OnServer(() =>
            {
                var pouchSlot = h.Player.InventoryManager.ActiveHotbarSlot;
                // The pouch's stored count is set directly through its attribute key, to 3 pieces.
                pouchSlot.Itemstack.Attributes.SetInt(ItemGearPouch.CountKey, 3);
                // An empty DummySlot stands in for the hand that right-clicks the pouch slot.
                var hand = new DummySlot();
                var op = new ItemStackMoveOperation(h.Server, EnumMouseButton.Right, 0, EnumMergePriority.AutoMerge);
                // One right click moves exactly one piece: the hand ends up holding 1 and the
                // count drops from 3 to 2.
                pouchSlot.ActivateSlotRightClick(hand, ref op);
                Assert.Equal(1, op.MovedQuantity);
                Assert.Equal(1, hand.StackSize);
                Assert.Equal(2, ItemGearPouch.GetCount(pouchSlot.Itemstack));
            });
        }

        [Fact]
        public void QuestGiversNameTagComesFromTheLangFileOnTheClient()
        {
            var h = Hosts.Start();
            var giver = h.Spawn("brinevan:questgiver", new Vec3d(X, Y, Z));
            // The tick gives the client its copy of the entity. The client's name tag shows the
            // lang-file name while the server's copy has none.
            h.Execute("tick 1");
            Assert.Equal("Ferryman", h.OnClient(() => h.Client.GetEntityById(giver.EntityId).GetBehavior<EntityBehaviorNameTag>().DisplayName));
            Assert.Null(h.OnServer(() => giver.GetBehavior<EntityBehaviorNameTag>().DisplayName));
        }

        [Fact]
        public void SneakPlacingAnItemBlockedFromGroundStorageIsRefused()
        {
            var h = Hosts.Start();
            h.OnServer(() =>
            {
                var token = Token(h);
                // A ground-storable behaviour built over the token's collectible. The block
                // selection needs nothing but a position.
                var storable = new CollectibleBehaviorGroundStorable(token.Collectible);
                var sel = new BlockSelection { Position = new BlockPos(X, Y, Z) };
                EnumHandHandling Try()
                {
                    // Both outputs start at their do-nothing defaults, so any change comes from
                    // Interact.
                    EnumHandHandling hand = EnumHandHandling.NotHandled; EnumHandling handling = EnumHandling.PassThrough;
                    storable.Interact(new DummySlot(token), h.Player.Entity, sel, null, true, ref hand, ref handling);
                    return hand;
                }
                h.Player.Entity.Controls.ShiftKey = true;
                // While sneaking, a plain token is not refused.
                Assert.Equal(EnumHandHandling.NotHandled, Try());
                // With both an action item id and the ground-storage block flag set, the same
                // sneak placement is refused with PreventDefault.
                token.Attributes.SetString(ItemAttributeUtils.ActionItemIdKey, "brinevan:wardentoken");
                token.Attributes.SetBool(ItemAttributeUtils.BlockGroundStorageKey, true);
                Assert.Equal(EnumHandHandling.PreventDefault, Try());
                h.Player.Entity.Controls.ShiftKey = false;
                // Without sneaking, the flagged token is no longer refused.
                Assert.Equal(EnumHandHandling.NotHandled, Try());
            });
        }

        [Fact]
        public void APlayerBarredFromItemsHasTheMouseButtonsReleasedEachTick()
        {
            var h = Hosts.Start();
            // The flag a boss sets on the server, as the client's copy of the player's watched attributes holds it.
            void Bar(bool barred) => h.OnClient(() => h.ClientPlayer.Entity.WatchedAttributes.SetBool("brinevan:canuseitems", !barred));
            // Presses the right mouse button on the client, runs one tick, then reads whether the
            // button is still down.
            bool PressedAfterATick()
            {
                h.OnClient(() => h.ClientPlayer.Entity.Controls.Flags[(int)EnumEntityAction.RightMouseDown] = true);
                h.Execute("tick 1");
                return h.OnClient(() => h.ClientPlayer.Entity.Controls.Flags[(int)EnumEntityAction.RightMouseDown]);
            }
            Bar(true);
            // While barred, the press is released within that tick. Once allowed again, the press
            // survives the tick.
            Assert.False(PressedAfterATick());
            Bar(false);
            Assert.True(PressedAfterATick());
        }

        /// <summary>
        /// Asks the server's achievement system whether this player has the given achievement id.
        /// </summary>
        static bool Unlocked(Host h, string id) => h.OnServer(() => h.Sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>().IsUnlocked(h.Player, id));

        [Fact]
        public void FullyRepairingATranslocatorCountsForTheInteractAchievement()
        {
            var h = Hosts.Start();
            // The block entity is built by hand, with its API and position set directly, instead
            // of being placed in the world.
            var translocator = new BlockEntityStaticTranslocator { Api = h.Sapi, Pos = new BlockPos(X, Y, Z) };
            // Runs one repair fewer than RepairSteps. With 3 steps, for example, only steps 1 and
            // 2 run, so the repair is not yet complete.
            for (int step = 1; step < BlockEntityStaticTranslocator.RepairSteps; step++) h.OnServer(() => translocator.DoRepair(h.Player));
            Assert.False(Unlocked(h, "brinevan:gatekeeper"));
            // The final repair completes it and unlocks the achievement.
            h.OnServer(() => translocator.DoRepair(h.Player));
            Assert.True(Unlocked(h, "brinevan:gatekeeper"));
        }

        [Fact]
        public void FinishingADrinkOfSomethingIntoxicatingCountsForTheDrinkAchievement()
        {
            var h = Hosts.Start();
            h.Execute("hold brinevan:duatwine 2");
            // A use that ends at 0.5 stops before the drink is finished, so nothing unlocks.
            h.Execute("use 512000 112 511990 0.5");
            Assert.False(Unlocked(h, "brinevan:toast"));
            // At 1.2 one of the two drinks is finished, and that unlocks the achievement.
            h.Execute("use 512000 112 511990 1.2");
            Assert.True(Unlocked(h, "brinevan:toast"));
        }

        [Fact]
        public void TheCooldownPlaceholderCannotBeUsed()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:cooldownplaceholder " + X + " " + Y + " " + Z);
            // Interacting returns false. Breaking the block still works, leaving block id 0 at the
            // spot.
            Assert.False(h.OnServer(() => h.Server.GetBlock(new BlockPos(X, Y, Z)).OnBlockInteractStart(h.Server, h.Player, new BlockSelection { Position = new BlockPos(X, Y, Z) })));
            h.Execute("break " + X + " " + Y + " " + Z);
            Assert.Equal(0, h.OnServer(() => h.Server.GetBlock(new BlockPos(X, Y, Z)).BlockId));
        }

        [Fact]
        public void ContainersOfTheMakersDomainsShowTheirTranslatedTitle()
        {
            var h = Hosts.Start();
            string TitleShown(string blockCode) => h.OnClient(() =>
            {
                // A client-side container built by hand, with a chosen block code and a title lang
                // code.
                var chest = new BlockEntityGenericTypedContainer { Api = h.Capi, Block = new Block { Code = new AssetLocation(blockCode) }, dialogTitleLangCode = "brinevan:wardenchest-title" };
                var data = new MemoryStream();
                var writer = new BinaryWriter(data);
                // The packet body, written with BinaryWriter: a string, a default title string and
                // an int. OnReceivedServerPacket reads the title from it.
                writer.Write("1"); writer.Write("chestcontents"); writer.Write(7);
                chest.OnReceivedServerPacket(5000, data.ToArray());
                return chest.ReceivedDialogTitle;
            });
            // The block in the listed domain shows the translated lang title, while a game chest
            // keeps the title the packet carried.
            Assert.Equal("Warden's chest", TitleShown("cyterexvaults:vault"));
            Assert.Equal("chestcontents", TitleShown("game:chest"));
        }

        [Fact]
        public void SneakInteractingAnotherPlayerOpensTheirProfile()
        {
            var h = Hosts.Start();
            // Takes the second player's entity id from the join output.
            string other = System.Text.RegularExpressions.Regex.Match(h.Execute("join Player2"), @"joined as entity (\d+)").Groups[1].Value;
            h.Execute("tick 1");
            Assert.DoesNotContain("[dialog opened] PlayerProfileGui", h.Execute("interact " + other));
            h.Execute("keys shift");
            // Only with shift held does interacting with the other player open the profile dialog.
            Assert.Contains("[dialog opened] PlayerProfileGui", h.Execute("interact " + other));
            // The dialog that opens is marked as viewing someone else's profile.
            Assert.True(h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<VsQuest.Gui.PlayerProfile.PlayerProfileGui>().Single().IsViewingOtherProfile));
        }

        [Fact]
        public void APlayerBarredFromJumpingAndSneakingHasThoseInputsDroppedByThePhysics()
        {
            var h = Hosts.Start();
            var (jump, sneak) = h.OnClient(() =>
            {
                var player = h.ClientPlayer.Entity;
                // Both bars are written to the client copy's watched attributes, which the physics
                // step reads.
                player.WatchedAttributes.SetBool("brinevan:canjump", false);
                player.WatchedAttributes.SetBool("brinevan:canshift", false);
                player.Controls.Jump = player.Controls.Sneak = true;
                // One 0.05-second step of a fresh controlled-physics behaviour clears both pressed
                // inputs.
                new EntityBehaviorControlledPhysics(player).MotionAndCollision(player.Pos, player.Controls, 0.05f);
                return (player.Controls.Jump, player.Controls.Sneak);
            });
            Assert.False(jump);
            Assert.False(sneak);
        }

        // ------------------------------------------------------------------ items

        [Fact]
        public void AHeldCursedBowSlowsThePlayerLikeAnyHeldDebuff()
        {
            var h = Hosts.Start();
            float normal = h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed"));
            h.Execute("hold brinevan:cursedbow");
            h.Execute("tick 2");
            // Two ticks after the bow is taken in hand, walk speed is 0.2 lower, compared to 3
            // decimal places.
            Assert.Equal(normal - 0.2f, h.OnServer(() => h.Player.Entity.Stats.GetBlended("walkspeed")), 3);
        }
    }
}
