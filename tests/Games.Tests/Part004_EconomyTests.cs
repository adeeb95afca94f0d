using System;
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VsQuest;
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
    }
}
