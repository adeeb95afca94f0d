using System;
using System.Linq;
using ArcanumLib.Helpers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Systems.Shop
{
    /// <summary>
    /// Client shop window opened by <see cref="OpenShopMessage"/>, in two tabs. Shop: the player's reputation,
    /// rank and next rank, currencies and the event's end, then one row per item (name, cost, lock/purchase
    /// state and its status) with a hover text of its case lines and a buy button; a buy asks first, and
    /// its confirmation sends <see cref="BuyShopItemMessage"/> on the shop channel. Stats: the encounter's
    /// kills, buffs, the player's stats and the global records. After a buy the window asks
    /// for its fresh contents with a buy message that names no item, which the server answers with
    /// an OpenShopMessage that recomposes the open window.
    /// </summary>
    public class ShopGui : GuiDialog
    {
        public static GuiThemeConfig Theme = new GuiThemeConfig();
        /// <summary>Shop texts of the loaded config/gui/shop.json (ShopGuiConfigLoader).</summary>
        public static ShopLocalizationConfig Localization = new ShopLocalizationConfig();

        private OpenShopMessage message;
        private bool statsTab;
        private ShopItemData pendingConfirm;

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
                open.pendingConfirm = null;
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

        /// <summary>The row text of one item: name (the item's own where the shop gives none), cost, its lock or purchase state and the server's status text.</summary>
        public string RowText(ShopItemData item)
        {
            string state = item.IsLocked
                ? (item.RequiredReputation > 0 ? L(Localization.itemRepLocked, message.Reputation, item.RequiredReputation) : L(Localization.itemLocked))
                : item.MaxPurchases > 0 && item.PurchasesMade >= item.MaxPurchases ? L(Localization.itemPurchased) : "";
            string status = string.IsNullOrWhiteSpace(item.StatusText) ? "" : $"({item.StatusText})";
            return string.Join(" ", new[] { Name(item), "—", Cost(item), state, status }.Where(part => part != ""));
        }

        private string Name(ShopItemData item) => !string.IsNullOrWhiteSpace(item.DisplayName) ? L(item.DisplayName) : !string.IsNullOrWhiteSpace(item.NameKey) ? L(item.NameKey)
            : CollectibleNameResolver.GetDisplayName(capi, item.ItemCode) ?? item.ItemCode;

        /// <summary>The price: the currency, and the item it also takes.</summary>
        private string Cost(ShopItemData item)
        {
            string cost = item.Cost > 0 ? $"{item.Cost} {L(item.CostCurrency ?? Localization.currencyShort)}" : "";
            if (!string.IsNullOrWhiteSpace(item.CostItem))
                cost = (cost == "" ? "" : cost + " + ") + $"{item.CostItemCount} {CollectibleNameResolver.GetDisplayName(capi, item.CostItem) ?? item.CostItem}";
            return cost == "" ? L(Localization.itemFree) : cost;
        }

        /// <summary>A case item's name: an action item's of itemconfig, a collectible's own, else the server's text (a rune case's).</summary>
        private string PoolName(string code) => capi.ModLoader.GetModSystem<ItemSystem>(true)?.ActionItemRegistry.TryGetValue(code, out var action) == true && !string.IsNullOrWhiteSpace(action?.name)
            ? L(action.name) : CollectibleNameResolver.GetDisplayName(capi, code) ?? L(code);

        /// <summary>The hover lines of an item: a case's contents (named) and chances, lore (a line each part), effective chances, opens, progression bonuses, pity; a bonus drop.</summary>
        public string TooltipText(ShopItemData item)
        {
            var lines = new System.Collections.Generic.List<string>();
            var names = item.CasePoolNames ?? Array.Empty<string>();
            var chances = item.CasePoolChances ?? Array.Empty<float>();
            if (names.Length > 0)
                lines.Add(L(Localization.tooltipContents, string.Join(", ", names.Select((n, i) => PoolName(n) + (i < chances.Length ? $" {chances[i]:0.#}%" : "")))));
            if (!string.IsNullOrWhiteSpace(item.CaseLoreDescription)) lines.AddRange(item.CaseLoreDescription.Split("<br>"));
            if (!string.IsNullOrWhiteSpace(item.EffectiveChancesText)) lines.Add(L(Localization.tooltipChances, item.EffectiveChancesText));
            if (names.Length > 0) lines.Add(L(Localization.tooltipOpened, item.CaseOpens));
            if (item.ProgressionShimmeringCap > 0) lines.Add(L(Localization.tooltipShimmering, item.ProgressionShimmeringBonus, item.ProgressionShimmeringCap));
            if (item.ProgressionRadiantCap > 0) lines.Add(L(Localization.tooltipRadiant, item.ProgressionRadiantBonus, item.ProgressionRadiantCap));
            if (item.ProgressionAbyssalCap > 0) lines.Add(L(Localization.tooltipAbyssal, item.ProgressionAbyssalBonus, item.ProgressionAbyssalCap));
            var pity = new System.Collections.Generic.List<string>();
            if (item.PityRadiantCap > 0) pity.Add($"{L(Localization.tooltipRadiantLabel)} {item.PityRadiantCurrent}/{item.PityRadiantCap}");
            if (item.PityAbyssalCap > 0) pity.Add($"{L(Localization.tooltipAbyssalLabel)} {item.PityAbyssalCurrent}/{item.PityAbyssalCap}");
            if (pity.Count > 0) lines.Add(L(Localization.tooltipGuarantee) + " " + string.Join(", ", pity));
            if (!string.IsNullOrWhiteSpace(item.BonusDropText)) lines.Add(item.BonusDropText);
            return string.Join("\n", lines);
        }

        /// <summary>The event's end as the seasonal event tab gives it: days and hours, or hours and minutes, left.</summary>
        private string EventEndsText()
        {
            var left = DateTimeOffset.FromUnixTimeMilliseconds(message.EventEndsAtUnixMs) - DateTimeOffset.UtcNow;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return left.TotalDays >= 1 ? L("brinevan:event-timer-days", (int)left.TotalDays, left.Hours) : L("brinevan:event-timer-hours", left.Hours, left.Minutes);
        }

        private void Compose()
        {
            const double width = 520;
            double y = 30;
            var bgBounds = ElementBounds.Fill.WithFixedPadding(10);
            var composer = capi.Gui.CreateCompo("vsquest-shop-" + message.ShopId, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(L(pendingConfirm != null ? Localization.confirmTitle : Localization.shopTitle), () => TryClose())
                .BeginChildElements(bgBounds);
            void Line(string text, string key)
            {
                composer.AddStaticText(text, CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width, 20), key);
                y += 22;
            }

            if (pendingConfirm != null)
            {
                // The confirmation stands in for the shop until the player buys or cancels.
                string code = pendingConfirm.ItemCode;
                Line(L(Localization.confirmBody, Name(pendingConfirm), Cost(pendingConfirm)), "confirm-body");
                composer.AddSmallButton(L(Localization.confirmBuy), () => { pendingConfirm = null; Buy(code); Compose(); return true; }, ElementBounds.Fixed(0, y + 8, 120, 24), EnumButtonStyle.Normal, "confirm-buy");
                composer.AddSmallButton(L(Localization.confirmCancel), () => { pendingConfirm = null; Compose(); return true; }, ElementBounds.Fixed(130, y + 8, 120, 24), EnumButtonStyle.Normal, "confirm-cancel");
                SingleComposer = composer.EndChildElements().Compose();
                return;
            }

            composer.AddSmallButton(L(Localization.tabShop), () => { statsTab = false; Compose(); return true; }, ElementBounds.Fixed(0, y, 120, 24), EnumButtonStyle.Normal, "tab-shop");
            composer.AddSmallButton(L(Localization.tabStats), () => { statsTab = true; Compose(); return true; }, ElementBounds.Fixed(130, y, 120, 24), EnumButtonStyle.Normal, "tab-stats");
            y += 32;

            if (statsTab)
            {
                Line(L(Localization.statsTitle), "stats-title");
                if (message.TotalKillCount > 0) Line(L(Localization.masteryText, message.TotalKillCount), "mastery");
                var stats = message.PlayerStats ?? Array.Empty<string>();
                if (stats.Length == 0) Line(L(Localization.statsEmpty), "stats-empty");
                for (int i = 0; i < stats.Length; i++) Line(stats[i], "stat-" + i);
                if (!string.IsNullOrWhiteSpace(message.ProgressiveBuffText))
                {
                    if (!string.IsNullOrWhiteSpace(Localization.challengesHeader)) Line(L(Localization.challengesHeader), "challenges");
                    Line(message.ProgressiveBuffText, "buffs");
                }
                var records = message.GlobalRecords ?? Array.Empty<string>();
                for (int i = 0; i < records.Length; i++) Line(records[i], "record-" + i);
                SingleComposer = composer.EndChildElements().Compose();
                return;
            }

            Line($"{L(Localization.reputationLabel)}: {message.Reputation}", "reputation");
            if (!string.IsNullOrWhiteSpace(message.RankName)) Line(L(message.RankName), "rank");
            if (!string.IsNullOrWhiteSpace(message.NextRankName)) Line(L(Localization.nextRankText, L(message.NextRankName), message.Reputation, message.NextRankRequiredReputation), "nextrank");
            Line(CurrencyLine(), "currency");
            if (message.EventEndsAtUnixMs > 0) Line(EventEndsText(), "event-ends");
            y += 8;

            foreach (var item in message.ShopItems ?? Array.Empty<ShopItemData>())
            {
                if (item?.ItemCode == null) continue;
                string code = item.ItemCode;
                composer.AddStaticText(RowText(item), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width - 90, 24), "item-" + code);
                string tooltip = TooltipText(item);
                if (tooltip != "") composer.AddHoverText(tooltip, CairoFont.WhiteSmallText(), 300, ElementBounds.Fixed(0, y, width - 90, 24), "tip-" + code);
                if (!item.IsLocked)
                {
                    composer.AddSmallButton(L(Localization.buyButton), () => { pendingConfirm = item; Compose(); return true; }, ElementBounds.Fixed(width - 80, y, 80, 24), EnumButtonStyle.Normal, "buy-" + code);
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
