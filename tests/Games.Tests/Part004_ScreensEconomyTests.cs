/*
 * Drives the quest mod's screens and economy through a scripted host. Each test starts its own
 * host, types console-style lines (commands, ticks, clicks, key presses) through Execute, and
 * checks both the text the host echoes and the state read on the server or client thread through
 * OnServer and OnClient. Some tests write JSON into a fresh temporary data folder before the host
 * starts, so the mod loads a tailored shop or set of promo codes. The ticks placed after commands
 * matter: they let server packets reach the client before an assertion reads client-side copies.
 */
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using VsQuest;
using VsQuest.Achievements;
using VsQuest.Gui.Journal;
using VsQuest.Gui.Overlays;
using VsQuest.Gui.PlayerProfile;
using VsQuest.Systems.Titles;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest screens and economy jobs: rune awakening and its case, status and blind overlays, achievement notifications and admin commands, case counters.</summary>
    public class Part004_ScreensEconomyTests
    {
        /// <summary>
        /// Runs on the client thread and returns the first open dialog of type T, or null when none
        /// is open, so callers use it right after the line that opens the dialog.
        /// </summary>
        static T Open<T>(Host h) where T : GuiDialog => h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<T>().FirstOrDefault());

        [Fact]
        public void RuneAwakeningOpensFromItsActionAndItsCaseSpendsTheCurrencyForTheReward()
        {
            var h = Hosts.Start();
            var runes = h.Sapi.ModLoader.GetModSystem<RuneSystem>();
            // The core has to be unlocked before it can hold currency; the two units awarded next
            // are all spent by one case, as the balance of 0 checked later shows.
            h.Execute("/avq rune unlock ashen-core");
            h.Execute("/avq rune currency ashen-core 2");
            // The quest brinevan:runevisit runs the action as it is accepted.
            Assert.Contains("[dialog opened] RuneAwakeningMenuGui", h.Execute("/avq quest start brinevan:runevisit") + h.Execute("tick 1"));
            // The click goes to the case window the menu opened, and the two ticks let the server
            // roll the reward and send the new state back.
            h.Execute("click open-case-btn");
            h.Execute("tick 2");
            Assert.True(h.OnServer(() => runes.GetPlayerState(h.Player).Unlocked.IsOwned("ember-shard")));
            Assert.Equal(0, h.OnServer(() => runes.GetPlayerState(h.Player).Unlocked.GetCurrency("ashen-core")));
            // The reward is also checked on the client's copy of the rune state, so the result has
            // to be synced and not only stored on the server.
            Assert.True(h.OnClient(() => h.Capi.ModLoader.GetModSystem<RuneSystem>().ClientState.Unlocked.IsOwned("ember-shard")));
        }

        [Fact]
        public void TheRuneCaseLevelsARewardShardThePlayerAlreadyOwns()
        {
            var h = Hosts.Start();
            var runes = h.Sapi.ModLoader.GetModSystem<RuneSystem>();
            h.Execute("/avq rune unlock ashen-core");
            h.Execute("/avq rune unlock ember-shard");
            h.Execute("/avq rune currency ashen-core 2");
            h.Execute("/avq quest start brinevan:runevisit");
            h.Execute("tick 1");
            h.Execute("click open-case-btn");
            h.Execute("tick 2");
            // With ember-shard already owned, the case's reward raises its level to 2 instead of
            // adding it again, and the two currency units are still spent down to 0.
            Assert.Equal((2, 0), h.OnServer(() => (runes.GetPlayerState(h.Player).GetLevel("ember-shard"), runes.GetPlayerState(h.Player).Unlocked.GetCurrency("ashen-core"))));
        }

        [Fact]
        public void ClosingTheRuneCaseWindowDuringItsSpinReleasesItsTickSoundAndEvents()
        {
            var h = Hosts.Start();
            h.Execute("/avq rune unlock ashen-core");
            h.Execute("/avq rune currency ashen-core 2");
            // The ticks let the unlock and the currency reach the client before the window is
            // built from the client's rune system.
            h.Execute("tick 2");
            var runes = h.OnClient(() => h.Capi.ModLoader.GetModSystem<RuneSystem>());
            // The window is built directly instead of through the awakening menu, so the test
            // holds the very instance whose private fields it reads.
            var gui = h.OnClient(() => new VsQuest.Gui.Runes.RuneCaseGui(h.Capi, runes, "ashen-core"));
            h.OnClient(() => gui.TryOpen());
            // Reads a non-public instance field by reflection on the client thread; a renamed
            // field makes GetField return null and GetValue throw, so renaming tickId, loopSound
            // or ClientCaseResultReceived breaks this test.
            object Field(object on, string name) => h.OnClient(() => on.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(on));
            h.Execute("click Open");
            // After the click the spin has registered a tick listener (a non-zero id) and holds a
            // looping sound.
            Assert.NotEqual(0L, (long)Field(gui, "tickId"));
            Assert.NotNull(Field(gui, "loopSound"));
            // The window is closed while the case still spins (one second).
            Assert.Contains("[dialog closed] RuneCaseGui", h.Execute("key escape"));
            Assert.Equal(0L, (long)Field(gui, "tickId"));
            Assert.Null(Field(gui, "loopSound"));
            // A null delegate means the event has no subscribers left, which the ?? branch turns
            // into an empty list so the check still passes.
            var handlers = (System.Delegate)Field(runes, "ClientCaseResultReceived");
            Assert.DoesNotContain(gui, handlers?.GetInvocationList().Select(d => d.Target) ?? Enumerable.Empty<object>());
        }

        [Fact]
        public void HeldDebuffShowsInTheStatusEffectHudUntilItLapses()
        {
            var h = Hosts.Start();
            h.Execute("hold brinevan:cursedidol");
            // Holding the idol applies its debuff within 20 ticks, and the HUD opens as soon as
            // any status effect is shown.
            Assert.Contains("[dialog opened] StatusEffectHud", h.Execute("tick 20"));
            // Opening the backpack and putting the stack there takes the idol out of the hand, so
            // the debuff is no longer renewed and runs out within the 80 ticks that follow.
            h.Execute("inv backpack");
            h.Execute("put 0");
            Assert.Contains("[dialog closed] StatusEffectHud", h.Execute("tick 80"));
        }

        [Fact]
        public void BlindedPlayerGetsTheBlindOverlayUntilTheFlagClears()
        {
            var h = Hosts.Start();
            // The flag a boss's blind sets on the player's watched attributes on the server.
            void Blind(bool on) => h.OnServer(() => { h.Player.Entity.WatchedAttributes.SetBool("brinevan:blinded", on); h.Player.Entity.WatchedAttributes.MarkPathDirty("brinevan:blinded"); });
            Blind(true);
            Assert.Contains("[dialog opened] BlindScreenOverlay", h.Execute("tick 10"));
            Blind(false);
            Assert.Contains("[dialog closed] BlindScreenOverlay", h.Execute("tick 20"));
        }

        [Fact]
        public void AnUnlockedAchievementShowsItsNotificationOnTheClient()
        {
            var h = Hosts.Start();
            // Called on the type itself, so this shown-state is not reset by starting a new host
            // and has to be cleared by hand.
            NotificationOverlay.ResetAllShown();
            h.Execute("/avq ach unlock brinevan:firstwarden");
            // Two ticks are enough for the unlock to be sent and the overlay to open on the
            // client.
            Assert.Contains("[dialog opened] NotificationOverlay", h.Execute("tick 2"));
            // The client's copy: the catalog sent on join and the unlock with its points.
            var client = h.Capi.ModLoader.GetModSystem<AchievementSystem>();
            // The catalog check uses an achievement that was never unlocked, which proves the
            // whole catalog arrived and not only the unlocked entry.
            Assert.True(h.OnClient(() => client.ClientCatalog.ContainsKey("brinevan:timekeeper") && client.ClientUnlocked["brinevan:firstwarden"] && client.ClientPoints > 0));
        }

        [Fact]
        public void AchUnlockAndOpenAndSealCommandsAnswer()
        {
            var h = Hosts.Start();
            // The same unlock command answers differently for a new unlock, a repeat and an
            // unknown id, and none of them throws.
            Assert.Contains("Achievement 'brinevan:firstwarden' unlocked for Player1.", h.Execute("/avq ach unlock brinevan:firstwarden"));
            Assert.Contains("already unlocked", h.Execute("/avq ach unlock brinevan:firstwarden"));
            Assert.Contains("Achievement 'nope' not found", h.Execute("/avq ach unlock nope"));
            // The command output and the next tick's output are joined, since the dialog may open
            // on either one.
            Assert.Contains("[dialog opened] PlayerProfileGui", h.Execute("/avq ach open") + h.Execute("tick 2"));

            // The list line shows the seal's id, its name, how many achievements it needs and the
            // title it grants, which is why completing it unlocks veteran.
            Assert.Contains("brinevan:wardenseal — Warden seal (1 ach) → veteran", h.Execute("/avq seal list"));
            Assert.Contains("Seal 'brinevan:wardenseal' completed for Player1.", h.Execute("/avq seal complete brinevan:wardenseal"));
            Assert.True(h.OnServer(() => h.Sapi.ModLoader.GetModSystem<TitleSystem>().IsUnlocked(h.Player, "veteran")));
            Assert.Contains("Seal 'nope' not found", h.Execute("/avq seal complete nope"));
            // After the one seal is completed by hand, completeall still answers for the whole
            // set.
            Assert.Contains("All seals completed for Player1.", h.Execute("/avq seal completeall"));
        }

        [Fact]
        public void EachOpenedShopCaseCountsTowardsItsProgressionBonus()
        {
            // A content mod gives the warden shop progression settings: each opened case moves the next one's chances from worn to fine.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            // The shop file sits under Mods/<mod>/assets/<domain>/config/shops, where the host
            // picks it up as a content mod when it starts on this data folder.
            string shops = System.IO.Path.Combine(data, "Mods", "casebonus", "assets", "casebonus", "config", "shops");
            System.IO.Directory.CreateDirectory(shops);
            // Tier 1 starts with all weight on worn, so the first case is worn for sure; the case
            // costs 5 gold and holds only the quest token, whose quality is the only thing that
            // changes.
            System.IO.File.WriteAllText(System.IO.Path.Combine(shops, "warden.json"), "{\"shops\": [{\"shopId\": \"brinevan:warden\", \"currency\": \"gold\", \"cases\": {\"qualityIds\": [\"worn\", \"fine\", \"masterwork\"], "
                + "\"qualityWeights\": {\"1\": [100, 0, 0]}, \"progression\": {\"1\": {\"perOpen\": [0, 100, 0], \"cap\": [0, 100, 0]}}}, "
                + "\"items\": [{\"itemCode\": \"case:warden\", \"nameKey\": \"brinevan:case-warden\", \"cost\": 5, \"caseTier\": 1, \"casePool\": [\"brinevan:wardentoken\"]}]}]}");
            var h = Host.Start(data);
            h.Spawn("brinevan:shopkeeper", h.Player.Entity.Pos.XYZ.Add(2, 0, 2));
            // Ten gold pays for exactly two cases at a cost of 5 each, one for each OpenCase call.
            h.Execute("/avq cur add Player1 gold 10");
            // Each purchase forgives the shop-visit quest and starts it again, so the quest can be
            // restarted every time, then buys and confirms; 320 ticks let the case finish, and all
            // echoed lines are joined for the search.
            string OpenCase() => string.Join("\n", new[] { "/avq quest forgive brinevan:shopvisit", "/avq quest start brinevan:shopvisit", "click buy-case:warden", "click confirm-buy", "tick 320" }.Select(h.Execute));
            Assert.Contains("Quest token [WORN]", OpenCase());
            Assert.Contains("Quest token [FINE]", OpenCase());
        }

        /// <summary>The code typed into the window /promo opens and redeemed; the window's elements after the answer.</summary>
        static string Redeem(Host h, string code)
        {
            h.Execute("/promo");
            h.Execute("tick 1");
            h.Execute("type code " + code);
            // The code is typed into the window's text field before the button sends it to the
            // server.
            h.Execute("click redeem");
            // One tick lets the server's answer reach the window before its elements are dumped.
            h.Execute("tick 1");
            return h.Execute("dialog");
        }

        /// <summary>A host whose ModConfig/brinevan-promocodes.json holds the codes given (JSON).</summary>
        internal static Host WithPromoCodes(string json)
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "ModConfig"));
            // The file name comes from PromoCodeSystem.ConfigFile, and it is written before
            // Host.Start so the codes already exist when the system loads its config.
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "ModConfig", PromoCodeSystem.ConfigFile), json);
            return Host.Start(dataPath: data);
        }

        [Fact]
        public void RedeemingAPromoCodeGivesItsItemAndQuestRewardsOncePerPlayer()
        {
            var h = WithPromoCodes("{ \"codes\": [ { \"code\": \"SPRING\", \"rewards\": [ { \"type\": \"item\", \"itemCode\": \"brinevan:questtoken\", \"amount\": 3 }, { \"type\": \"quest\", \"questId\": \"brinevan:errand\" } ] } ] }");
            // /promo opens the window (the server's ShowPromoCodeGuiMessage), which sends the code typed.
            Assert.Contains("[dialog opened] PromoCodeGui", h.Execute("/promo") + h.Execute("tick 1"));
            // The code is typed in lower case and still redeems the code stored as SPRING, so
            // matching ignores case.
            Assert.Contains("\"Code SPRING redeemed.\"", Redeem(h, "spring"));
            // Inventories may appear under more than one key, so both the inventories and their
            // slots are made distinct before the three quest tokens are summed.
            Assert.Equal(3, h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
                .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize)));
            Assert.Contains("brinevan:errand", h.Execute("/avq quest check"));
            // A second redeem by the same player is refused even though the code has no maxUses.
            Assert.Contains("You have already redeemed this code.", Redeem(h, "SPRING"));
        }

        [Fact]
        public void PromoCodesHonourTheirConditionsAndWrongCodesLeadToALockout()
        {
            var h = WithPromoCodes("{ \"settings\": { \"lockoutThreshold\": 4 }, \"codes\": [ { \"code\": \"VETERAN\", \"conditions\": { \"requiredQuests\": [ \"brinevan:wolfhunt\" ] } }, "
                + "{ \"code\": \"OLD\", \"conditions\": { \"validUntil\": \"2001-01-01\" } }, { \"code\": \"ONCE\", \"maxUses\": 1 } ] }");
            // Another player's redeem: started again on the same data as Player2, his window takes the code's one use.
            h = Host.Start(dataPath: h.Sapi.DataBasePath, playerName: "Player2");
            // Player2 uses up ONCE's single use, and that use is saved in the shared data folder.
            Assert.Contains("Code ONCE redeemed.", Redeem(h, "ONCE"));
            // Restarting on the same data as Player1 shows that the use Player2 made outlasts the
            // restart.
            h = Host.Start(dataPath: h.Sapi.DataBasePath);
            Assert.Contains("This code has been used up.", Redeem(h, "ONCE"));
            Assert.Contains("This code needs a quest you have not completed.", Redeem(h, "VETERAN"));
            Assert.Contains("This code has expired.", Redeem(h, "OLD"));
            Assert.Contains("Unknown promo code.", Redeem(h, "NOPE"));
            // With lockoutThreshold 4, this fifth attempt by Player1 after four refusals gets the
            // lockout message instead of the missing-quest answer VETERAN gave before.
            Assert.Contains("Too many wrong codes", Redeem(h, "VETERAN"));
        }

        [Fact]
        public void AnEquippedCoresAbilityShowsInTheAbilityHudAndGoesOnCooldownWhenCast()
        {
            var h = Hosts.Start();
            // Equipped on the profile's rune tab (the ashen-core card).
            string shown = "";
            // The lines open the profile, switch to the rune tab, click the core's card to equip
            // it and close the profile; thirty ticks give the HUD time to open.
            foreach (var line in new[] { "/avq rune unlock ashen-core", "/profile", "tick 2", "click 105 302", "tick 10", "click 605 208", "key escape", "tick 30" }) shown += h.Execute(line);
            Assert.Contains("[dialog opened] AbilityHud", shown);
            h.Execute("key runesability");
            h.Tick(1);
            // The state is null until the ability has been cast once, and the ?. turns that case
            // into false.
            Assert.True(h.OnServer(() => h.Sapi.ModLoader.GetModSystem<AbilitySystem>().GetState(h.Player.Entity, "emberburst", null)?.IsOnCooldown == true));
        }

        [Fact]
        public void TheJournalHotkeyOpensTheJournalWithAPagePerActiveQuest()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            // The quest giver is spawned near the player and interacted with after the errand
            // starts.
            h.Execute("interact " + h.Spawn("brinevan:questgiver", new Vintagestory.API.MathTools.Vec3d(5, 100, 5)).EntityId);
            Assert.Contains("[dialog opened] QuestJournalGui", h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode));
            var journal = Open<QuestJournalGui>(h);
            // Each active quest has one page, whose code is "active-" followed by the quest id.
            Assert.Equal(new[] { "active-brinevan:errand" }, h.OnClient(() => journal.List.Elements.Select(p => p.PageCode).ToArray()));
            // The click falls on the list's first entry, which opens its page.
            h.Execute("click 50 115");
            Assert.Equal("active-brinevan:errand", h.OnClient(() => journal.CurrentPage?.PageCode));
            // The page text lists each objective with its progress, so the journal reads live
            // quest progress.
            Assert.Contains("richtext GuiElementRichtext \"walkdistance: 0/10\\ninteractwithentity: 0/1", h.Execute("dialog"));
            h.Execute("click tab-achievements");
            // Switching to the achievements tab drops the quest list, so List is null while
            // another tab is shown.
            Assert.Null(h.OnClient(() => journal.List));
            Assert.Contains("[dialog closed] QuestJournalGui", h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode));
        }

        [Fact]
        public void TheJournalDropsAQuestForgivenOrCompletedEvenTheLast()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest forgive brinevan:errand");
            h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode);
            var journal = Open<QuestJournalGui>(h);
            // The forgiven errand is gone, and only the still-active wolfhunt keeps a page.
            Assert.Equal(new[] { "active-brinevan:wolfhunt" }, h.OnClient(() => journal.List.Elements.Select(p => p.PageCode).ToArray()));
            h.Execute("key escape");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode);
            journal = Open<QuestJournalGui>(h);
            // After its last active quest is completed the journal shows an empty list rather than
            // a leftover page.
            Assert.Empty(h.OnClient(() => journal.List.Elements.Select(p => p.PageCode).ToArray()));
        }

        [Fact]
        public void RadialEntriesOtherModsAddShowBesideTheJournalUnlessTheyHideThemselves()
        {
            // The host starts with the admin role, which the /mount command needs.
            var h = Hosts.Start("admin");
            // 001's mount entry hides itself while the player has no mount: the key opens the journal.
            Assert.Contains("[dialog opened] QuestJournalGui", h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode));
            // A second press closes the journal again before the mount is unlocked.
            h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode);
            h.Execute("/mount unlock Player1 scorpion");
            h.Execute("tick 2");
            Assert.Contains("[dialog opened] RadialMenuGui", h.Execute("key " + QuestJournalHotkeyHandler.HotkeyCode));
            // The journal's own book entry comes first, which is why item-0 opens the journal.
            Assert.Equal(new[] { "book", "mount" }, Open<ArcanumLib.Gui.RadialMenu.RadialMenuGui>(h).Items.Select(i => i.Icon));
            Assert.Contains("[dialog opened] QuestJournalGui", h.Execute("click item-0"));
        }

        [Fact]
        public void RefreshLeadersAwardsTheChampionAchievementToTheFirstOfTwoOrMore()
        {
            var h = Hosts.Start();
            var ach = h.Sapi.ModLoader.GetModSystem<AchievementSystem>();
            // The check asks the website backend (none here) off the main thread first, then ranks on the main thread.
            bool Champion()
            {
                // Polls up to 40 times, sleeping 25 ms and ticking once each time, so the answer
                // is waited for about a second before the last read.
                for (int i = 0; i < 40 && !h.OnServer(() => ach.IsUnlocked(h.Player, "brinevan:timekeeper")); i++) { System.Threading.Thread.Sleep(25); h.Execute("tick 1"); }
                return h.OnServer(() => ach.IsUnlocked(h.Player, "brinevan:timekeeper"));
            }
            // Player1 gets 1200 of playtime and is the only player, so no champion is named
            // without a rival.
            h.Execute("/avq setplaytime Player1 1200");
            Assert.Contains("champion check triggered", h.Execute("/avq refreshleaders"));
            Assert.False(Champion());   // no rival yet
            h.Execute("join Rival");
            h.Execute("/avq setplaytime Rival 1100");
            h.Execute("/avq refreshleaders");
            // With Rival at 1100, Player1 comes first of two players and receives the achievement.
            Assert.True(Champion());
        }

        [Fact]
        public void RecalcRebuildsThePointsFromTheUnlockedAchievements()
        {
            var h = Hosts.Start();
            var ach = h.Sapi.ModLoader.GetModSystem<AchievementSystem>();
            h.Execute("/avq ach unlock brinevan:firstwarden");
            int points = h.OnServer(() => ach.GetPoints(h.Player));
            Assert.True(points > 0);
            h.Execute("/avq ach reset brinevan:firstwarden");
            // The seal the unlock completed keeps its 50 bonus points.
            Assert.Contains($"Player1: points {h.OnServer(() => ach.GetPoints(h.Player))} -> 50.", h.Execute("/avq recalc Player1"));
            // Recalc without a name covers every online player, one here.
            Assert.Contains("Recalculated achievement points for 1 online players.", h.Execute("/avq recalc"));
            Assert.Contains("Player 'Nobody' not found.", h.Execute("/avq recalc Nobody"));
        }

        [Fact]
        public void AnEquippedTitleRefreshesThePlayersNameTagOnce()
        {
            var h = Hosts.Start();
            var client = h.OnClient(() => ((IClientWorldAccessor)h.Capi.World).Player.Entity);
            int refreshed = 0;
            // The listener counts every change to the nametag attribute on the client's own player
            // entity.
            h.OnClient(() => client.WatchedAttributes.RegisterModifiedListener("nametag", () => refreshed++));
            h.Execute("tick 15");
            // Fifteen ticks with no title equipped must leave the name tag untouched.
            Assert.Equal(0, refreshed);
            h.Execute("/avq title equip veteran");
            h.Execute("tick 15");
            // Equipping the title changes the name tag exactly once, not again on each later tick.
            Assert.Equal(1, refreshed);
            Assert.Equal("veteran", h.OnClient(() => h.Capi.ModLoader.GetModSystem<TitleSystem>().GetEquippedTitleIdFromEntity(client)));
        }
    }
}
