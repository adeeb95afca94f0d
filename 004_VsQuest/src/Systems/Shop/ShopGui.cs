using System;
using System.Linq;
using ArcanumLib.Helpers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Systems.Shop
{
    /// <summary>
    /// Client shop window opened by <see cref="OpenShopMessage"/>: the player's reputation and
    /// currencies, then one row per item (name, cost, lock/purchase state) with a buy button that
    /// sends <see cref="BuyShopItemMessage"/> on the shop channel. After a buy the window asks
    /// for its fresh contents with a buy message that names no item, which the server answers with
    /// an OpenShopMessage that recomposes the open window.
    /// </summary>
    public class ShopGui : GuiDialog
    {
        public static GuiThemeConfig Theme = new GuiThemeConfig();
        /// <summary>Shop texts of the loaded config/gui/shop.json (ShopGuiConfigLoader).</summary>
        public static ShopLocalizationConfig Localization = new ShopLocalizationConfig();

        private OpenShopMessage message;

        public override string ToggleKeyCombinationCode => null;

        public string ShopId => message?.ShopId;

        public ShopGui(ICoreClientAPI capi, OpenShopMessage message) : base(capi)
        {
            this.message = message;
            Compose();
        }

        public static void ShowFromMessage(OpenShopMessage message, ICoreClientAPI capi)
        {
            if (message == null) return;
            var open = capi.Gui.OpenedGuis.OfType<ShopGui>().FirstOrDefault(g => g.ShopId == message.ShopId);
            if (open != null)
            {
                open.message = message;
                open.Compose();
                return;
            }
            new ShopGui(capi, message).TryOpen();
        }

        private static string L(string text, params object[] args) => LocalizationUtils.GetSafe(text ?? "", args);

        private string CurrencyLine()
        {
            var keys = message.CurrencyKeys ?? Array.Empty<string>();
            var amounts = message.CurrencyAmounts ?? Array.Empty<int>();
            var names = message.CurrencyNameKeys ?? Array.Empty<string>();
            if (keys.Length == 0) return $"{L(Localization.currencyName)}: {message.Currency}";
            return string.Join("  ", keys.Select((k, i) =>
                $"{L(i < names.Length && !string.IsNullOrWhiteSpace(names[i]) ? names[i] : k)}: {(i < amounts.Length ? amounts[i] : 0)}"));
        }

        /// <summary>The row text of one item: name (the item's own where the shop gives none), cost, and its lock or purchase state.</summary>
        public string RowText(ShopItemData item)
        {
            string name = !string.IsNullOrWhiteSpace(item.DisplayName) ? L(item.DisplayName) : !string.IsNullOrWhiteSpace(item.NameKey) ? L(item.NameKey)
                : CollectibleNameResolver.GetDisplayName(capi, item.ItemCode) ?? item.ItemCode;
            string cost = item.Cost > 0 ? $"{item.Cost} {L(item.CostCurrency ?? Localization.currencyShort)}" : L(Localization.itemFree);
            string state = item.IsLocked
                ? (item.RequiredReputation > 0 ? L(Localization.itemRepLocked, 0, item.RequiredReputation) : L(Localization.itemLocked))
                : item.MaxPurchases > 0 && item.PurchasesMade >= item.MaxPurchases ? L(Localization.itemPurchased) : "";
            return $"{name} — {cost} {state}".TrimEnd();
        }

        private void Compose()
        {
            const double width = 520;
            double y = 30;
            var bgBounds = ElementBounds.Fill.WithFixedPadding(10);
            var composer = capi.Gui.CreateCompo("vsquest-shop-" + message.ShopId, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(L(Localization.shopTitle), () => TryClose())
                .BeginChildElements(bgBounds);

            composer.AddStaticText($"{L(Localization.reputationLabel)}: {message.Reputation}", CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width, 20), "reputation");
            y += 22;
            composer.AddStaticText(CurrencyLine(), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width, 20), "currency");
            y += 30;

            foreach (var item in message.ShopItems ?? Array.Empty<ShopItemData>())
            {
                if (item?.ItemCode == null) continue;
                string code = item.ItemCode;
                composer.AddStaticText(RowText(item), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width - 90, 24), "item-" + code);
                if (!item.IsLocked)
                {
                    composer.AddSmallButton(L(Localization.buyButton), () => Buy(code), ElementBounds.Fixed(width - 80, y, 80, 24), EnumButtonStyle.Normal, "buy-" + code);
                }
                y += 28;
            }

            SingleComposer = composer.EndChildElements().Compose();
        }

        /// <summary>Asks the server to buy the item (the answer is a case animation or a chat line), then for the shop's fresh contents;
        /// a case's animation closes this window, so a case buy asks for none.</summary>
        public bool Buy(string itemCode)
        {
            var item = message.ShopItems?.FirstOrDefault(i => i?.ItemCode == itemCode);
            var channel = capi.Network.GetChannel(ShopNetworkHandler.ChannelName);
            channel.SendPacket(new BuyShopItemMessage { ShopId = message.ShopId, ItemCode = itemCode, Cost = item?.Cost ?? 0 });
            if (item?.CasePoolNames == null || item.CasePoolNames.Length == 0) channel.SendPacket(new BuyShopItemMessage { ShopId = message.ShopId });
            return true;
        }
    }
}
