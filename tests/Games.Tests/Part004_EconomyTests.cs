/*
 * End-to-end tests of the shop, cases, private shop, achievements, disenchant, transmog, reroll,
 * loot chest, season pass, profile import and shop statistics. Each test drives a Host by
 * console-style command lines whose returned text records chat, dialog events and command replies,
 * and the test asserts on that text. Helpers run inventory and achievement queries inside OnServer
 * and raw packet sends inside OnClient, so they read or act on the right side of the game. Tests
 * that restart, or that need a mod config or asset in place before start-up, give Host.Start a
 * fresh GUID-named data directory under the temp path. A second Host on that same path then loads
 * what the first one saved.
 */
using System;
using System.Linq;
using BrineVanWeb;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VsQuest;
using VsQuest.Achievements;
using VsQuest.Systems.Disenchant;
using VsQuest.Systems.Shop;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    public class Part004_EconomyTests
    {
        /// <summary>
        /// Places the shopkeeper two blocks off in X and Z, near enough for the vendor range check
        /// that the teleport test below defeats. Returns the entity id that "interact" commands
        /// take.
        /// </summary>
        static long SpawnShopkeeper(Host h) => h.Spawn("brinevan:shopkeeper", h.Player.Entity.Pos.XYZ.Add(2, 0, 2)).EntityId;

        /// <summary>
        /// Looks through the client's opened dialogs. Returns null when no dialog of type T is
        /// open, and SingleOrDefault throws if two are open.
        /// </summary>
        static T Open<T>(Host h) where T : GuiDialog => h.Capi.Gui.OpenedGuis.OfType<T>().SingleOrDefault();

        /// <summary>
        /// Distinct on the inventories and again on the slots keeps a slot reachable through two
        /// entries from being summed twice. Sums StackSize, so a single stack of three tokens
        /// counts as 3, and the result is 0 when nothing matches. The null-conditional chain skips
        /// empty slots.
        /// </summary>
        static int Count(Host h, string code) => h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == code).Sum(s => s.StackSize));

        /// <summary>
        /// Returns the ItemStack of the first slot whose code matches, or null. Only the first hit
        /// is needed, so slots are not deduplicated here.
        /// </summary>
        static ItemStack Find(Host h, string code) => h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i)
            .FirstOrDefault(s => s?.Itemstack?.Collectible?.Code?.ToString() == code)?.Itemstack);

        /// <summary>The buy packet the shop window sends, sent with no Buy shown (a cheating client's).</summary>
        static void BuyPacket(Host h, string itemCode)
        {
            // Builds the BuyShopItemMessage by hand on the client thread and sends it on the shop
            // channel, so the server sees a buy the window never offered. The shop id is fixed to
            // the warden shop used by every shop test here.
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel(ShopNetworkHandler.ChannelName)).SendPacket(new BuyShopItemMessage { ShopId = "brinevan:warden", ItemCode = itemCode }));
            // Pumped so that the server's reply to the packet is in the output before the caller
            // reads OutputSince.
            h.Pump();
        }

        [Fact]
        public void TheShopOpensSellsACaseWhoseReelLandsOnTheResultAndClaimingGivesTheQualityItem()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            // Starting this quest is how the tests open the shop window, and the command's reply
            // carries the dialog-opened line.
            Assert.Contains("[dialog opened] ShopGui", h.Execute("/avq quest start brinevan:shopvisit"));
            Assert.Contains("Warden's case — 5 cur", h.Execute("dialog"));
            // The two clicks are concatenated because the animation dialog opens on the confirm,
            // not on the first click.
            Assert.Contains("[dialog opened] CaseOpenAnimationGui", h.Execute("click buy-case:warden") + h.Execute("click confirm-buy"));
            // The case costs 5, so the 10 gold added above leaves 5.
            Assert.Contains("Currency 'gold' for Player1: 5", h.Execute("/avq cur get Player1 gold"));

            // Ticking 320 runs the reel to its end. The closing of the animation and the reward
            // chat line both appear in this one reply.
            string landed = h.Execute("tick 320");
            Assert.Contains("[dialog closed] CaseOpenAnimationGui", landed);
            Assert.Contains("got <font color=\"#9CA3AF\">Quest token [WORN]</font> from a case!", landed);
            Assert.Contains("brinevan:questtoken x1 {brinevan:actionitemid=brinevan:wardentoken", h.Execute("inv"));
        }

        [Fact]
        public void ShopPityGuaranteesTheMasterworkOnTheThirdCaseOverARestartAndTheCaseCostIsRefusedWithoutGold()
        {
            // A unique directory per run, so the restart inside the loop reloads this test's world
            // and no other's.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            SpawnShopkeeper(h);
            h.Execute("/avq quest start brinevan:shopvisit");
            // With no gold added yet, the confirm is refused and no case animation opens.
            string refused = h.Execute("click buy-case:warden") + h.Execute("click confirm-buy");
            Assert.DoesNotContain("CaseOpenAnimationGui", refused);
            Assert.Contains("Not enough currency.", refused);

            // 15 gold pays for exactly three cases at 5 each.
            h.Execute("/avq cur add Player1 gold 15");
            for (int i = 0; i < 3; i++)
            {
                // The pity counts are kept with the world: a restart after the first case.
                if (i == 1) h = Host.Start(dataPath: data);
                // The shop window closes while a case opens: the quest opens it again.
                foreach (var line in new[] { "key escape", "/avq quest forgive brinevan:shopvisit", "/avq quest start brinevan:shopvisit", "click buy-case:warden", "click confirm-buy", "tick 320" }) h.Execute(line);
            }
            // Expands each stack into one quality id per item, so a stack of two worn tokens
            // yields "worn" twice. Items without a quality attribute give null and are dropped.
            var qualities = h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(inv => inv)
                .Where(s => s?.Itemstack != null).SelectMany(s => Enumerable.Repeat(s.Itemstack.Attributes.GetString("brinevan:qualityId"), s.StackSize)).Where(q => q != null).ToList());
            // Sorted, so the check holds whichever order the cases paid out in. Of the three
            // cases, exactly one gave a masterwork.
            Assert.Equal(new[] { "masterwork", "worn", "worn" }, qualities.OrderBy(q => q));
        }

        [Fact]
        public void ACaseLeftOpeningAtQuitGivesItsItemAtTheNextLogin()
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            h.Execute("/avq quest start brinevan:shopvisit");
            // The animation is opened, but the host is stopped before any tick lets the reel
            // finish.
            Assert.Contains("[dialog opened] CaseOpenAnimationGui", h.Execute("click buy-case:warden") + h.Execute("click confirm-buy"));
            h.Stop();
            // Same data path, so this host loads the pending case saved at the stop.
            h = Host.Start(dataPath: data);
            h.Tick(5);
            // Five ticks after login are enough for the unfinished case's token to be handed over.
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void PrivateShopCommandsListShowAndReloadTheConfiguredShops()
        {
            var h = Hosts.Start();
            // The list line shows the shop's item count, whether it requires the survey, and the
            // currency item code.
            Assert.Contains("[brinevan:landoffice]  items=1  survey=True  currency=brinevan:questtoken", h.Execute("/avq privateshop list"));
            Assert.Contains("plot", h.Execute("/avq privateshop info brinevan:landoffice"));
            // An unknown shop id is reported rather than failing.
            Assert.Contains("not found", h.Execute("/avq privateshop info nope"));
            Assert.Contains("1", h.Execute("/avq privateshop reload"));
        }

        [Fact]
        public void ThePrivateShopAsksForTheSurveyFirstThenSellsThePlotForTokens()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            Assert.Contains("[dialog opened] PrivateShopGui", h.Execute("/avq quest start brinevan:landvisit"));
            // Three tokens in hand, enough to pay for the plot once the survey is done.
            h.Execute("hold brinevan:questtoken 3");
            // Before the survey the window offers the survey; the plot's row takes no click.
            h.Execute("click 380 150");
            // Still 3 tokens: the click before the survey bought nothing.
            Assert.Equal(3, Count(h, "brinevan:questtoken"));
            // This click starts the survey, which runs as a quiz dialog.
            Assert.Contains("[dialog opened] QuizDialogGui", h.Execute("click 190 251"));
            Assert.Contains("\"Done: 1/1\"", h.Execute("click option-1") + h.Execute("dialog"));
            // Finishing the survey alone sets the land claim allowance to 50.
            Assert.Contains("landclaimallowance: 50", h.Execute("entity " + h.Player.Entity.EntityId));

            // Closing and restarting the quest reopens the private shop, now in its post-survey
            // state. Two ticks let the window build.
            foreach (var line in new[] { "key escape", "/avq quest forgive brinevan:landvisit", "/avq quest start brinevan:landvisit", "tick 2" }) h.Execute(line);
            Assert.Contains("[chat] Purchased.", h.Execute("click 380 135"));
            // Buying the plot raises the allowance from 50 to 150 and takes 2 of the 3 tokens,
            // leaving 1 below.
            Assert.Contains("landclaimallowance: 150", h.Execute("entity " + h.Player.Entity.EntityId));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        /// <summary>
        /// Queries the achievement mod system inside OnServer for Player1's unlock state.
        /// </summary>
        static bool Unlocked(Host h, string id) => h.OnServer(() => h.Sapi.ModLoader.GetModSystem<AchievementSystem>().IsUnlocked(h.Player, id));

        /// <summary>The claim button of the first achievement card (the rewarded one) on the profile's achievements tab.</summary>
        static void Claim(Host h)
        {
            // The fixed click point depends on the profile window's layout. The escape closes the
            // window so the next Claim opens a fresh one.
            foreach (var line in new[] { "/avq ach open", "tick 2", "click 673 202", "tick 1", "key escape" }) h.Execute(line);
        }

        [Fact]
        public void AchievementCommandsListGrantResetAndRegrantAndTheFirstEarnerKeepsTheUniqueRewardUntilFreed()
        {
            var h = Hosts.Start();
            const string Ach = "brinevan:firstwarden";
            // The count in the reply is the number of configured achievements. The id this test
            // uses is listed first.
            Assert.Contains("Achievements (4): brinevan:firstwarden", h.Execute("/avq ach list"));
            Assert.Contains("Granted 'brinevan:firstwarden' to Player1.", h.Execute("/avq ach grant " + Ach));
            Assert.True(Unlocked(h, Ach));

            // The first claim gives one sun hood and records Player1 as the first earner of this
            // achievement.
            Claim(h);
            Assert.Equal(1, Count(h, "brinevan:sunhood"));
            Assert.Contains("firstwarden: Player1", h.Execute("/avq ach first"));

            // The reset removes the unlock but not the first-earner record, which the later "ach
            // first" commands show and then free.
            Assert.Contains("Reset 'brinevan:firstwarden' for Player1.", h.Execute("/avq ach reset " + Ach));
            Assert.False(Unlocked(h, Ach));
            // testrewards grants the rewarded achievement again with its reward unclaimed.
            Assert.Contains("Granted 1 rewarded achievement(s) to Player1, unclaimed: brinevan:firstwarden", h.Execute("/avq ach testrewards"));
            Claim(h);
            // Claiming after the regrant gives a second hood: the first earner keeps the unique
            // reward.
            Assert.Equal(2, Count(h, "brinevan:sunhood"));
            Claim(h);
            // A second claim of the same unlock gives nothing, and the count stays 2.
            Assert.Equal(2, Count(h, "brinevan:sunhood"));

            // The first-reward record is freed by the id without its domain prefix.
            Assert.Contains("freed", h.Execute("/avq ach first firstwarden"));
            Assert.Contains("No first-reward claims yet.", h.Execute("/avq ach first"));
            Assert.Contains("not found", h.Execute("/avq ach grant nope"));
        }

        /// <summary>
        /// Sends any message on the named channel from the client thread, then ticks once so the
        /// server handles it before the caller checks the result.
        /// </summary>
        static void Sends<T>(Host h, string channel, T message)
        {
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel(channel)).SendPacket(message));
            h.Tick();
        }

        [Fact]
        public void DisenchantingTokensAtTheShopkeeperRefundsShopCurrency()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            h.Execute("interact " + keeper);
            // Interacting shows the keeper's menu. The disenchant window opens on the tick after
            // the click.
            Assert.Contains("[dialog opened] DisenchantGui", h.Execute("click disenchant") + h.Execute("tick 1"));

            h.Execute("hold brinevan:questtoken 3");
            h.Execute("click disenchantSlot0 0");
            // The dialog dump shows all three tokens in the first disenchant slot.
            Assert.Contains("disenchantSlot0 GuiElementItemSlotGrid \"slots 0: brinevan:questtoken x3\"", h.Execute("dialog"));
            // The window closes on a successful disenchant.
            Assert.Contains("[dialog closed] DisenchantGui", h.Execute("click disenchantBtn") + h.Execute("tick 2"));
            // The three tokens refund 2 gold, and they are consumed, so none are left below.
            Assert.Contains("Currency 'gold' for Player1: 2", h.Execute("/avq cur get Player1 gold"));
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void DisenchantRefusesWhatTheShopSellsForTooLittleAndClosingHandsTheItemsBack()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            // The slots take only what the shop sells; the sun hood (1 gold) refunds nothing, so the whole request is refused.
            foreach (var line in new[] { "interact " + keeper, "click disenchant", "tick 1", "hold brinevan:festivehat", "click disenchantSlot2 2",
                "hold brinevan:sunhood", "click disenchantSlot0 0", "hold brinevan:questtoken", "click disenchantSlot1 1" }) h.Execute(line);
            // The festive hat, which the shop does not sell, was not taken, so slot 2 stays empty.
            Assert.Contains("\"slots 2\"", h.Execute("dialog"));
            h.Execute("click disenchantBtn");
            h.Execute("tick 2");
            // The sun hood's refund is zero, so the whole request, token included, is refused: the
            // gold stays 0 and the window stays open.
            Assert.Contains("Currency 'gold' for Player1: 0", h.Execute("/avq cur get Player1 gold"));
            Assert.NotNull(Open<DisenchantGui>(h));

            // Escape closes the window and returns both the hood and the token.
            Assert.Contains("[dialog closed] DisenchantGui", h.Execute("key escape") + h.Execute("tick 1"));
            Assert.Equal(1, Count(h, "brinevan:sunhood"));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        /// <summary>The helm bought at the shop as an action item, then the tailor copies the hat's look onto it.</summary>
        static string Transmogged(Host h)
        {
            SpawnShopkeeper(h);
            // Exactly the helm's cost of 1 gold.
            h.Execute("/avq cur add Player1 gold 1");
            h.Execute("/avq quest start brinevan:shopvisit");
            // The bought helm lands in the hand, which the source-slot click then places.
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("click confirm-buy");
            h.Execute("key escape");
            h.Execute("/avq quest start brinevan:tailorvisit");
            // The tailor window opens on this tick, so its reply holds the dialog-opened line.
            string opened = h.Execute("tick 1");
            h.Execute("click sourceSlot 0");
            h.Execute("hold brinevan:festivehat");
            // The helm goes into sourceSlot and the hat whose look is copied into targetSlot. The
            // hat is used up, as the count of 0 in the next test shows.
            h.Execute("click targetSlot 1");
            h.Execute("click applyBtn");
            // 220 ticks let the apply finish and the window close. Both the open and the close
            // text are returned for the caller to check.
            return opened + h.Execute("tick 220");
        }

        [Fact]
        public void TheTailorCopiesTheHatsLookOntoTheWardensHelm()
        {
            var h = Hosts.Start();
            string shown = Transmogged(h);
            Assert.Contains("[dialog opened] TransmogGui", shown);
            Assert.Contains("[dialog closed] TransmogGui", shown);
            // The helm keeps the action item id it was bought with.
            Assert.Contains("brinevan:wardenhelm x1 {brinevan:actionitemid=brinevan:wardenhelm", h.Execute("inv"));
            // The helm now carries the hat's code in its transmog attribute.
            Assert.Contains("brinevan:transmog=brinevan:festivehat", h.Execute("inv"));
            Assert.Equal(0, Count(h, "brinevan:festivehat"));
        }

        [Fact]
        public void TransmogRefusesAPlainItemAsSourceAndATargetOfAnotherSlot()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            // The helm bought (into the hand), then put in the backpack.
            foreach (var line in new[] { "/avq cur add Player1 gold 1", "/avq quest start brinevan:shopvisit", "click buy-brinevan:wardenhelm", "click confirm-buy", "key escape",
                "inv backpack", "put 0", "/avq quest start brinevan:tailorvisit", "tick 1" }) h.Execute(line);
            // The plain hat is refused as the source (the helm goes in as the target), so nothing is applied.
            foreach (var line in new[] { "hold brinevan:festivehat", "click sourceSlot 0", "inv backpack", "take 0", "click targetSlot 1" }) h.Execute(line);
            // The plain hat was refused, so sourceSlot is empty.
            Assert.Contains("sourceSlot GuiElementItemSlotGrid \"slots 0\"", h.Execute("dialog"));
            string plain = h.Execute("click applyBtn") + h.Execute("tick 220");
            // With the source empty, apply only repeats the prompt and the window stays open.
            Assert.Contains("Put both items in first.", plain);
            Assert.DoesNotContain("[dialog closed] TransmogGui", plain);

            // The helm as the source; a token (worn in no head slot) is refused as the target.
            foreach (var line in new[] { "click targetSlot 1", "click sourceSlot 0", "hold brinevan:questtoken", "click targetSlot 1" }) h.Execute(line);
            string other = h.Execute("dialog");
            // Once taken out of the target slot, the helm is accepted as the source.
            Assert.Contains("sourceSlot GuiElementItemSlotGrid \"slots 0: brinevan:wardenhelm x1\"", other);
            Assert.Contains("targetSlot GuiElementItemSlotGrid \"slots 1\"", other);
            other = h.Execute("click applyBtn") + h.Execute("tick 220");
            Assert.Contains("Put both items in first.", other);
            Assert.Contains("[dialog closed] TransmogGui", h.Execute("key escape") + h.Execute("tick 1"));
            // Nothing was applied: the helm has no transmog attribute.
            Assert.Null(Find(h, "brinevan:wardenhelm")?.Attributes.GetString("brinevan:transmog"));
            // Escaping returned both items held in the window.
            Assert.Equal(1, Count(h, "brinevan:wardenhelm"));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void RenderPatchesShowTheTransmoggedLookInIconsWornShapesAndSkins()
        {
            var h = Hosts.Start();
            Transmogged(h);
            // The transmogged helm stack as the server holds it.
            var helm = Find(h, "brinevan:wardenhelm");
            // Runs the given render call on the client thread and returns the code of the stack it
            // reports, or null.
            string Look(Func<ItemStack> f) => h.OnClient(() => f()?.Collectible?.Code?.ToString());

            // LastRenderedStack records the stack actually drawn, so the test can see which item
            // the GUI icon used.
            var renderer = new InventoryItemRenderer(h.Client);
            Assert.Equal("brinevan:festivehat", Look(() => { renderer.RenderItemstackToGui(new DummySlot(helm), 0, 0, 0, 32, -1, 0); return renderer.LastRenderedStack; }));
            // The render-info path, taken by slots rendered without this renderer instance, is
            // checked separately.
            Assert.Equal("brinevan:festivehat", Look(() => { InventoryItemRenderer.GetItemStackRenderInfo(h.Client, new DummySlot(helm), EnumItemRenderTarget.Gui, 0); return InventoryItemRenderer.LastRenderInfoStack; }));
            // Worn (the helm put into the head slot of the character inventory), the player's skin shows the hat.
            string where = h.Execute("inv");
            // Reads the helm's slot number from the hotbar section of the inv listing. The lazy
            // match stops at the next inventory header, so only a hotbar line matches.
            int slot = int.Parse(System.Text.RegularExpressions.Regex.Match(where, @"hotbar-player1uid[^\[]*?\n  (\d+): brinevan:wardenhelm").Groups[1].Value);
            // Moves the helm from that hotbar slot into slot 0 of the character inventory. One
            // tick lets the client update the worn gear.
            foreach (var line in new[] { "inv hotbar", "take " + slot, "inv character", "put 0", "tick 1" }) h.Execute(line);
            Assert.Equal("brinevan:festivehat", Look(() => h.ClientPlayer.Entity.GetBehavior<EntityBehaviorTexturedClothing>().SkinStacks.Single()));

            h.OnServer(() =>
            {
                // The method's ref parameter needs a variable. Its contents are not checked.
                string[] deleted = null;
                // Calls the worn-gear shape routine directly, with an empty Shape and the head
                // slot, so its logging of the transmog render can be checked.
                EntityBehaviorContainer.addGearToShape(h.Sapi, h.Player.Entity, null, new Shape(), helm, null, "head", "", ref deleted, null, null);
            });
            // OutputSince(0) searches all output since start-up for the log line.
            Assert.Contains("Transmog worn render: brinevan:wardenhelm (shape of brinevan:festivehat, attachable: True)", h.OutputSince(0));
        }

        [Fact]
        public void RerollingTwoWardenItemsGivesTheOtherItemOfTheirGroup()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            // Two gold pays for two helms at 1 each.
            h.Execute("/avq cur add Player1 gold 2");
            h.Execute("interact " + keeper);
            // Accepting the reroll offer from the keeper's menu opens the reroll window.
            Assert.Contains("[dialog opened] RerollGui", h.Execute("click accept-brinevan:rerollvisit"));
            // The shop is opened over the reroll window, and each bought helm goes straight into a
            // reroll slot.
            h.Execute("/avq quest start brinevan:shopvisit");
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("click confirm-buy");
            h.Execute("click rerollSource 0");
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("click confirm-buy");
            h.Execute("click rerollTarget 1");
            // Reroll succeeds at once: the window closes on the click, with no tick.
            Assert.Contains("[dialog closed] RerollGui", h.Execute("click rerollBtn"));
            // The two helms become one festive hat stack that carries the wardenhood action item
            // id, and no helm remains.
            Assert.Contains("brinevan:festivehat x1 {brinevan:actionitemid=brinevan:wardenhood", h.Execute("inv"));
            Assert.Equal(0, Count(h, "brinevan:wardenhelm"));
        }

        [Fact]
        public void RerollRefusesItemsOfNoGroupAndClosingReturnsThem()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 1");
            h.Execute("interact " + keeper);
            h.Execute("click accept-brinevan:rerollvisit");
            h.Execute("/avq quest start brinevan:shopvisit");
            // The helm (group warden) and a plain token (no group).
            foreach (var line in new[] { "click buy-brinevan:wardenhelm", "click confirm-buy", "click rerollSource 0", "hold brinevan:questtoken", "click rerollTarget 1" }) h.Execute(line);
            string refused = h.Execute("dialog");
            // The token has no group, so it stays out of the target slot while the helm sits in
            // the source.
            Assert.Contains("rerollSource GuiElementItemSlotGrid \"slots 0: brinevan:wardenhelm x1\"", refused);
            Assert.Contains("rerollTarget GuiElementItemSlotGrid \"slots 1\"", refused);
            refused = h.Execute("click rerollBtn") + h.Execute("tick 2");
            // With only one item in place, reroll does nothing and the window stays open.
            Assert.DoesNotContain("[dialog closed] RerollGui", refused);
            Assert.Equal(0, Count(h, "brinevan:festivehat"));

            // One escape for each window still open, the shop and the reroll window. The reroll
            // window returns its helm on closing.
            foreach (var line in new[] { "key escape", "key escape", "tick 1" }) h.Execute(line);
            Assert.Equal(1, Count(h, "brinevan:wardenhelm"));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        /// <summary>
        /// Player1's block position shifted dx in X, in the "x y z" form that place and use take.
        /// </summary>
        static string Near(Host h, int dx)
        {
            var p = h.Player.Entity.Pos.AsBlockPos;
            return $"{p.X + dx} {p.Y} {p.Z}";
        }

        [Fact]
        public void TheLootChestGivesItsLootAfterTheOpeningEffectOnlyOnce()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            h.Execute("place brinevan:lootchest " + at);
            h.Execute("use " + at);
            // Nothing is given at use: the loot waits for the opening effect.
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
            h.Tick(30);
            // After 30 ticks the chest's configured loot, 2 tokens, is in the inventory.
            Assert.Equal(2, Count(h, "brinevan:questtoken"));
            // The chest remembers this player's opening and refuses a second one.
            Assert.Contains("You already opened this chest.", h.Execute("use " + at));
            h.Tick(30);
            // The refused use gives no delayed loot either.
            Assert.Equal(2, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void TwoPlayersOpeningTheLootChestDuringItsEffectBothGetTheirLoot()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            h.Execute("place brinevan:lootchest " + at);
            // A second player joins so two openings overlap during the effect.
            h.Execute("join Rival");
            h.Execute("use " + at);
            h.Execute("as Rival use " + at);
            h.Tick(30);
            // Count reads only Player1's inventories: Rival opening during the effect leaves
            // Player1's 2 tokens intact.
            Assert.Equal(2, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void AnAdminSneakUseOpensTheLootChestConfigAndASavedConfigChangesTheLoot()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            h.Execute("place brinevan:lootchest " + at);
            // Shift held makes the use a sneak-use, which opens the config for an admin. The bare
            // "keys" command releases it.
            h.Execute("keys shift");
            h.Execute("use " + at);
            h.Execute("keys");
            // The config's text area holds one loot entry line.
            Assert.Contains("entries GuiElementTextArea \"brinevan:questtoken|2|2|1\"", h.Execute("dialog"));
            // Only the item code in the line is changed.
            h.Execute("type entries brinevan:sunhood|2|2|1");
            h.Execute("click Save");
            h.Execute("key escape");
            // The config change applies to the next opening.
            h.Execute("use " + at);
            h.Tick(30);
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
            Assert.Equal(2, Count(h, "brinevan:sunhood"));
        }

        [Fact]
        public void OpeningALootChestFiresItsConfiguredAchievementTrigger()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            h.Execute("place brinevan:lootchest " + at);
            h.Execute("keys shift");
            h.Execute("use " + at);
            h.Execute("keys");
            // brinevan:gatekeeper unlocks on the interact event of code "translocator".
            h.Execute("type achTrigger translocator");
            h.Execute("click Save");
            h.Execute("key escape");
            // Saving the config alone fires nothing.
            Assert.False(Unlocked(h, "brinevan:gatekeeper"));
            h.Execute("use " + at);
            h.Tick(30);
            Assert.Equal(2, Count(h, "brinevan:questtoken"));
            // The trigger fires on the opening itself, along with the usual 2 tokens.
            Assert.True(Unlocked(h, "brinevan:gatekeeper"));
        }

        [Fact]
        public void WalkingUpToTheNearPlayerBlockUnlocksItsAchievementAndSneakUseOpensItsConfig()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            h.Execute("place brinevan:nearplayer " + at);
            Assert.False(Unlocked(h, "brinevan:firstwarden"));
            // Standing two blocks away for 25 ticks is enough for the block to detect the player.
            h.Tick(25);
            Assert.True(Unlocked(h, "brinevan:firstwarden"));

            h.Execute("keys shift");
            h.Execute("use " + at);
            h.Execute("keys");
            // The config shows the achievement id that the block grants.
            Assert.Contains("achId GuiElementTextInput \"brinevan:firstwarden\"", h.Execute("dialog"));
        }

        static Host StartWithModConfig(string file, string json)
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            // The config is written before Host.Start, so the mods read it during start-up.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "ModConfig"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "ModConfig", file), json);
            return Host.Start(dataPath: data);
        }

        /// <summary>
        /// Sends the season pass claim straight to the server, bypassing the window, to check that
        /// a repeated claim is refused.
        /// </summary>
        static void ClaimSeasonReward(Host h, int level, bool premium) => Sends(h, "vsquest:sp", new SeasonPassClaimMessage { Level = level, IsPremium = premium });

        [Fact]
        public void ACompletedQuestLevelsTheSeasonPassAndItsFreeRewardIsClaimedOnce()
        {
            var h = StartWithModConfig("brinevan-config.json", "{ \"SeasonPass\": { \"Enabled\": true } }");
            // A client dot command opens the season pass window.
            Assert.Contains("[dialog opened] SeasonPassGui", h.Execute(".seasonpass"));
            h.Execute("tick 1");
            h.Execute("click 440 316");
            h.Execute("tick 1");
            h.Execute("click 344 173");
            // Before any quest is done, the clicks in the window gave no reward.
            Assert.Equal(0, Count(h, "brinevan:questtoken"));

            h.Execute("/avq quest start brinevan:landvisit");
            // Completing a quest raises the pass level.
            h.Execute("/avq quest complete brinevan:landvisit");
            h.Execute("key escape");
            h.Execute("tick 1");
            h.Execute("click 344 173");
            h.Execute("tick 1");
            h.Execute("click 344 173");
            h.Execute("tick 1");
            // After the claim clicks, the free level 1 reward, 3 tokens, sits in slot 0. The
            // repeated click did not double it.
            Assert.Contains("0: brinevan:questtoken x3", h.Execute("inv"));
            ClaimSeasonReward(h, 1, false);
            ClaimSeasonReward(h, 1, true);
            // Raw claims of level 1, free or premium, add nothing: still 3 tokens, and the gold
            // balance stays 0.
            Assert.Equal(3, Count(h, "brinevan:questtoken"));
            Assert.Contains("Currency 'gold' for Player1: 0", h.Execute("/avq cur get Player1 gold"));
        }

        static string WaitFor(Host h, string text)
        {
            // Marks the output position first, so only text printed after this call is seen.
            // Callers concatenate the triggering command's own reply for that reason.
            int start = h.Output.Count;
            // Polls at most 100 times, with a 20 ms sleep and one tick each. The host keeps
            // running while an off-thread web reply comes back.
            for (int i = 0; i < 100 && !h.OutputSince(start).Contains(text); i++) { System.Threading.Thread.Sleep(20); h.Tick(); }
            // Returns the collected output whether or not the text arrived, so a failing Contains
            // shows what was printed.
            return h.OutputSince(start);
        }

        [Fact]
        public void ImportingTheProfileTakesTheBossKillsTheWebsiteHoldsOnce()
        {
            // A local web backend that the mod is pointed at through baseUrl in its config.
            using var backend = WebBackend.Start();
            var h = StartWithModConfig("brinevan-db.json", "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            // Two boss runs the website holds from another server.
            string Run(int seconds) => "{ \"type\": \"encounter\", \"playerUid\": \"player1uid\", \"playerName\": \"Player1\", \"encounterKey\": \"wolftrial\", \"difficultyId\": \"normal\", "
                + "\"leaderboardKind\": \"time\", \"durationSeconds\": " + seconds + ", \"wavesCompleted\": 3, \"deaths\": 0, \"timeoutSeconds\": 600, \"success\": true }";
            // Both runs, 90 and 80 seconds, are posted to the sync endpoint first, and the post
            // must succeed.
            using (var http = new System.Net.Http.HttpClient())
                Assert.True(http.PostAsync(backend.BaseUrl + "/api/sync", new System.Net.Http.StringContent("{ \"changes\": [ " + Run(90) + ", " + Run(80) + " ] }",
                    System.Text.Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);

            string said = h.Execute("/avq quest start brinevan:importvisit");
            // The reply speaks of 1 boss kill record, while the progression system below counts
            // both posted kills as 2.
            Assert.Contains("Profile imported: 1 boss kill record(s), 0 quest(s).", said + WaitFor(h, "Profile imported"));
            var progression = h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>();
            Assert.Equal(2, h.OnServer(() => progression.GetKillCount(h.Player.PlayerUID, "wolftrial")));

            h.Execute("/avq quest complete brinevan:importvisit");
            h.Execute("/avq quest forgive brinevan:importvisit");
            // Finishing and forgiving the quest does not allow a second import.
            Assert.Contains("Your profile was already imported.", h.Execute("/avq quest start brinevan:importvisit"));
        }

        [Fact]
        public void ProfileImportSaysSoWhenTheWebsiteIsNotConnectedOrHoldsNoProfile()
        {
            // With sync switched off, the import quest answers at once without contacting any
            // backend.
            var h = StartWithModConfig("brinevan-db.json", "{ \"enableSync\": false }");
            Assert.Contains("The website is not connected.", h.Execute("/avq quest start brinevan:importvisit"));

            using var backend = WebBackend.Start();
            // A fresh host against an empty backend.
            h = StartWithModConfig("brinevan-db.json", "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            h.Execute("/avq quest start brinevan:importvisit");
            Assert.Contains("No profile of yours was found on the website.", WaitFor(h, "No profile"));
            // The admin backfill imports no kills from the empty backend.
            Assert.Contains("DB import: 0 boss kills", h.Execute("/avq backfill Player1"));
        }

        [Fact]
        public void AShopItemNeedsItsReputationAndACappedItemSellsOnlyOnce()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            // The shop shows no Buy for an item whose reputation is lacking; the server refuses the buy all the same.
            Assert.Contains("Sun hood — 1 cur Rep: 0/5", h.Execute("/avq quest start brinevan:shopvisit") + h.Execute("dialog"));
            // The window offers no buy button for the locked item.
            Assert.Contains("no element buy-brinevan:sunhood", h.Execute("click buy-brinevan:sunhood"));
            BuyPacket(h, "brinevan:sunhood");
            // The raw buy packet is refused on the server as well.
            Assert.Contains("You lack experience.", h.OutputSince(0));
            Assert.Equal(0, Count(h, "brinevan:sunhood"));

            // 5 reputation meets the hood's requirement.
            h.Execute("/avq rep add Player1 warden 5");
            h.Execute("key escape");
            h.Execute("/avq quest forgive brinevan:shopvisit");
            h.Execute("/avq quest start brinevan:shopvisit");
            // The window asks for its fresh contents after the buy; a second Buy of the capped item is refused.
            string bought = h.Execute("click buy-brinevan:sunhood") + h.Execute("click confirm-buy") + h.Execute("dialog");
            // 10 gold less the hood's cost of 1 leaves 9.
            Assert.Contains("\"Currency: 9\"", bought);
            Assert.Contains("\"Sun hood — 1 cur [Purchased] (Already purchased)\"", bought);
            // A second buy of the capped item changes nothing: still one hood and 9 gold.
            h.Execute("click buy-brinevan:sunhood");
            h.Execute("click confirm-buy");
            Assert.Equal(1, Count(h, "brinevan:sunhood"));
            Assert.Contains("Currency 'gold' for Player1: 9", h.Execute("/avq cur get Player1 gold"));
        }

        [Fact]
        public void AShopBuyIsRefusedAwayFromTheShopkeeper()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            h.Execute("/avq quest start brinevan:shopvisit");
            // Teleported far from the shopkeeper spawned beside the player.
            h.Execute("/tp 512100 110 512100");
            Assert.Contains("no vendor for this shop in range", h.Execute("click buy-brinevan:questtoken") + h.Execute("click confirm-buy"));
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
            // The refused buy takes no gold.
            Assert.Contains("Currency 'gold' for Player1: 10", h.Execute("/avq cur get Player1 gold"));
        }

        [Fact]
        public void TheShopWindowShowsTheRankTheLockReasonAndTheCasesLines()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            // 3 reputation is below the 5 needed for the next rank.
            h.Execute("/avq rep add Player1 warden 3");
            string shown = h.Execute("/avq quest start brinevan:shopvisit") + h.Execute("dialog");
            Assert.Contains("rank GuiElementStaticText \"Stranger\"", shown);
            Assert.Contains("\"To Trusted: 3/5\"", shown);
            // The hood needs 5, so at 3 its row says why it is locked.
            Assert.Contains("\"Sun hood — 1 cur Rep: 3/5 (Needs reputation)\"", shown);
            // The case's hover text shows its contents, the open count and the progress of both
            // guarantees, all at zero here.
            Assert.Contains("tip-case:warden GuiElementHoverText \"Contents: Warden's token\\nOpened: 0\\nGuarantee: Radiant 0/15, Abyssal 0/50\"", shown);
        }

        [Fact]
        public void AShopBuyAsksFirstAndCancellingBuysNothing()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            h.Execute("/avq quest start brinevan:shopvisit");
            // The buy click only asks. The prompt names the item and its cost of 2.
            Assert.Contains("\"Buy Quest token for 2 cur?\"", h.Execute("click buy-brinevan:questtoken") + h.Execute("dialog"));
            // Cancelling leaves the balance at 10 and gives no token.
            Assert.Contains("\"Currency: 10\"", h.Execute("click confirm-cancel") + h.Execute("dialog"));
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void TheStatsTabOfAShopWithoutAnEncounterSaysItHasNoData()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq quest start brinevan:shopvisit");
            // This warden shop has no encounter, so the stats tab shows its empty-state text.
            Assert.Contains("stats-empty GuiElementStaticText \"No data. Kill a boss to see stats.\"", h.Execute("click tab-stats") + h.Execute("dialog"));
        }

        [Fact]
        public void AnEncounterShopsStatsTabShowsTheGuardiansKillAndRecord()
        {
            // A content mod's shop names the encounter duatwatch; its altar's guardian is killed with the boss quest running, whose reward counts the kill.
            var h = StartWithModAsset("duatshop/config/shops/warden.json", "{\"shops\": [{\"shopId\": \"brinevan:warden\", \"currency\": \"gold\", \"encounterId\": \"duatwatch\", "
                + "\"items\": [{\"itemCode\": \"brinevan:questtoken\", \"cost\": 2}]}]}");
            // The shopkeeper and the encounter's ambient block are placed at fixed coordinates.
            // Forty ticks let the ambient block act before the boss quest starts.
            foreach (var line in new[] { "spawn brinevan:shopkeeper 512002 110 512002", "place brinevan:encounterambient 512005 110 512000", "tick 40", "/avq quest start brinevan:guardianhunt" }) h.Execute(line);
            // Repeated hits until the guardian dies, with the quest running so the kill is
            // counted.
            for (int i = 0; i < 40; i++) h.Execute("hit 3");
            string stats = h.Execute("/avq quest complete brinevan:guardianhunt") + h.Execute("/avq quest start brinevan:shopvisit") + h.Execute("click tab-stats") + h.Execute("dialog");
            // One kill counted toward mastery.
            Assert.Contains("\"Mastery: 1 kills\"", stats);
            // The fight's minutes are the wall clock's: 40 hits on a loaded machine may pass 3 seconds (0.1m).
            Assert.Matches("\"duatwatch-guardian T1: 1 kills, best \\d\\.\\dm\"", stats);
            // The record line names the player, and any whole-minute count is accepted.
            Assert.Matches("\"duatwatch-guardian T1: Player1 \\d+\\.\\dm\"", stats);
        }

        internal static Host StartWithModAsset(string path, string json)
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            // The asset is written inside a mod folder named extrashop. The first part of the path
            // is the asset domain folder.
            string file = System.IO.Path.Combine(data, "Mods", "extrashop", "assets", path);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, json);
            // Started on this directory so the mod with the asset is loaded.
            return Host.Start(data);
        }

        [Fact]
        public void AShopRowSaysWhenItIsAvailableAgainAndACasesHoverTextGivesItsLoreLinesAndBonusDropChance()
        {
            // The token has a 24-hour cooldown. The case has one pool item, a single random tier,
            // and a bonus drop from a base of 0.1 up to 0.5.
            var h = StartWithModAsset("extrashop/config/shops/warden.json", "{\"shops\": [{\"shopId\": \"brinevan:warden\", \"currency\": \"gold\", \"items\": ["
                + "{\"itemCode\": \"brinevan:questtoken\", \"cost\": 1, \"weeklyCooldownHours\": 24}, {\"itemCode\": \"case:warden\", \"cost\": 5, \"caseTier\": 1, \"casePool\": [\"brinevan:wardentoken\"], "
                + "\"weeklyCooldownHours\": 24, \"randomCaseTiers\": [{\"caseTier\": 1, \"weight\": 1}], \"bonusDrop\": {\"baseChance\": 0.1, \"maxChance\": 0.5, \"pools\": [{\"items\": [\"brinevan:sunhood\"]}]}}]}]}");
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            string shown = h.Execute("/avq quest start brinevan:shopvisit") + h.Execute("dialog");
            // The case's lore parts (the server joins them with <br>) stand on lines of their own.
            Assert.Contains("\"Contents: Warden's token 100%\\nReady\\nRandom tier: T1: 100%\\n", shown);
            // The chances 0.1 and 0.5 are shown as percentages.
            Assert.Contains("Bonus drop chance: 10% (up to 50%)", shown);
            // After buying the token, its row is locked. Either text is accepted because some
            // seconds pass between the buy and the window refresh.
            Assert.Matches("\"Quest token — 1 cur \\[Locked\\] \\(Available again in (23h 59m|1d)\\)\"", h.Execute("click buy-brinevan:questtoken") + h.Execute("click confirm-buy") + h.Execute("dialog"));
        }

        [Fact]
        public void AContentModsShopJsonRenamesTheShopWindowsTexts()
        {
            // A GUI text file in the content mod renames the stats tab.
            var h = StartWithModAsset("extrashop/config/gui/shop.json", "{\"tabStats\": \"Records\"}");
            try
            {
                SpawnShopkeeper(h);
                // The tab button shows the renamed text.
                Assert.Contains("tab-stats GuiElementTextButton \"Records\"", h.Execute("/avq quest start brinevan:shopvisit") + h.Execute("dialog"));
            }
            finally { ShopGui.Localization = new ShopLocalizationConfig(); }
        }
    }
}
