/*
 * Runs one server pack's jobs end to end through the host's console: clicks on dialog elements and
 * screen positions, hotkeys, interactions, chat commands and ticks, then checks chat lines, dialog
 * open and close lines, entity attributes and block entity text. Start gives an admin host pumped
 * once. StartWith writes one mod config file into a fresh temporary data folder before the host
 * starts, so the mod reads it while loading. Run keeps only chat text, Owned finds the single live
 * entity an owner attribute ties to the player's uid, and Opened reads the one open dialog of a
 * type on the client thread. No two tests share a host.
 */
using System.Linq;
using ArcanumLib.Gui.Controls;
using CyterexServerMods.Core;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    /// <summary>More of 001's jobs: the bounty fund's retag dialog, the pet
    /// and mount admin commands and their client windows, the pet quest actions and promo reward, the duel, encounter and
    /// POI holograms, the karma character title and player models.</summary>
    public class Part001_ZenvonixJobsTests
    {
        static Host Start()
        {
            var h = Hosts.Start("admin");
            h.Pump();
            return h;
        }

        /// <summary>A host whose data folder holds the given mod config file.</summary>
        static Host StartWith(string configFile, string json)
        {
            // A new GUID per call gives each host its own folder, so no test sees another's config
            // or save.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "ModConfig"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "ModConfig", configFile), json);
            // Unlike Start, this host is not pumped before it is returned.
            return Host.Start(dataPath: dir);
        }

        /// <summary>
        /// Keeps only the chat lines and drops their seven-character prefix, so an empty string
        /// means the command told the player nothing.
        /// </summary>
        static string Run(Host h, string line) => string.Join("\n", h.Execute(line).Split('\n').Where(l => l.StartsWith("[chat] ")).Select(l => l.Substring(7)));

        /// <summary>
        /// Exactly one living entity must have the attribute set to the player's uid, otherwise
        /// Single throws.
        /// </summary>
        static Entity Owned(Host h, string attr) => h.Sapi.World.LoadedEntities.Values.Single(e => e.Alive && e.WatchedAttributes.GetString(attr) == "player1uid");

        /// <summary>
        /// The open dialogs are read on the client thread, and the call fails unless exactly one
        /// dialog of type T is open.
        /// </summary>
        static T Opened<T>(Host h) => h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<T>().Single());

        // ------------------------------------------------------------------ bounty board

        [Fact]
        public void AnAdminRetagsAFundedItemFromTheBoardsFundTab()
        {
            var h = Start();
            h.Execute("tick 25");
            var bounty = h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.ProceduralBounty.BountySystem>();
            // Five rusty gears go to the fund: the board's Fund tab, its donate button, the stack put into the fund window, donate.
            h.Execute("place zenvonix:bountyboard 5 100 5");
            h.Execute("hold game:gear-rusty 5");
            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            h.Execute("click tab-fund");
            h.Execute("click donateBtn");
            h.Execute("tick 2");
            h.Execute("inv");
            h.Execute("put 0");
            // Joining the output of the click and of the ticks after it finds the chat line
            // whether it came at once or a few ticks later, a pattern the tests below repeat.
            Assert.Contains("[chat] Donated to the bounty fund.", h.Execute("click donateBtn") + h.Execute("tick 2"));

            // On the board's Fund tab the admin clicks the funded item's card: the retag dialog opens.
            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            h.Execute("click tab-fund");
            // The card is hit by its screen position, 100 and 190, so a change to the card layout
            // breaks this click.
            Assert.Contains("[dialog opened] BountyFundRetagGui", h.Execute("click 100 190") + h.Execute("tick 2"));
            var board = Opened<zenvonix.Modules.Bounty.BountyBoardGui>(h);
            // The board's card list is a private field read by reflection, so renaming _cardList
            // breaks the test when it runs, not when it compiles.
            var cards = (VsQuest.Gui.Theme.GuiElementQuestCardList)typeof(zenvonix.Modules.Bounty.BountyBoardGui).GetField("_cardList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(board);
            var retag = Opened<zenvonix.Modules.Bounty.BountyFundRetagGui>(h);
            // The board hides its item icons while the retag dialog is open and shows them again
            // once the tag is applied.
            Assert.True(cards.HideItemIcons);
            var rarity = (Vintagestory.API.Client.GuiElementDropDown)retag.SingleComposer.GetElement("rarityDropdown");
            // Values[1] takes the second rarity tag on offer, whatever its name, so the test does
            // not rely on the tag list's contents.
            string tag = rarity.Values[1];
            h.Execute("click rarityDropdown " + tag);
            h.Execute("click applyBtn");
            h.Execute("tick 2");
            Assert.False(cards.HideItemIcons);
            // Read on the server against the lifecycle's state, the fund must hold exactly one
            // entry, the five rusty gears with the chosen tag.
            Assert.Equal(new[] { ("game:gear-rusty", 5, tag) }, h.OnServer(() => bounty.Fund.ListFundEntries(bounty.Lifecycle.State)).Select(e => (e.Code, e.Amount, e.RarityTag)));
        }

        // ------------------------------------------------------------------ pets

        [Fact]
        public void PetAdminCommandsListTheCatalogUnlockEveryPetAndLockOne()
        {
            var h = Start();
            // Each catalog line is a pet code followed by a bracket, and Contains matches both
            // lines as one substring, so they must stand next to each other in this order.
            Assert.Contains("[chat] pet-cat [cat/default, ground]\npet-cat-black [cat/black, ground]", h.Execute("/pet catalog"));
            Assert.Equal("Player not found or not online.", Run(h, "/pet unlockall Nobody"));
            // Unlocking everything announces only the cat, because pet-cat-black is a skin of the
            // cat and not a second pet, as the later tests show by equipping it as the cat.
            Assert.Equal("You unlocked a new pet: Cat\nPlayer1: every pet unlocked", Run(h, "/pet unlockall Player1"));
            Assert.Equal("Pet sounds off.", Run(h, "/pet sound off"));
            // Turning sounds off is stored as a watched attribute on the player's entity.
            Assert.True(h.Player.Entity.WatchedAttributes.GetBool("cyterexpet:soundoff"));
            Assert.Equal("Pet equipped.", Run(h, "/pet equip cat"));
            // Locking the equipped cat also removes its entity, so the list is empty again and no
            // live pet carries the player's uid.
            Assert.Equal("Player1: locked cat", Run(h, "/pet lock Player1 cat"));
            Assert.Equal("You have no pets yet.", Run(h, "/pet list"));
            Assert.DoesNotContain(h.Sapi.World.LoadedEntities.Values, e => e.Alive && e.WatchedAttributes.GetString("cyterexpet:owner") == "player1uid");
        }

        [Fact]
        public void FriendshipLevelUnlocksASkinWhoseRevealPlaysOnTheClient()
        {
            var h = Start();
            // The failure message lumps several causes together; here the cat is simply not
            // unlocked yet.
            Assert.Equal("Failed: pet 'cat' unknown/not unlocked for Player1, or level < 1", Run(h, "/pet level Player1 cat 2"));
            h.Execute("/pet unlock Player1 cat");
            // An amount of 0 is refused, since xp must be above 0.
            Assert.Equal("Unknown pet, not unlocked, or xp not above 0.", Run(h, "/pet petxp Player1 cat 0"));
            // Reaching level 2 unlocks the black skin, so within one tick the player is told and
            // the client opens the reveal window.
            string levelled = h.Execute("/pet level Player1 cat 2") + h.Execute("tick 1");
            Assert.Contains("[chat] Cat (Default) reached friendship level 2!", levelled);
            Assert.Contains("[chat] Player1: cat friendship level set to 2", levelled);
            Assert.Contains("[dialog opened] PetSkinRevealGui", levelled);
            // The reveal stays pending in the store until its reel has run.
            Assert.True(zenvonix.Modules.Pets.Gui.PetRevealStore.IsPending("cat", "black"));

            // The reel stops after about 4.75 s and the reveal counts as seen; the window closes 4.5 s later.
            string shown = h.Execute("tick 100");
            Assert.Contains("[chat] Cat (Default) has a new look: Black", shown);
            Assert.False(zenvonix.Modules.Pets.Gui.PetRevealStore.IsPending("cat", "black"));
            Assert.Contains("[dialog closed] PetSkinRevealGui", h.Execute("tick 95"));
            // 500 xp is accepted once the pet exists, and EndsWith lets level-up lines come before
            // the confirmation.
            Assert.EndsWith("Player1: cat gained 500 friendship", Run(h, "/pet petxp Player1 cat 500"));
            // The skin can be equipped under its full code, and the spawned entity then has that
            // code.
            Assert.Equal("Pet equipped.", Run(h, "/pet equip pet-cat-black"));
            Assert.Equal("zenvonix:pet-cat-black", Owned(h, "cyterexpet:owner").Code.ToString());
        }

        [Fact]
        public void AdminSkinUnlocksNeedAnUnlockedPetAndAKnownSkinAndShowNoReveal()
        {
            var h = Start();
            // The same message covers an unknown skin and a pet not unlocked; here it is the pet
            // that is missing.
            Assert.Equal("Unknown pet or skin, or the player has not unlocked the pet.", Run(h, "/pet unlockskin Player1 cat black"));
            h.Execute("/pet unlock Player1 cat");
            // Now the cat is unlocked but has no skin named white.
            Assert.Equal("Unknown pet or skin, or the player has not unlocked the pet.", Run(h, "/pet unlockskin Player1 cat white"));
            Assert.Equal("No such pet.", Run(h, "/pet unlockallskins Player1 dragon"));
            string granted = h.Execute("/pet unlockallskins Player1 cat") + h.Execute("tick 2");
            // The cat has a single skin besides its default, so the grant counts 1.
            Assert.Contains("[chat] Player1: 1 skins of cat unlocked", granted);
            Assert.DoesNotContain("PetSkinRevealGui", granted);
            // The grant is read back on the server thread through the pet service.
            Assert.True(h.OnServer(() => zenvonix.Modules.Pets.Server.PetService.Current.IsSkinUnlockedFor(h.Player, "cat", "black")));
        }

        [Fact]
        public void PetNamesOverTheLengthLimitOrOfAPetNotUnlockedAreRefused()
        {
            var h = Start();
            // A pet that is not unlocked gets the same refusal as a bad name.
            Assert.Equal("That name is not allowed.", Run(h, "/pet name cat Tom"));
            h.Execute("/pet unlock Player1 cat");
            // 25 characters are refused, told twice, and 24 are accepted, so the longest name
            // allowed is 24 characters.
            Assert.Equal("That name is not allowed.\nThat name is not allowed.", Run(h, "/pet name cat " + new string('x', 25)));
            Assert.Equal("Pet renamed.", Run(h, "/pet name cat " + new string('x', 24)));
        }

        [Fact]
        public void PetHotkeyOpensTheCommandWheelWhoseStayKeepsThePetInPlace()
        {
            var h = Start();
            h.Execute("key cyterexpetcommands");
            // Without an equipped pet the hotkey opens nothing.
            Assert.DoesNotContain(h.Capi.Gui.OpenedGuis, g => g is ArcanumLib.Gui.RadialMenu.RadialMenuGui);
            h.Execute("/pet unlock Player1 cat");
            h.Execute("/pet equip cat");
            h.Execute("tick 2");
            Assert.Contains("[dialog opened] RadialMenuGui", h.Execute("key cyterexpetcommands"));
            string shown = h.Execute("dialog");
            // Wheel items are named item-N by position, which the click on item-0 relies on.
            Assert.Contains("item-0 ArcanumButton \"Stay\"", shown);
            Assert.Contains("item-4 ArcanumButton \"Send home\"", shown);
            Assert.Contains("[chat] Cat (Default) stays here.", h.Execute("click item-0") + h.Execute("tick 2"));
            var pet = Owned(h, "cyterexpet:owner");
            Assert.Equal("stay", pet.GetBehavior<zenvonix.Modules.Pets.Entity.EntityBehaviorCosmeticPet>().Mode);

            // Ctrl+right-click on the pet opens the wheel too: on the client at once; the server's request to open it
            // finds it open and opens no second one.
            h.Execute("keys ctrl");
            Assert.Single(h.Execute("interact " + pet.EntityId).Split('\n'), l => l == "[dialog opened] RadialMenuGui");
            // keys with no argument releases ctrl again.
            h.Execute("keys");
            // With the pet staying, the first item now offers Follow where it offered Stay.
            Assert.Equal("Follow", Opened<ArcanumLib.Gui.RadialMenu.RadialMenuGui>(h).Items[0].Label);
        }

        [Fact]
        public void FeedingThePetTakesOneFishThenWaitsForTheCooldown()
        {
            var h = Start();
            h.Execute("/pet unlock Player1 cat");
            h.Execute("/pet equip cat");
            h.Execute("tick 2");
            long id = Owned(h, "cyterexpet:owner").EntityId;
            h.Execute("hold game:fish-raw 2");
            h.Execute("interact " + id);
            // One of the two fish is eaten.
            Assert.Contains("0: game:fish-raw x1", h.Execute("inv hotbar"));
            // The feed raised the pet's score from 50 to 58.
            Assert.Equal("*cat (default) 58", Run(h, "/pet list"));
            // A second feed at once is refused and the fish stays in the hand.
            Assert.Contains("[chat] Your pet is not hungry yet.", h.Execute("interact " + id) + h.Execute("tick 1"));
            Assert.Contains("0: game:fish-raw x1", h.Execute("inv hotbar"));

            // An empty hand (the fish put into the next hotbar slot) pets it instead.
            h.Execute("put 1");
            h.Execute("interact " + id);
            // Petting adds 1, taking the score from 58 to 59.
            Assert.Equal("*cat (default) 59", Run(h, "/pet list"));
        }

        [Fact]
        public void ProfileCosmeticsTabRenamesThePetAndSummonsTheMount()
        {
            var h = Start();
            h.Execute("/pet unlock Player1 cat");
            h.Execute("/pet equip cat");
            h.Execute("/mount unlock Player1 scorpion");
            h.Execute("tick 40");
            h.Execute("/profile");
            h.Execute("tick 2");
            // The last profile packet the client received must carry the cat and the scorpion in
            // its custom data.
            var packet = h.OnClient(() => h.Capi.ModLoader.GetModSystem<VsQuest.Gui.PlayerProfile.PlayerProfileNetworkHandler>().LastPacket);
            Assert.Contains("\"cat\"", packet.CustomData["pets"]);
            Assert.Contains("scorpion", packet.CustomData["mounts"]);

            // The sidebar's Cosmetics tab (drawn on the next frame), then the pet card's rename button and the mount slot's summon button.
            h.Execute("click 105 390");
            h.Execute("tick 2");
            Assert.Contains("[dialog opened] GuiDialogPetRename", h.Execute("click 640 230") + h.Execute("tick 1"));
            // The name goes into the dialog field named petname, and OK sends it.
            h.Execute("type petname Tom");
            h.Execute("click OK");
            h.Execute("tick 2");
            Assert.StartsWith("*cat \"Tom\"", Run(h, "/pet list"));

            // Summoning from the tab gives the same chat line as the summon command.
            Assert.Contains("[chat] Your mount has arrived.", h.Execute("click 640 520") + h.Execute("tick 2"));
        }

        [Fact]
        public void APromoCodeUnlocksAPetAndQuestActionsUnlockEquipAndSendItHome()
        {
            // One code with two pet rewards: the black cat, and a blank id that must give nothing
            // and only be logged, without spoiling the redeem.
            var h = StartWith("brinevan-promocodes.json", "{\"codes\": [{\"code\": \"KITTEN\", \"rewards\": [{\"type\": \"pet\", \"itemId\": \"pet-cat-black\"}, {\"type\": \"pet\", \"itemId\": \" \"}]}]}");
            int from = h.Output.Count;
            h.Execute("/promo");
            h.Execute("tick 1");
            h.Execute("type code KITTEN");
            h.Execute("click redeem");
            h.Execute("tick 2");
            string redeemed = h.OutputSince(from);
            Assert.Contains("[chat] You unlocked a new pet: Cat", redeemed);
            Assert.Contains("reward type 'pet' gave nothing", redeemed);
            // Redeeming the black skin unlocks the cat, which is still listed with its default
            // skin.
            Assert.Equal("cat (default) 50", Run(h, "/pet list"));

            // The quests zenvonix:petunlock, petequip and pethome run the pet actions as they are accepted.
            h.Execute("/pet lock Player1 cat");
            string listed = h.Execute("/avq quest start zenvonix:petunlock") + h.Execute("/pet list");
            Assert.Contains("[chat] You unlocked a new pet: Cat", listed);
            // The unlock action gives the cat back at 50, the starting score.
            Assert.Contains("[chat] cat (default) 50", listed);
            h.Execute("/avq quest start zenvonix:petequip");
            // The equip action spawns the black skin, which the promo granted and the lock left in
            // place.
            Assert.Equal("zenvonix:pet-cat-black", Owned(h, "cyterexpet:owner").Code.ToString());
            h.Execute("/avq quest start zenvonix:pethome");
            // Sent home, the cat stays unlocked and is now listed with the black skin it last
            // wore.
            Assert.Equal("cat (black) 50", Run(h, "/pet list"));
        }

        // ------------------------------------------------------------------ mounts

        [Fact]
        public void MountAdminCommandsHandOutSkinsAndTheUniqueSkinOnce()
        {
            var h = Start();
            Assert.Equal("Unknown mount", Run(h, "/mount unique wyvern"));
            Assert.Equal("Player does not own it", Run(h, "/mount lock Player1 scorpion"));
            // The unique flag grants the Gold skin, which the unique command then shows as held by
            // Player1.
            Assert.Equal("Unique mount skin: Gold\nYou unlocked a new mount: Scorpion\nPlayer1: scorpion unlocked", Run(h, "/mount unlock Player1 scorpion unique"));
            Assert.Equal("gold: Player1", Run(h, "/mount unique scorpion"));
            // Gold cannot be granted as an ordinary skin, and obsidian is granted once, then
            // refused as already owned.
            Assert.Equal("Unknown/unique/already owned skin, or the player has no such mount", Run(h, "/mount skin Player1 scorpion gold"));
            Assert.Equal("New mount skin: Obsidian\nok", Run(h, "/mount skin Player1 scorpion obsidian"));
            Assert.Equal("Unknown/unique/already owned skin, or the player has no such mount", Run(h, "/mount skin Player1 scorpion obsidian"));
            h.Execute("tick 40");
            h.Execute("/mount summon");
            // The summoned mount wears the unique Gold skin.
            Assert.Equal("zenvonix:mount-scorpion-gold", Owned(h, "cyterexmount:owner").Code.ToString());

            // Locking the mount removes its entity and frees the unique skin, which the dash
            // shows.
            Assert.Equal("ok", Run(h, "/mount lock Player1 scorpion"));
            Assert.DoesNotContain(h.Sapi.World.LoadedEntities.Values, e => e.Alive && e.WatchedAttributes.GetString("cyterexmount:owner") == "player1uid");
            Assert.Equal("gold: —", Run(h, "/mount unique scorpion"));
        }

        [Fact]
        public void JournalRadialEntrySummonsTheMountAndASneakClickOpensItsBag()
        {
            var h = Start();
            h.Execute("/mount unlock Player1 scorpion");
            h.Execute("tick 40");
            // The quest journal hotkey opens a radial wheel whose second item summons the mount.
            Assert.Contains("[dialog opened] RadialMenuGui", h.Execute("key " + VsQuest.QuestJournalHotkeyHandler.HotkeyCode));
            Assert.Contains("item-1 ArcanumButton \"Summon mount\"", h.Execute("dialog"));
            Assert.Contains("[chat] Your mount has arrived.", h.Execute("click item-1") + h.Execute("tick 2"));

            var mount = Owned(h, "cyterexmount:owner");
            // Holding shift while interacting opens the mount's bag instead of riding it.
            h.Execute("keys shift");
            Assert.Contains("[dialog opened] MountBagDialog", h.Execute("interact " + mount.EntityId) + h.Execute("tick 2"));
            h.Execute("keys");
            // The bag inventory on the client has an id built from the player's uid and holds six
            // slots.
            Assert.Equal(6, h.ClientPlayer.InventoryManager.GetInventory("cyterexmountbag-player1uid").Count);
        }

        [Fact]
        public void MountJumpsToItsConfiguredHeightWhileAPlayerJumpStaysPlain()
        {
            var h = Start();
            h.Execute("/mount unlock Player1 scorpion");
            h.Execute("tick 40");
            h.Execute("/mount summon");
            var mount = Owned(h, "cyterexmount:owner");
            // Runs the game's on-ground physics module once on the server, from rest on the ground
            // with jump held, and returns the upward motion it set.
            double Jump(Entity e) => h.OnServer(() =>
            {
                var controls = new EntityControls { Jump = true };
                e.OnGround = true;
                e.Pos.Motion.Set(0, 0, 0);
                new Vintagestory.GameContent.PModuleOnGround().DoApply(0.05f, e, e.Pos, controls);
                return e.Pos.Motion.Y;
            });
            // The base is the game's jump force divided by 60; the mount must get twice it and the
            // player exactly it, both to four decimals.
            double plain = Vintagestory.API.Config.GlobalConstants.BaseJumpForce / 60f;
            Assert.Equal(plain * 2, Jump(mount), 4);
            Assert.Equal(plain, Jump(h.Player.Entity), 4);
        }

        [Fact]
        public void ARiddenMountJumpsOnTheRidersJumpThenWaitsOutItsCooldown()
        {
            var h = Start();
            h.Execute("/mount unlock Player1 scorpion");
            h.Execute("tick 40");
            h.Execute("/mount summon");
            var mount = Owned(h, "cyterexmount:owner");
            // Interacting without shift seats the player on the mount.
            h.Execute("interact " + mount.EntityId);
            Assert.Same(mount, h.Player.Entity.MountedOn.Entity);
            double Jump()
            {
                // Each jump puts the mount at rest on the ground, holds the rider's jump for one
                // tick, then releases it and reads the mount's upward motion.
                h.OnServer(() => { mount.OnGround = true; mount.Pos.Motion.Set(0, 0, 0); h.Player.Entity.Controls.Jump = true; });
                h.Execute("tick 1");
                return h.OnServer(() => { h.Player.Entity.Controls.Jump = false; return mount.Pos.Motion.Y; });
            }
            // A ridden mount's first jump is twice the base force, as it is without a rider.
            Assert.Equal(Vintagestory.API.Config.GlobalConstants.BaseJumpForce / 60f * 2, Jump(), 4);
            h.Execute("tick 20");
            // 20 ticks after a jump the mount still will not jump; after 10 more it jumps again.
            Assert.Equal(0, Jump());
            h.Execute("tick 10");
            Assert.True(Jump() > 0);
        }

        // ------------------------------------------------------------------ holograms

        [Fact]
        public void DuelHologramRanksTheDuelistsByOpponentsBeaten()
        {
            var h = Start();
            h.Execute("tick 30");
            h.Execute("place zenvonix:holoduel 5 100 5");
            // The quest's two actions, the duel module's that 001 registers under the quest's ids, each tell the player one message as it is accepted.
            string Told()
            {
                // The quest is started, then completed so it can be started again; the text up to
                // the acceptance line must be exactly two chat lines, one for each action.
                string said = h.Execute("/avq quest start zenvonix:duelrecord") + h.Execute("tick 1");
                h.Execute("/avq quest complete zenvonix:duelrecord");
                said = said.Substring(0, said.IndexOf("[chat] Quest accepted"));
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(said, @"^\[chat\] ", System.Text.RegularExpressions.RegexOptions.Multiline).Count);
                return said;
            }
            string before = Told();
            // Join reads the new player's entity id from the line the join command prints.
            long Join(string name) => long.Parse(System.Text.RegularExpressions.Regex.Match(h.Execute("join " + name), @"joined as entity (\d+)").Groups[1].Value);
            long player2 = Join("Player2"), player3 = Join("Player3");
            // All three players answer /combat yes before any fight.
            foreach (var line in new[] { "/combat yes", "as Player2 /combat yes", "as Player3 /combat yes" }) h.Execute(line);
            // Three duels, each to the death: Player1 beats Player2 and Player3, then Player3 beats Player1. The ranking (opponents
            // beaten) is Player1, Player3, Player2, not the order in which they first fought.
            Hosts.Kill(h, player2);
            Hosts.Kill(h, player3);
            // Player3 hits Player1 until Player1 is dead, at most 200 times, checking on the
            // server before each hit.
            for (int i = 0; i < 200 && h.OnServer(() => h.Player.Entity.Alive); i++) h.Execute("as Player3 hit " + h.Player.Entity.EntityId);
            h.Execute("tick 2");
            var be = (zenvonix.Modules.Hologram.BlockEntityHologram)h.Server.GetBlockEntity(new BlockPos(5, 100, 5));
            // Wins over duels fought: Player1 won 2 of 3, 67%; Player3 1 of 2, 50%; Player2 0 of
            // 1, 0%.
            Assert.Equal("Duelists\n1. Player1 — 2 wins (67%)\n2. Player3 — 1 wins (50%)\n3. Player2 — 0 wins (0%)", be.Text);
            // They tell of the duels, the duelists in the hologram's order.
            string after = Told();
            // The text must differ from the one given before any duel took place.
            Assert.NotEqual(before, after);
            Assert.True(after.IndexOf("Player1") < after.IndexOf("Player3") && after.IndexOf("Player3") < after.IndexOf("Player2"), after);
            // The Discord bot pins the same duelists.
            var boards = CyterexServerMods.Modules.Discord.Bot.DiscordInfoSources.FetchAllAsync().Result;
            Assert.StartsWith("Player1", boards.Single(b => b.Title == "🤺 Duelists").Rows.First());
        }

        [Fact]
        public void PoiHologramDialogTiesTheHologramToAPoiWhoseModWritesItsText()
        {
            // The POI mod reads its POIs from its config.
            var h = StartWith("cyterexpoi.json", "{\"harbor\": \"Harbor\", \"mine\": \"Old mine\"}");
            h.Execute("place zenvonix:holopoi 5 100 5");
            // Using the block opens the hologram dialog, whose dropdown offers the config's POI
            // ids in file order.
            Assert.Contains("[dialog opened] GuiDialogHologram", h.Execute("use 5 100 5") + h.Execute("tick 2"));
            Assert.Contains("poiid ArcanumDropdown \"harbor | mine\"", h.Execute("dialog"));
            h.Execute("click poiid mine");
            h.Execute("click save");
            h.Execute("tick 2");
            // Saving stores the chosen id on the block entity, and the POI's display name from the
            // config becomes its text.
            var be = (zenvonix.Modules.Hologram.BlockEntityPoiHologram)h.Server.GetBlockEntity(new BlockPos(5, 100, 5));
            Assert.Equal("mine", be.PoiId);
            Assert.Equal("Old mine", be.Text);
        }

        [Fact]
        public void EncounterHologramListsEachPlayersFastestRunFromTheWebsite()
        {
            // A local web backend runs for the length of the test and is disposed at its end; the
            // config points the host at its base URL.
            using var backend = BrineVanWeb.WebBackend.Start();
            var h = StartWith("brinevan-db.json", "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            // A run of 004's wolfrun finished on the host (two waves of one wolf, 4 health), posted to the website within 30 s.
            foreach (var line in new[] { "/tp 512000.5 1 512000.5", "tick 2", "/avq encounter start wolfrun normal", "tick 2" }) h.Execute(line);
            for (int wave = 0; wave < 2; wave++)
            {
                // Each wave's single live wolf is found and killed, then 30 ticks give the run
                // time to move on.
                Hosts.Kill(h, h.OnServer(() => h.Sapi.World.LoadedEntities.Values.Single(e => e.Alive && e.Code.ToString() == "brinevan:wolf").EntityId));
                h.Execute("tick 30");
            }
            h.Execute("tick 600");
            // After 600 more ticks the loop waits up to 100 times 30 ms, about 3 s of real time,
            // for the backend to count a sync.
            for (int i = 0; i < 100 && backend.SyncCount == 0; i++) System.Threading.Thread.Sleep(30);
            h.Execute("place zenvonix:holoencounter-wolfrun 512003 1 512000");
            var be = (zenvonix.Modules.Hologram.BlockEntityHologram)h.Server.GetBlockEntity(new BlockPos(512003, 1, 512000));
            // The hologram fetches from the website in the background, so the test ticks and
            // sleeps up to 100 times until its text starts with Fastest.
            for (int i = 0; i < 100 && !be.Text.StartsWith("Fastest"); i++) { System.Threading.Thread.Sleep(30); h.Execute("tick 1"); }
            Assert.Equal("Fastest runs\n1. Player1 — 00:02.00", be.Text);
            // The Discord bot's pinned board of the same encounter reads the same runs.
            var board = CyterexServerMods.Modules.Discord.Bot.DiscordInfoSources.FetchAllAsync().Result.Single(b => b.Title == "⏱️ Fastest runs");
            // The hologram pads the minutes to two digits, 00:02.00, while the board shows
            // 0:02.00; both come from the same 2-second run.
            Assert.Equal(new[] { "Player1 — 0:02.00" }, board.Rows);
        }

        // ------------------------------------------------------------------ karma

        [Fact]
        public void CharacterDialogTitleCarriesThePlayersKarma()
        {
            var h = StartWith("cyterex-patches.json", "{\"EnableKarmaCharacterTitle\": true}");
            // Karma points are set directly on the manager taken from the mod's service registry.
            var karma = ModServices.Get<CyterexServerMods.Modules.Karma.KarmaManager>();
            // The character dialog's key (C) opens it, composed with the player's karma as the server sent it; the key again closes it.
            string Title(int points)
            {
                karma.SetPlayerKarmaPoints("player1uid", points);
                h.Execute("tick 2");
                Assert.Contains("[dialog opened] GuiDialogCharacter", h.Execute("key characterdialog"));
                string text = System.Text.RegularExpressions.Regex.Match(h.Execute("dialog"), "GuiElementDialogTitleBar \"([^\"]*)\"").Groups[1].Value;
                Assert.Contains("[dialog closed] GuiDialogCharacter", h.Execute("key characterdialog"));
                return text;
            }
            // 999 stays as it is, while 1500 and -2000 are shortened to 1.5k and -2k, keeping the
            // sign and dropping a trailing .0.
            Assert.EndsWith(" | Karma: 1.5k", Title(1500));
            Assert.EndsWith(" | Karma: 999", Title(999));
            Assert.EndsWith(" | Karma: -2k", Title(-2000));
        }

        [Fact]
        public void KarmaMilestonesGrantThePlayerModelsOnceEachOnJoin()
        {
            // 650 old karma imported by the quest; the karma module keeps it with the world's save.
            var h = StartWith("old_karma.json", "[{\"type\":\"table\",\"data\":[{\"player_uid\":\"player1uid\",\"player_name\":\"Player1\",\"karma\":\"650\"}]}]");
            // The data folder is kept so that two more hosts can start on the same save.
            string data = h.Sapi.DataBasePath;
            // PlayerModelLib's /player <name> enablePlayerModel <model> logs each grant; the join and the start of play each check the karma.
            string[] Granted(string log) => System.Text.RegularExpressions.Regex.Matches(log, "Player1 may now choose the model racialequality:(\\w+)").Select(m => m.Groups[1].Value).ToArray();
            // Importing the karma grants no model by itself.
            Assert.Empty(Granted(h.Execute("/avq quest start zenvonix:karmaimport") + h.Execute("tick 1")));
            // Started again on the same data folder, the player joins with the karma: the models come once.
            Assert.Equal(new[] { "human", "dwarf" }, Granted(Host.Start(dataPath: data).OutputSince(0)));
            Assert.Empty(Granted(Host.Start(dataPath: data).OutputSince(0)));
        }
    }
}
