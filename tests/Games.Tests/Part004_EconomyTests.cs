using System;
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VsQuest;
using VsQuest.Systems.PrivateShop;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Shop;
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
            h.Execute("/avq quest start brinevan:shopvisit");
            var shop = Open<ShopGui>(h);
            Assert.NotNull(shop);
            Assert.Equal("brinevan:warden", shop.ShopId);

            h.Execute("/avq cur add Player1 gold 10");
            Buy(h, "case:warden");
            var reel = Open<CaseOpenAnimationGui>(h);
            Assert.NotNull(reel);
            Assert.Contains("Currency 'gold' for Player1: 5", h.Execute("/avq cur get Player1 gold"));

            h.Tick(12 * 20 + 80);
            Assert.Null(Open<CaseOpenAnimationGui>(h));
            var token = Find(h, "brinevan:questtoken");
            Assert.NotNull(token);
            Assert.Equal("brinevan:wardentoken", token.Attributes.GetString("brinevan:actionitemid"));
            Assert.Equal("worn", token.Attributes.GetString("brinevan:qualityId"));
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

        static void PrivateShopSends<T>(Host h, T message)
        {
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel("brinevan:privateshop")).SendPacket(message));
            h.Pump();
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
            long keeper = SpawnShopkeeper(h);
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel("brinevan")).SendPacket(new QuestAcceptedMessage { questId = "brinevan:landvisit", questGiverId = keeper }));
            h.Pump();
            Assert.NotNull(Open<PrivateShopGui>(h));
            h.Execute("hold brinevan:questtoken 3");

            PrivateShopSends(h, new BuyPrivateShopItemMessage { ShopkeeperEntityId = keeper, ItemId = "plot", Quantity = 1 });
            Assert.Contains("Take the survey first.", h.OutputSince(0));

            PrivateShopSends(h, new StartPrivateShopSurveyMessage { ShopkeeperEntityId = keeper });
            var quiz = Open<QuizDialogGui>(h);
            Assert.Equal("brinevan:landsurvey", quiz.Message.QuizId);
            h.OnClient(() => quiz.Send(1, false));
            h.Pump();
            Assert.True(Open<QuizDialogGui>(h).Message.Passed);
            Assert.Equal(50, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetInt("landclaimallowance")));

            PrivateShopSends(h, new BuyPrivateShopItemMessage { ShopkeeperEntityId = keeper, ItemId = "plot", Quantity = 1 });
            Assert.Equal(150, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetInt("landclaimallowance")));
            Assert.Equal(1, Count(h, "brinevan:questtoken"));
        }
    }
}
