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
using VsQuest.Systems.LootChest;
using VsQuest.Systems.NearPlayer;
using Vintagestory.API.Util;
using VsQuest.Systems.PrivateShop;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Shop;
using VsQuest.Systems.Transmog;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    public class Part004_EconomyTests
    {
        static long SpawnShopkeeper(Host h) => h.Spawn("brinevan:shopkeeper", h.Player.Entity.Pos.XYZ.Add(2, 0, 2)).EntityId;

        static T Open<T>(Host h) where T : GuiDialog => h.Capi.Gui.OpenedGuis.OfType<T>().SingleOrDefault();

        static int Count(Host h, string code) => h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == code).Sum(s => s.StackSize));

        static ItemStack Find(Host h, string code) => h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i)
            .FirstOrDefault(s => s?.Itemstack?.Collectible?.Code?.ToString() == code)?.Itemstack);

        static void Buy(Host h, string itemCode)
        {
            h.OnClient(() => Open<ShopGui>(h).Buy(itemCode));
            h.Pump();
        }

        /// <summary>The buy packet the shop window sends (the window itself closes while a case opens).</summary>
        static void BuyPacket(Host h, string itemCode)
        {
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel(ShopNetworkHandler.ChannelName)).SendPacket(new BuyShopItemMessage { ShopId = "brinevan:warden", ItemCode = itemCode }));
            h.Pump();
        }

        [Fact]
        public void TheShopOpensSellsACaseWhoseReelLandsOnTheResultAndClaimingGivesTheQualityItem()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            Assert.Contains("[dialog opened] ShopGui", h.Execute("/avq quest start brinevan:shopvisit"));
            Assert.Contains("case:warden — 5 cur", h.Execute("dialog"));
            Assert.Contains("[dialog opened] CaseOpenAnimationGui", h.Execute("click buy-case:warden"));
            Assert.Contains("Currency 'gold' for Player1: 5", h.Execute("/avq cur get Player1 gold"));

            string landed = h.Execute("tick 320");
            Assert.Contains("[dialog closed] CaseOpenAnimationGui", landed);
            Assert.Contains("got <font color=\"#9CA3AF\">Quest token [WORN]</font> from a case!", landed);
            Assert.Contains("brinevan:questtoken x1 {brinevan:actionitemid=brinevan:wardentoken", h.Execute("inv"));
        }

        [Fact]
        public void ShopPityGuaranteesTheMasterworkOnTheThirdCaseAndTheCaseCostIsRefusedWithoutGold()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq quest start brinevan:shopvisit");
            Buy(h, "case:warden");
            Assert.Null(Open<CaseOpenAnimationGui>(h));
            Assert.Contains("Not enough currency.", h.OutputSince(0));

            h.Execute("/avq cur add Player1 gold 15");
            for (int i = 0; i < 3; i++)
            {
                BuyPacket(h, "case:warden");
                h.Tick(12 * 20 + 80);
            }
            var qualities = h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(inv => inv)
                .Where(s => s?.Itemstack != null).SelectMany(s => Enumerable.Repeat(s.Itemstack.Attributes.GetString("brinevan:qualityId"), s.StackSize)).Where(q => q != null).ToList());
            Assert.Equal(new[] { "masterwork", "worn", "worn" }, qualities.OrderBy(q => q));
        }

        [Fact]
        public void PrivateShopCommandsListShowAndReloadTheConfiguredShops()
        {
            var h = Hosts.Start();
            Assert.Contains("[brinevan:landoffice]  items=1  survey=True  currency=brinevan:questtoken", h.Execute("/avq privateshop list"));
            Assert.Contains("plot", h.Execute("/avq privateshop info brinevan:landoffice"));
            Assert.Contains("not found", h.Execute("/avq privateshop info nope"));
            Assert.Contains("1", h.Execute("/avq privateshop reload"));
        }

        [Fact]
        public void ThePrivateShopAsksForTheSurveyFirstThenSellsThePlotForTokens()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            Assert.Contains("[dialog opened] PrivateShopGui", h.Execute("/avq quest start brinevan:landvisit"));
            h.Execute("hold brinevan:questtoken 3");
            // Before the survey the window offers the survey; the plot's row takes no click.
            h.Execute("click 380 150");
            Assert.Equal(3, Count(h, "brinevan:questtoken"));
            Assert.Contains("[dialog opened] QuizDialogGui", h.Execute("click 190 251"));
            Assert.Equal("brinevan:landsurvey", Open<QuizDialogGui>(h).Message.QuizId);
            Assert.Contains("\"Done: 1/1\"", h.Execute("click option-1") + h.Execute("dialog"));
            Assert.True(Open<QuizDialogGui>(h).Message.Passed);
            Assert.Equal(50, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetInt("landclaimallowance")));

            foreach (var line in new[] { "key escape", "/avq quest forgive brinevan:landvisit", "/avq quest start brinevan:landvisit", "tick 2" }) h.Execute(line);
            Assert.Contains("[chat] Purchased.", h.Execute("click 380 135"));
            Assert.Equal(150, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetInt("landclaimallowance")));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        static bool Unlocked(Host h, string id) => h.OnServer(() => h.Sapi.ModLoader.GetModSystem<AchievementSystem>().IsUnlocked(h.Player, id));

        static void Claim(Host h, string id)
        {
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel("vsquest:ach")).SendPacket(new ClaimRewardMsg { id = id }));
            h.Pump();
        }

        [Fact]
        public void AchievementCommandsListGrantResetAndRegrantAndTheFirstEarnerKeepsTheUniqueRewardUntilFreed()
        {
            var h = Hosts.Start();
            const string Ach = "brinevan:firstwarden";
            Assert.Contains("Achievements (4): brinevan:firstwarden", h.Execute("/avq ach list"));
            Assert.Contains("Granted 'brinevan:firstwarden' to Player1.", h.Execute("/avq ach grant " + Ach));
            Assert.True(Unlocked(h, Ach));

            Claim(h, Ach);
            Assert.Equal(1, Count(h, "brinevan:sunhood"));
            Assert.Contains("firstwarden: Player1", h.Execute("/avq ach first"));

            Assert.Contains("Reset 'brinevan:firstwarden' for Player1.", h.Execute("/avq ach reset " + Ach));
            Assert.False(Unlocked(h, Ach));
            Assert.Contains("Granted 1 rewarded achievement(s) to Player1, unclaimed: brinevan:firstwarden", h.Execute("/avq ach testrewards"));
            Claim(h, Ach);
            Assert.Equal(2, Count(h, "brinevan:sunhood"));
            Claim(h, Ach);
            Assert.Equal(2, Count(h, "brinevan:sunhood"));

            Assert.Contains("freed", h.Execute("/avq ach first firstwarden"));
            Assert.Contains("No first-reward claims yet.", h.Execute("/avq ach first"));
            Assert.Contains("not found", h.Execute("/avq ach grant nope"));
        }

        static void Sends<T>(Host h, string channel, T message)
        {
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel(channel)).SendPacket(message));
            h.Tick();
        }

        static void PutIn(Host h, string inventoryId, int slot, string code, int size) => h.OnServer(() =>
        {
            var inv = h.Player.InventoryManager.GetInventory(inventoryId);
            inv[slot].Itemstack = new ItemStack(h.Sapi.World.GetItem(new AssetLocation(code)), size);
            inv[slot].MarkDirty();
        });

        [Fact]
        public void DisenchantingTokensAtTheShopkeeperRefundsShopCurrency()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            h.Execute("interact " + keeper);
            Assert.Contains("[dialog opened] DisenchantGui", h.Execute("click disenchant") + h.Execute("tick 1"));

            string inv = "disenchant-" + h.Player.PlayerUID;
            h.Execute("hold brinevan:questtoken 3");
            Assert.EndsWith("[inv] " + inv + " (6 slots)", h.Execute("inv"));
            Assert.Contains(inv + " 0: brinevan:questtoken x3; hand: empty", h.Execute("put 0"));
            // The window's button checks the client's copy of the slots, which the host does not fill: its request is sent.
            Sends(h, "brinevan:disenchant", new DisenchantRequestMessage { InventoryId = inv });
            Assert.Contains("Currency 'gold' for Player1: 2", h.Execute("/avq cur get Player1 gold"));
            Assert.Null(Open<DisenchantGui>(h));
        }

        [Fact]
        public void DisenchantRefusesAnItemTheShopDoesNotSellAndClosingHandsTheItemsBack()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            foreach (var line in new[] { "interact " + keeper, "click disenchant", "tick 1", "hold brinevan:sunhood", "click disenchantSlot0 0", "hold brinevan:questtoken", "click disenchantSlot1 1" }) h.Execute(line);
            Sends(h, "brinevan:disenchant", new DisenchantRequestMessage { InventoryId = "disenchant-" + h.Player.PlayerUID });
            Assert.Contains("Currency 'gold' for Player1: 0", h.Execute("/avq cur get Player1 gold"));
            Assert.NotNull(Open<DisenchantGui>(h));

            Assert.Contains("[dialog closed] DisenchantGui", h.Execute("key escape") + h.Execute("tick 1"));
            Assert.Equal(1, Count(h, "brinevan:sunhood"));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        static void PutActionItem(Host h, string inventoryId, int slot, string actionItemId) => h.OnServer(() =>
        {
            var entry = h.Sapi.ModLoader.GetModSystem<ItemSystem>().ActionItemRegistry[actionItemId];
            var stack = new ItemStack(h.Sapi.World.GetItem(new AssetLocation(entry.itemCode)), 1);
            ItemAttributeUtils.ApplyActionItemAttributes(stack, entry);
            var inv = h.Player.InventoryManager.GetInventory(inventoryId);
            inv[slot].Itemstack = stack;
            inv[slot].MarkDirty();
        });

        /// <summary>The helm bought at the shop as an action item, then the tailor copies the hat's look onto it.</summary>
        static string Transmogged(Host h)
        {
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 1");
            h.Execute("/avq quest start brinevan:shopvisit");
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("key escape");
            h.Execute("/avq quest start brinevan:tailorvisit");
            string opened = h.Execute("tick 1");
            h.Execute("click sourceSlot 0");
            h.Execute("hold brinevan:festivehat");
            h.Execute("click targetSlot 1");
            h.Execute("click applyBtn");
            return opened + h.Execute("tick 220");
        }

        [Fact]
        public void TheTailorCopiesTheHatsLookOntoTheWardensHelm()
        {
            var h = Hosts.Start();
            string shown = Transmogged(h);
            Assert.Contains("[dialog opened] TransmogGui", shown);
            Assert.Contains("[dialog closed] TransmogGui", shown);
            Assert.Contains("brinevan:wardenhelm x1 {brinevan:actionitemid=brinevan:wardenhelm", h.Execute("inv"));
            Assert.Contains("brinevan:transmog=brinevan:festivehat", h.Execute("inv"));
            Assert.Equal(0, Count(h, "brinevan:festivehat"));
        }

        [Fact]
        public void TransmogRefusesAPlainItemAsSourceAndATargetOfAnotherSlot()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:tailorvisit");
            h.Tick();
            string inv = "transmog-" + h.Player.PlayerUID;
            PutIn(h, inv, 0, "brinevan:festivehat", 1);
            PutActionItem(h, inv, 1, "brinevan:wardenhelm");
            Sends(h, "brinevan:transmog", new TransmogApplyMessage { InventoryId = inv });
            Assert.NotNull(Open<TransmogGui>(h));

            PutActionItem(h, inv, 0, "brinevan:wardenhelm");
            PutIn(h, inv, 1, "brinevan:questtoken", 1);
            Sends(h, "brinevan:transmog", new TransmogApplyMessage { InventoryId = inv });
            Assert.Null(Find(h, "brinevan:wardenhelm")?.Attributes.GetString("brinevan:transmog"));
            Assert.Equal(0, Count(h, "brinevan:festivehat"));
            h.OnClient(() => Open<TransmogGui>(h).TryClose());
            h.Tick();
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void RenderPatchesShowTheTransmoggedLookInIconsWornShapesAndSkins()
        {
            var h = Hosts.Start();
            Transmogged(h);
            var helm = Find(h, "brinevan:wardenhelm");
            string Look(Func<ItemStack> f) => h.OnClient(() => f()?.Collectible?.Code?.ToString());

            var renderer = new InventoryItemRenderer(h.Client);
            Assert.Equal("brinevan:festivehat", Look(() => { renderer.RenderItemstackToGui(new DummySlot(helm), 0, 0, 0, 32, -1, 0); return renderer.LastRenderedStack; }));
            Assert.Equal("brinevan:festivehat", Look(() => { InventoryItemRenderer.GetItemStackRenderInfo(h.Client, new DummySlot(helm), EnumItemRenderTarget.Gui, 0); return InventoryItemRenderer.LastRenderInfoStack; }));
            // Worn (the helm put into the head slot of the character inventory), the player's skin shows the hat.
            string where = h.Execute("inv");
            int slot = int.Parse(System.Text.RegularExpressions.Regex.Match(where, @"hotbar-player1uid[^\[]*?\n  (\d+): brinevan:wardenhelm").Groups[1].Value);
            foreach (var line in new[] { "inv hotbar", "take " + slot, "inv character", "put 0", "tick 1" }) h.Execute(line);
            Assert.Equal("brinevan:festivehat", Look(() => h.ClientPlayer.Entity.GetBehavior<EntityBehaviorTexturedClothing>().SkinStacks.Single()));

            h.OnServer(() =>
            {
                string[] deleted = null;
                EntityBehaviorContainer.addGearToShape(h.Sapi, h.Player.Entity, null, new Shape(), helm, null, "head", "", ref deleted, null, null);
            });
            Assert.Contains("Transmog worn render: brinevan:wardenhelm (shape of brinevan:festivehat, attachable: True)", h.OutputSince(0));
        }

        static string OpenReroll(Host h)
        {
            h.Execute("interact " + SpawnShopkeeper(h));
            h.Execute("click accept-brinevan:rerollvisit");
            return "reroll-" + h.Player.PlayerUID;
        }

        [Fact]
        public void RerollingTwoWardenItemsGivesTheOtherItemOfTheirGroup()
        {
            var h = Hosts.Start();
            long keeper = SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 2");
            h.Execute("interact " + keeper);
            Assert.Contains("[dialog opened] RerollGui", h.Execute("click accept-brinevan:rerollvisit"));
            h.Execute("/avq quest start brinevan:shopvisit");
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("click rerollSource 0");
            h.Execute("click buy-brinevan:wardenhelm");
            h.Execute("click rerollTarget 1");
            Assert.Contains("[dialog closed] RerollGui", h.Execute("click rerollBtn"));
            Assert.Contains("brinevan:festivehat x1 {brinevan:actionitemid=brinevan:wardenhood", h.Execute("inv"));
            Assert.Equal(0, Count(h, "brinevan:wardenhelm"));
        }

        [Fact]
        public void RerollRefusesItemsOfNoGroupAndClosingReturnsThem()
        {
            var h = Hosts.Start();
            string inv = OpenReroll(h);
            PutActionItem(h, inv, 0, "brinevan:wardenhelm");
            PutActionItem(h, inv, 1, "brinevan:wardentoken");
            Sends(h, VsQuestNetworkRegistry.RerollGuiChannel, new ExecuteRerollMessage { InventoryId = inv });
            Assert.NotNull(Open<RerollGui>(h));
            Assert.Equal(0, Count(h, "brinevan:festivehat"));

            h.OnClient(() => Open<RerollGui>(h).TryClose());
            h.Tick();
            Assert.Equal(1, Count(h, "brinevan:wardenhelm"));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }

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
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
            h.Tick(30);
            Assert.Equal(2, Count(h, "brinevan:questtoken"));
            Assert.Contains("You already opened this chest.", h.Execute("use " + at));
            h.Tick(30);
            Assert.Equal(2, Count(h, "brinevan:questtoken"));
        }

        [Fact]
        public void AnAdminSneakUseOpensTheLootChestConfigAndASavedConfigChangesTheLoot()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            var pos = h.Player.Entity.Pos.AsBlockPos.Add(2, 0, 0);
            h.Execute("place brinevan:lootchest " + at);
            h.Execute("keys shift");
            h.Execute("use " + at);
            h.Execute("keys");
            var dialog = Open<LootChestConfigGui>(h);
            Assert.Equal("brinevan:questtoken", dialog.Config.entries.Single().itemCode);

            var cfg = dialog.Config;
            cfg.entries[0].itemCode = "brinevan:sunhood";
            h.OnClient(() => ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(pos, 2001, SerializerUtil.Serialize(LootChestConfigSerializer.ToData(cfg))));
            h.Pump();
            h.Execute("use " + at);
            h.Tick(30);
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
            Assert.Equal(2, Count(h, "brinevan:sunhood"));
        }

        [Fact]
        public void WalkingUpToTheNearPlayerBlockUnlocksItsAchievementAndSneakUseOpensItsConfig()
        {
            var h = Hosts.Start();
            string at = Near(h, 2);
            h.Execute("place brinevan:nearplayer " + at);
            Assert.False(Unlocked(h, "brinevan:firstwarden"));
            h.Tick(25);
            Assert.True(Unlocked(h, "brinevan:firstwarden"));

            h.Execute("keys shift");
            h.Execute("use " + at);
            h.Execute("keys");
            Assert.Equal("brinevan:firstwarden", Open<NearPlayerConfigGui>(h).Config.achievementId);
        }

        static Host StartWithModConfig(string file, string json)
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "ModConfig"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "ModConfig", file), json);
            return Host.Start(dataPath: data);
        }

        static void ClaimSeasonReward(Host h, int level, bool premium) => Sends(h, "vsquest:sp", new SeasonPassClaimMessage { Level = level, IsPremium = premium });

        [Fact]
        public void ACompletedQuestLevelsTheSeasonPassAndItsFreeRewardIsClaimedOnce()
        {
            var h = StartWithModConfig("brinevan-config.json", "{ \"SeasonPass\": { \"Enabled\": true } }");
            Assert.Contains("[dialog opened] SeasonPassGui", h.Execute(".seasonpass"));
            h.Execute("tick 1");
            h.Execute("click 440 316");
            h.Execute("tick 1");
            h.Execute("click 344 173");
            Assert.Equal(0, Count(h, "brinevan:questtoken"));

            h.Execute("/avq quest start brinevan:landvisit");
            h.Execute("/avq quest complete brinevan:landvisit");
            h.Execute("key escape");
            h.Execute("tick 1");
            h.Execute("click 344 173");
            h.Execute("tick 1");
            h.Execute("click 344 173");
            h.Execute("tick 1");
            Assert.Contains("0: brinevan:questtoken x3", h.Execute("inv"));
            ClaimSeasonReward(h, 1, false);
            ClaimSeasonReward(h, 1, true);
            Assert.Equal(3, Count(h, "brinevan:questtoken"));
            Assert.Contains("Currency 'gold' for Player1: 0", h.Execute("/avq cur get Player1 gold"));
        }

        static string WaitFor(Host h, string text)
        {
            int start = h.Output.Count;
            for (int i = 0; i < 100 && !h.OutputSince(start).Contains(text); i++) { System.Threading.Thread.Sleep(20); h.Tick(); }
            return h.OutputSince(start);
        }

        [Fact]
        public void ImportingTheProfileTakesTheBossKillsTheWebsiteHoldsOnce()
        {
            using var backend = WebBackend.Start();
            var h = StartWithModConfig("brinevan-db.json", "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            var sync = h.Sapi.ModLoader.GetModSystem<QuestSystem>().GetDbSyncService();
            sync.QueueEncounterRecord(h.Player.PlayerUID, "Player1", "wolftrial", "normal", "time", 90, 3, 0, 600, true);
            sync.QueueEncounterRecord(h.Player.PlayerUID, "Player1", "wolftrial", "normal", "time", 80, 3, 0, 600, true);
            Assert.True(sync.Flush().Result);

            string said = h.Execute("/avq quest start brinevan:importvisit");
            Assert.Contains("Profile imported: 1 boss kill record(s), 0 quest(s).", said + WaitFor(h, "Profile imported"));
            var progression = h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>();
            Assert.Equal(2, h.OnServer(() => progression.GetKillCount(h.Player.PlayerUID, "wolftrial")));

            h.Execute("/avq quest complete brinevan:importvisit");
            h.Execute("/avq quest forgive brinevan:importvisit");
            Assert.Contains("Your profile was already imported.", h.Execute("/avq quest start brinevan:importvisit"));
        }

        [Fact]
        public void ProfileImportSaysSoWhenTheWebsiteIsNotConnectedOrHoldsNoProfile()
        {
            var h = StartWithModConfig("brinevan-db.json", "{ \"enableSync\": false }");
            Assert.Contains("The website is not connected.", h.Execute("/avq quest start brinevan:importvisit"));

            using var backend = WebBackend.Start();
            h = StartWithModConfig("brinevan-db.json", "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            h.Execute("/avq quest start brinevan:importvisit");
            Assert.Contains("No profile of yours was found on the website.", WaitFor(h, "No profile"));
            Assert.Contains("DB import: 0 boss kills", h.Execute("/avq backfill Player1"));
        }

        [Fact]
        public void AShopItemNeedsItsReputationAndACappedItemSellsOnlyOnce()
        {
            var h = Hosts.Start();
            SpawnShopkeeper(h);
            h.Execute("/avq cur add Player1 gold 10");
            // The shop shows no Buy for an item whose reputation is lacking; the server refuses the buy all the same.
            Assert.Contains("brinevan:sunhood — 1 cur Rep: 0/5", h.Execute("/avq quest start brinevan:shopvisit") + h.Execute("dialog"));
            Assert.Contains("no element buy-brinevan:sunhood", h.Execute("click buy-brinevan:sunhood"));
            BuyPacket(h, "brinevan:sunhood");
            Assert.Contains("You lack experience.", h.OutputSince(0));
            Assert.Equal(0, Count(h, "brinevan:sunhood"));

            h.Execute("/avq rep add Player1 warden 5");
            h.Execute("key escape");
            h.Execute("/avq quest forgive brinevan:shopvisit");
            h.Execute("/avq quest start brinevan:shopvisit");
            h.Execute("click buy-brinevan:sunhood");
            BuyPacket(h, "brinevan:sunhood");
            Assert.Equal(1, Count(h, "brinevan:sunhood"));
            Assert.Contains("Currency 'gold' for Player1: 9", h.Execute("/avq cur get Player1 gold"));
        }

        [Fact]
        public void AShopBuyIsRefusedAwayFromTheShopkeeper()
        {
            var h = Hosts.Start();
            h.Execute("/avq cur add Player1 gold 10");
            BuyPacket(h, "brinevan:questtoken");
            Assert.Equal(0, Count(h, "brinevan:questtoken"));
            Assert.Contains("Currency 'gold' for Player1: 10", h.Execute("/avq cur get Player1 gold"));
        }
    }
}
