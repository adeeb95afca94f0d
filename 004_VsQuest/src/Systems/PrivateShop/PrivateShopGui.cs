/*
 * Builds the client window for a private shop from an OpenPrivateShopMessage sent by the server.
 * The window holds a currency header, quantity-based purchase blocks, optional category tabs, an
 * item list of one or two columns that share one scroll position, and a footer. Each state change
 * (a new server message, a tab switch, opening or cancelling a confirmation) goes through
 * Recompose. Recompose discards the composer and builds a new one from data plus a few fields that
 * survive rebuilds: active tab, scroll offset, pending confirmation and typed quantities. Price
 * lines are the exception and are updated in place. Purchases and survey starts leave as packets
 * on the brinevan:privateshop channel, and ShowFromMessage is the static entry point that reuses
 * an instance it finds instead of creating a second one.
 */
using ArcanumLib.Gui.Controls;
using Cairo;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsQuest.Client.Gui;
using VsQuest.Utils;
using VsQuest.Utils.Systems.Trace;
using VsQuest.Utils.UI;

namespace VsQuest.Systems.PrivateShop
{
    /// <summary>
    /// Клиентский GUI приватной лавки: товары по категориям, количественные позиции
    /// и, пока опрос не пройден, кнопка «Пройти опрос»
    /// </summary>
    public class PrivateShopGui : GuiDialog
    {
        // === ключи элементов ввода количества и строки цены ===
        private const string KeyAllowanceInput = "ps-allowance-input";
        /// <summary>
        /// Each price key lets RefreshPrice find its rich text element after composition, and each
        /// input key lets Recompose write the stored quantity back into its number input.
        /// </summary>
        private const string KeyAllowancePrice = "ps-allowance-price";
        private const string KeyMaxAreasInput = "ps-maxareas-input";
        private const string KeyMaxAreasPrice = "ps-maxareas-price";

        /// <summary>
        /// No key combination toggles this dialog, so it opens only when code calls TryOpen on it.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        /// <summary>
        /// Closing the dialog also unregisters it from the client GUI system.
        /// </summary>
        public override bool UnregisterOnClose => true;

        /// <summary>
        /// Latest server snapshot. UpdateFromMessage replaces it whole, and every layout and price
        /// calculation reads from it.
        /// </summary>
        private OpenPrivateShopMessage data;
        /// <summary>
        /// Index into data.Categories. It is read only when there are at least two categories, and
        /// it is kept when a new message arrives.
        /// </summary>
        private int activeCategory = 0;
        private float shopScrollY;   // сквозной скролл списка товаров
        private PrivateShopItemData pendingConfirm;   // товар, ожидающий подтверждения; null — обычный вид лавки
        // Ввод количества кастом-позиций; цена пересчитывается локально.
        // Состояние между рендерами — не данные лавки.
        private int allowanceQty, maxAreasQty;
        /// <summary>
        /// Typed quantities for data.CustomItems, keyed by entry Id. Entries with a blank Id get no
        /// key and no block.
        /// </summary>
        private readonly Dictionary<string, int> customItemQty = new Dictionary<string, int>();

        public PrivateShopGui(ICoreClientAPI capi, OpenPrivateShopMessage data) : base(capi)
        {
            this.data = data;
            // A new ItemIconCache generation starts only when a window instance is created;
            // UpdateFromMessage does not call it.
            ItemIconCache.NewGeneration();
            // Quantities must exist before Recompose, because AddCustomBlock takes them as initial
            // values and the number inputs are filled from them after composing.
            ResetCalcState();
            Recompose();
            // TryOpen — вызывающий
        }

        /// <summary>
        /// Обновляет данные в уже открытом экземпляре — после успешной покупки сервер присылает
        /// свежий OpenPrivateShopMessage. Компоновка пересоздаётся полностью
        /// </summary>
        public void UpdateFromMessage(OpenPrivateShopMessage msg)
        {
            // A null message leaves the current view, quantities and confirmation as they are.
            if (msg == null) return;
            data = msg;
            pendingConfirm = null;   // подтверждение сгорает от любого сервер-сообщения
            // Typed quantities go back to the new message's defaults. activeCategory and
            // shopScrollY are kept, and Recompose later caps the scroll to the new content.
            ResetCalcState();
            Recompose();
        }

        /// <summary>
        /// Начальные количества кастом-позиций: default_quantity в пределах min/max позиции
        /// </summary>
        private void ResetCalcState()
        {
            // Without a CustomAllowance entry, the fallback 1 is passed together with a null
            // entry, so ClampQty stores 0; no block is drawn for it in that case.
            allowanceQty = ClampQty(data?.CustomAllowance, data?.CustomAllowance?.DefaultQuantity ?? 1);
            maxAreasQty = ClampQty(data?.CustomMaxAreas, data?.CustomMaxAreas?.DefaultQuantity ?? 1);
            customItemQty.Clear();
            if (data?.CustomItems != null)
            {
                foreach (var ci in data.CustomItems)
                {
                    // If two entries share an Id, the later one overwrites the earlier one's slot,
                    // so both read one stored quantity.
                    if (!string.IsNullOrWhiteSpace(ci?.Id)) customItemQty[ci.Id] = ClampQty(ci, ci.DefaultQuantity);
                }
            }
        }

        // кламп количества по min/max позиции держится и на клиенте
        private static int ClampQty(PrivateShopCustomEntryData e, int v)
        {
            // A missing entry yields 0 rather than a clamped value.
            if (e == null) return 0;
            // The lower bound is at least 1 and a MaxQuantity of 0 or less means no upper bound.
            // With Min 2, Max 10 and v 15 the result is 10; with Min 0, Max 0 and v -5 it is 1. If
            // Min exceeds Max, the outer Max wins: Min 12, Max 10, v 5 gives 12.
            var lo = Math.Max(1, e.MinQuantity);
            var hi = e.MaxQuantity > 0 ? e.MaxQuantity : int.MaxValue;
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>
        /// Высота шапки под фактические строки: валюта + allowance/max-areas + скидка + опрос
        /// </summary>
        private int ComputeHeaderHeight(string headerText)
        {
            // считаем только теги <br>
            var lines = Regex.Matches(headerText ?? "", "<br[^>]*>", RegexOptions.IgnoreCase).Count;
            // Lines are the number of <br> tags plus one, at 18 px each plus 12. Two tags give 3
            // lines and 66 px; no tags give 30, which is raised to the 34 minimum.
            var lineCount = Math.Max(1, lines + 1);
            return Math.Max(34, lineCount * 18 + 12);
        }

        /// <summary>
        /// Builds the whole window from data and the surviving fields, then restores the scroll and
        /// the input values. It is called from construction, updates, tab clicks and confirmation
        /// exits.
        /// </summary>
        private void Recompose()
        {
            // The entire build is guarded: any exception disposes the partly built composer and
            // closes the window instead of leaving it half drawn.
            try
            {
            // While a confirmation is pending, the shop layout is not built at all and
            // ComposeConfirm supplies the whole window.
            if (pendingConfirm != null)
            {
                ComposeConfirm();
                return;
            }

            var hasMultipleCats = data?.Categories != null && data.Categories.Count > 1;
            // The survey button needs both an unpassed survey and a quiz id, whereas the header's
            // survey line checks only SurveyPassed.
            var hasSurveyPending = data != null && !data.SurveyPassed && !string.IsNullOrWhiteSpace(data.SurveyQuizId);
            var hasCustomAllowance = data?.CustomAllowance != null;
            var hasCustomMaxAreas = data?.CustomMaxAreas != null;
            var headerText = BuildHeaderText();
            var headerHeight = ComputeHeaderHeight(headerText);
            // All y positions below are absolute from the top of bgBounds and start 6 px under the
            // title bar.
            var dlgTop = (int)GuiStyle.TitleBarHeight + 6;
            // список товаров до 2 колонок × 4 видимых строк, дальше — скролл
            var listItems = GetVisibleItems();
            // Up to 6 items use one column, more use two. For 9 items that gives 2 columns of 5
            // rows, 4 visible rows and a viewport of 4*72 + 3*5 + 12 = 315 px.
            var displayCols = listItems.Count <= 6 ? 1 : 2;
            var itemsPerCol = (int)Math.Ceiling(listItems.Count / (double)displayCols);
            var shopVisibleRows = Math.Min(4, itemsPerCol);
            // An empty list takes no space at all; otherwise the viewport is 72 px per visible
            // row, 5 px between rows and 12 px padding, never under 72.
            var shopViewport = listItems.Count == 0 ? 0
                : Math.Max(72, shopVisibleRows * 72 + Math.Max(0, shopVisibleRows - 1) * 5 + 12);
            // Full scrollable height is 8 plus 72 per row of the taller column; 5 rows give 368
            // against the 315 viewport.
            var shopContentHeight = 8 + itemsPerCol * 72;
            // Scrolling appears only past 4 rows per column. For 3 items there is 1 column, the
            // viewport is 3*72 + 2*5 + 12 = 238 and there is no scrollbar.
            var shopScrollable = itemsPerCol > 4;

            var customCount = data?.CustomItems?.Count ?? 0;
            var customBlocksHeight = 0;
            if (hasCustomAllowance) customBlocksHeight += 96;
            if (hasCustomMaxAreas) customBlocksHeight += 96;
            // Each quantity block takes a fixed 96 px, matching the y += 96 steps where the blocks
            // are placed.
            customBlocksHeight += customCount * 96;

            var tabRowHeight = hasMultipleCats ? 36 : 0;
            // Example: a header with one <br> (48 px), no tabs, 9 items (315) and one allowance
            // block (96) give 48 + 24 + 0 + 315 + 96 + 36 + 24 = 543.
            var totalHeight = headerHeight + 24 + tabRowHeight + shopViewport + customBlocksHeight + 36 + 24;    // header + listing + footer

            // The dialog sizes itself around bgBounds, which in turn fits its children.
            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            // The shop's own title key wins when given; otherwise the generic private shop title
            // is used.
            var title = !string.IsNullOrWhiteSpace(data?.TitleLangKey)
                ? LocalizationUtils.GetSafe(data.TitleLangKey)
                : Lang.Get("brinevan:privateshop-title");

            // An empty static draw of totalHeight reserves the full height, so the background
            // reaches down to the footer.
            var contentBounds = ElementBounds.Fixed(0, dlgTop, 720, totalHeight);
            contentBounds.WithParent(bgBounds);

            var headerBoundsRef = ElementBounds.Fixed(0, dlgTop, 720, headerHeight);
            headerBoundsRef.WithParent(bgBounds);
            // The title bar's close button closes the whole window. The header rich text sits
            // directly under the title bar with the computed height.
            base.SingleComposer = capi.Gui.CreateCompo("PrivateShopGui-", dialogBounds)
                .AddArcanumDialogBackground(bgBounds, true, true)
                .AddDialogTitleBar(title, () => TryClose())
                .BeginChildElements(bgBounds)
                .AddStaticCustomDraw(contentBounds, (ctx, surface, b) => {})
                .AddRichtext(headerText, CairoFont.WhiteSmallText(), headerBoundsRef);

            // кастомы и списки сдвигаются на фактическую высоту шапки
            var y = dlgTop + headerHeight + 24;

            // === количественные позиции: заголовок, подсказка, ввод количества, цена и кнопка покупки ===
            if (hasCustomAllowance)
            {
                // The quantity callback clamps and stores the value, then refreshes only the price
                // line. The buy callback reads allowanceQty at click time, so the last valid typed
                // quantity is what gets sent.
                AddCustomBlock(bgBounds, data.CustomAllowance, y, 720, KeyAllowanceInput,
                    KeyAllowancePrice, qty => { allowanceQty = ClampQty(data.CustomAllowance, qty); RefreshPrice(KeyAllowancePrice, data.CustomAllowance, allowanceQty); },
                    () => OnCustomBuy(data.CustomAllowance.Id, allowanceQty), allowanceQty);
                y += 96;
            }
            if (hasCustomMaxAreas)
            {
                // Same wiring as the allowance block, using the max-areas keys and the maxAreasQty
                // field.
                AddCustomBlock(bgBounds, data.CustomMaxAreas, y, 720, KeyMaxAreasInput,
                    KeyMaxAreasPrice, qty => { maxAreasQty = ClampQty(data.CustomMaxAreas, qty); RefreshPrice(KeyMaxAreasPrice, data.CustomMaxAreas, maxAreasQty); },
                    () => OnCustomBuy(data.CustomMaxAreas.Id, maxAreasQty), maxAreasQty);
                y += 96;
            }
            // Blocks for extra quantity entries follow the two fixed ones, each taking its own 96
            // px row.
            if (data?.CustomItems != null)
            {
                foreach (var ci in data.CustomItems)
                {
                    if (ci == null || string.IsNullOrWhiteSpace(ci.Id)) continue;
                    var id = ci.Id;
                    // A stored quantity is preferred, so a rebuild such as a tab switch keeps what
                    // was typed; after UpdateFromMessage the store holds fresh defaults.
                    int qty = customItemQty.TryGetValue(id, out var storedQty) ? storedQty : ClampQty(ci, ci.DefaultQuantity);
                    // Appending the entry Id makes the element keys distinct per entry, so
                    // RefreshPrice updates the right price line.
                    var inKey = "ps-ci-input-" + id;
                    var pKey = "ps-ci-price-" + id;
                    // Local copies give each lambda its own entry, id and keys to capture.
                    var entry = ci;
                    AddCustomBlock(bgBounds, entry, y, 720, inKey, pKey,
                        v =>
                        {
                            customItemQty[id] = ClampQty(entry, v);
                            RefreshPrice(pKey, entry, customItemQty[id]);
                        },
                        () => OnCustomBuy(id, customItemQty.TryGetValue(id, out var q) ? q : entry.DefaultQuantity),
                        qty);
                    y += 96;
                }
            }

            // === Category tabs (optional) ===
            if (hasMultipleCats)
            {
                // Tabs are 30 px tall inside a 36 px row and come after all quantity blocks.
                AddCategoryTabs(y, 720, 30, bgBounds);
                y += 36;
            }

            // === Shop listings ===
            var shopW = shopScrollable ? 706 : 720;
            // Taking 14 px off the width when scrolling leaves room for the 8 px scrollbar at x =
            // shopW + 3. With two columns each is (706 - 10) / 2 = 348 px wide.
            int shopColW = (shopW - (displayCols - 1) * 10) / displayCols;
            for (int col = 0; col < displayCols; col++)
            {
                // Items are split column by column: the first itemsPerCol go into column 0 and the
                // rest into column 1, so 9 items become 5 and 4.
                int colFrom = col * itemsPerCol;
                int colCount = Math.Min(itemsPerCol, listItems.Count - colFrom);
                // With an empty list itemsPerCol is 0, so the only column gets no element.
                if (colCount <= 0) continue;
                var colItems = listItems.GetRange(colFrom, colCount);
                int sx = col * (shopColW + 10);
                // These bounds are used only when the list does not scroll; the scrolling branch
                // builds its own clip bounds.
                var rowsBounds = ElementBounds.Fixed(sx, y, shopColW, shopViewport);
                rowsBounds.WithParent(bgBounds);
                if (shopScrollable)
                {
                    // колонка клипится по своей фактической ширине
                    var clipItemsBounds = ElementBounds.Fixed(sx, y, shopColW, shopViewport).WithParent(bgBounds);
                    // Rows sit at 0,0 inside the clip area. The scroll offset is applied to the
                    // element through SetScroll in OnShopScroll, not by moving these bounds.
                    var itemRowsBounds = ElementBounds.Fixed(0, 0, shopColW, shopViewport).WithParent(clipItemsBounds);
                    // Both branches register the list as shoplist-{col}, which is the name
                    // OnShopScroll looks up.
                    var itemRows = new ItemListElement(capi, itemRowsBounds, BuildListRows(colItems), OnRowClicked);
                    GuiElementClipHelpler.BeginClip(base.SingleComposer, clipItemsBounds)
                        .AddInteractiveElement(itemRows, $"shoplist-{col}")
                        .EndClip();
                }
                else
                {
                    var rows = new ItemListElement(capi, rowsBounds, BuildListRows(colItems), OnRowClicked);
                    base.SingleComposer.AddInteractiveElement(rows, $"shoplist-{col}");
                }
            }
            if (shopScrollable)
            {
                // A single scrollbar to the right of the last column drives both columns.
                var scrollbarBounds = ElementBounds.Fixed(shopW + 3, y, 8, shopViewport).WithParent(bgBounds);
                base.SingleComposer.AddArcanumScrollbar(OnShopScroll, scrollbarBounds, "shoplist-scrollbar");
            }
            var maxScroll = Math.Max(0, shopContentHeight - shopViewport);   // хранимый скролл не выходит за пределы содержимого лавки
            // For example, a stored offset of 120 with content 368 and viewport 315 is cut to 53;
            // a list that no longer scrolls resets it to 0.
            shopScrollY = Math.Min(shopScrollY, maxScroll);
            // Only the listing advances y here; the footer position comes from totalHeight
            // instead.
            if (shopViewport > 0) y += shopViewport + 8;

            // === Footer: опрос + Cancel, если опрос не пройден; иначе только Cancel ===
            var footerY = dlgTop + totalHeight - 36 - 4;
            // When a survey is pending, the footer holds the survey button on the left and Cancel
            // on the right.
            if (hasSurveyPending)
            {
                // Two 345 px buttons over 720 px leave a 30 px gap: the survey button spans 0 to
                // 345 and Cancel spans 375 to 720.
                var halfW = 345;
                var surveyBtnBounds = ElementBounds.Fixed(0, footerY, halfW, 36);
                surveyBtnBounds.WithParent(bgBounds);
                base.SingleComposer.AddArcanumButton(
                    Lang.Get("brinevan:privateshop-button-takesurvey"),
                    OnTakeSurvey,
                    surveyBtnBounds,
                    ArcanumButtonStyle.Green);
                var cancelBtnBounds = ElementBounds.Fixed(720 - halfW, footerY, halfW, 36);
                cancelBtnBounds.WithParent(bgBounds);
                base.SingleComposer.AddArcanumButton(
                    Lang.Get("brinevan:button-cancel"),
                    () => {
                        TryClose();
                        return true;
                    },
                    cancelBtnBounds,
                    ArcanumButtonStyle.Normal);
            }
            else
            {
                // Alone, Cancel is centred: 260 to 460 in the 720 px row.
                var cancelBtnBounds = ElementBounds.Fixed(260, footerY, 200, 36);
                cancelBtnBounds.WithParent(bgBounds);
                base.SingleComposer.AddArcanumButton(
                    Lang.Get("brinevan:button-cancel"),
                    () => {
                        TryClose();
                        return true;
                    },
                    cancelBtnBounds,
                    ArcanumButtonStyle.Normal);
            }

            // Elements can be looked up by key only after this point, so the scrollbar and number
            // inputs are set up afterwards.
            base.SingleComposer.EndChildElements().Compose(true);
            if (shopScrollable)
            {
                var scrollbar = base.SingleComposer.GetElement("shoplist-scrollbar") as ArcanumScrollbar;
                if (scrollbar != null)
                {
                    // The viewport and content heights define the scroll range, and the stored
                    // offset restores the position the list had before the rebuild.
                    scrollbar.SetHeights(shopViewport, shopContentHeight);
                    scrollbar.SetScrollbarPosition(shopScrollY);
                }
            }
            else
            {
                // без скроллбара списки получают сохранённую позицию напрямую
                OnShopScroll(shopScrollY);
            }
            // начальные значения числовых вводов
            try
            {
                // Number inputs start empty after composition, so the stored quantities are
                // written into them; a failure here is only logged.
                if (hasCustomAllowance) GuiComposerHelpers.GetNumberInput(base.SingleComposer, KeyAllowanceInput)?.SetValue(allowanceQty);
                if (hasCustomMaxAreas) GuiComposerHelpers.GetNumberInput(base.SingleComposer, KeyMaxAreasInput)?.SetValue(maxAreasQty);
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopGui] non-critical GUI operation failed: {0}", ex); }
            }
            catch (Exception ex)
            {
                QuestLog.Error("system/errors", "[PrivateShopGui] Failed to compose shop GUI: {0}", ex);   // не даём исключению перерасти в краш клиента
                // Errors while disposing are ignored, and the composer is cleared so no partly
                // built layout remains attached.
                try { base.SingleComposer?.Dispose(); } catch { }
                base.SingleComposer = null;
                TryClose();
            }
        }

        /// <summary>
        /// Вместо confirm-модалки встраивает подтверждение покупки прямо в GUI: снимает
        /// контент лавки и показывает название и цену товара. "Да" шлёт покупку с quantity=0
        /// </summary>
        private void ComposeConfirm()
        {
            // Only called from Recompose while pendingConfirm is set, so it is not null here.
            var it = pendingConfirm;
            var title = !string.IsNullOrWhiteSpace(it.TitleLangKey)
                ? LocalizationUtils.GetSafe(it.TitleLangKey)
                : it.ItemId;
            // название может нести коды цвета — убираем их
            title = StripColorCodes(title);

            // The body text receives the stripped title and the item's Cost exactly as the server
            // sent it.
            var body = LocalizationUtils.GetSafe("brinevan:privateshop-confirm-body", title, it.Cost);

            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            // The view is 400 px wide: text 70 px tall at y 36, and two 190 px buttons at y 116
            // with a 20 px gap between them.
            var contentBounds = ElementBounds.Fixed(0, 36, 400, 130);
            contentBounds.WithParent(bgBounds);

            var confirmTextBounds = ElementBounds.Fixed(0, 36, 400, 70);
            confirmTextBounds.WithParent(bgBounds);

            int cbw = 190;
            var yesBounds = ElementBounds.Fixed(0, 116, cbw, 36);
            yesBounds.WithParent(bgBounds);

            var cancelBounds = ElementBounds.Fixed(400 - cbw, 116, cbw, 36);
            cancelBounds.WithParent(bgBounds);

            base.SingleComposer = capi.Gui.CreateCompo("PrivateShopConfirm-", dialogBounds)
                .AddArcanumDialogBackground(bgBounds, true, true)
                .AddDialogTitleBar(Lang.Get("brinevan:privateshop-confirm-title"), () => {
                    pendingConfirm = null;
                    Recompose();
                })
                .BeginChildElements(bgBounds)
                .AddStaticCustomDraw(contentBounds, (ctx, surface, b) => { })
                .AddRichtext(body, CairoFont.WhiteSmallText(), confirmTextBounds)
                .AddArcanumButton(Lang.Get("brinevan:privateshop-confirm-yes"), () => {
                    // The item is taken before the field is cleared and sent with quantity 0, the
                    // same as a direct row click. No Recompose happens here; the shop view is
                    // rebuilt when the server's next open message reaches UpdateFromMessage.
                    var purchased = pendingConfirm;
                    pendingConfirm = null;
                    SendBuy(purchased.ItemId, 0);
                    return true;
                }, yesBounds, ArcanumButtonStyle.Green)
                .AddArcanumButton(Lang.Get("brinevan:button-cancel"), () => {
                    // Cancel drops the pending item and rebuilds the shop with the scroll and tab
                    // unchanged.
                    pendingConfirm = null;
                    Recompose();
                    return true;
                }, cancelBounds, ArcanumButtonStyle.Normal)
                .EndChildElements()
                .Compose();
        }

        private void AddCategoryTabs(int tabY, int width, int tabH, ElementBounds parent)
        {
            // Called only when there are at least two categories, so n is never 0. With 3 tabs
            // each slot is 240 px, and each button is 236 px wide to leave a 4 px gap.
            var n = data.Categories.Count;
            int tabW = width / n;
            for (int i = 0; i < n; i++)
            {
                var idx = i;
                var cat = data.Categories[i];
                var text = !string.IsNullOrWhiteSpace(cat.TitleLangKey)
                    ? LocalizationUtils.GetSafe(cat.TitleLangKey)
                    : cat.Id ?? "?";
                var tabBounds = ElementBounds.Fixed(i * tabW, tabY, tabW - 4, tabH - 2);
                tabBounds.WithParent(parent);
                // The active tab is drawn in the green style and the others in the normal style.
                var style = i == activeCategory ? ArcanumButtonStyle.Green : ArcanumButtonStyle.Normal;
                base.SingleComposer.AddArcanumButton(text, () => {
                    // Each tab captures its own index through idx.
                    activeCategory = idx;
                    shopScrollY = 0f;   // смена вкладки возвращает список к началу
                    Recompose();
                    return true;
                }, tabBounds, style);
            }
        }

        /// <summary>
        /// Блок количественной позиции: заголовок, подсказка (размер единицы и цена),
        /// числовой ввод, строка цены и кнопка «Купить»
        /// </summary>
        private void AddCustomBlock(ElementBounds bgBounds, PrivateShopCustomEntryData entry,
            int y, int width, string inputKey, string priceKey, Action<int> onQtyChanged, Func<bool> onBuy, int initialQty)
        {
            // Block layout: title 22 px at y, hint 18 px at y + 22, then the input, price and
            // button row at y + 46 and 30 px tall, all within the 96 px step.
            var title = !string.IsNullOrWhiteSpace(entry.TitleLangKey)
                ? LocalizationUtils.GetSafe(entry.TitleLangKey)
                : entry.Id ?? "?";
            // Both the entry's own hint key and the default hint receive UnitSize and CostPerUnit,
            // in that order.
            var hint = !string.IsNullOrWhiteSpace(entry.HintLangKey)
                ? LocalizationUtils.GetSafe(entry.HintLangKey, entry.UnitSize, entry.CostPerUnit)
                : Lang.Get("brinevan:privateshop-custom-hint", entry.UnitSize, entry.CostPerUnit);
            var titleBounds = ElementBounds.Fixed(15, y, width - 30, 22);
            titleBounds.WithParent(bgBounds);
            GuiComposerHelpers.AddRichtext(base.SingleComposer, "<font color=\"#E5E7EB\" weight=\"bold\">" + title + "</font>", CairoFont.WhiteSmallText(), titleBounds);
            var hintBounds = ElementBounds.Fixed(15, y + 22, width - 30, 18);
            hintBounds.WithParent(bgBounds);
            GuiComposerHelpers.AddRichtext(base.SingleComposer, "<font color=\"#9CA3AF\">" + hint + "</font>", CairoFont.WhiteSmallText(), hintBounds);

            var inputY = y + 46;
            var inputBounds = ElementBounds.Fixed(15, inputY, 110, 30);
            inputBounds.WithParent(bgBounds);
            GuiComposerHelpers.AddNumberInput(base.SingleComposer, inputBounds, t =>
            {
                // Text that is not a number is ignored, so the stored quantity and price stay as
                // they were. A clamped value is stored and priced but not written back into the
                // input box.
                if (int.TryParse(t, out var n)) onQtyChanged(n);
            }, CairoFont.WhiteSmallText(), inputKey);

            var priceBounds = ElementBounds.Fixed(135, inputY + 4, width / 2, 22);
            priceBounds.WithParent(bgBounds);
            // The price line starts from initialQty and is registered under priceKey so
            // RefreshPrice can replace its text later.
            GuiComposerHelpers.AddRichtext(base.SingleComposer, BuildPriceText(entry, initialQty), CairoFont.WhiteSmallText(), priceBounds, priceKey);

            var btnW = 140;
            // The buy button is right-aligned 15 px from the edge: at width 720 it spans 565 to
            // 705.
            var btnBounds = ElementBounds.Fixed(width - btnW - 15, inputY, btnW, 30);
            btnBounds.WithParent(bgBounds);
            base.SingleComposer.AddArcanumButton(Lang.Get("brinevan:privateshop-button-buy"), onBuy, btnBounds, ArcanumButtonStyle.Green);
        }

        /// <summary>
        /// Обновляет строку цены без пересборки GUI (ввод qty не теряет фокус); горит
        /// красным при нехватке валюты — проверка выполняется сервером
        /// </summary>
        private void RefreshPrice(string key, PrivateShopCustomEntryData entry, int qty)
        {
            // Replaces only the text of the price element, so the number input keeps its current
            // state; a missing element is skipped.
            try { GuiComposerHelpers.GetRichtext(base.SingleComposer, key)?.SetNewText(BuildPriceText(entry, qty), CairoFont.WhiteSmallText()); }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopGui] non-critical GUI operation failed: {0}", ex); }
        }

        private string BuildPriceText(PrivateShopCustomEntryData entry, int qty)
        {
            var discount = data?.DiscountPercent ?? 0;
            // The discount applies per unit and rounds up, never below 1. CostPerUnit 15 with a 10
            // % discount gives 15 * 90 / 100 = 13.5, which rounds up to 14; 3 units then cost 42.
            int unit = discount > 0 && entry.CostPerUnit > 0
                ? Math.Max(1, (int)Math.Ceiling(entry.CostPerUnit * (100.0 - discount) / 100.0))
                : entry.CostPerUnit;
            var cost = (int)Math.Min(int.MaxValue, (long)qty * Math.Max(0, unit));   // long-умножение: произведение не переполняет int
            // Gain is quantity times unit size, with a unit size of 0 or less treated as 1. 3
            // units of size 50 give 150.
            var gain = qty * Math.Max(1, entry.UnitSize);
            // обменная позиция: цена в предметах, а не в валюте
            if (!string.IsNullOrWhiteSpace(entry.InputItemCode))
            {
                // For an exchange entry the gain is the amount of the input item paid. Item names
                // are resolved through ResolveItemTitle by wrapping each code in a temporary
                // PrivateShopItemData.
                var inName = ResolveItemTitle(new PrivateShopItemData { IconItemCode = entry.InputItemCode }) ?? entry.InputItemCode;
                // Output per unit falls back to UnitSize (at least 1) when OutputPerUnit is not
                // positive.
                var outQty = qty * (entry.OutputPerUnit > 0 ? entry.OutputPerUnit : Math.Max(1, entry.UnitSize));
                var outName = string.IsNullOrWhiteSpace(entry.OutputItemCode)
                    ? "?"
                    : (ResolveItemTitle(new PrivateShopItemData { IconItemCode = entry.OutputItemCode }) ?? entry.OutputItemCode);
                if (!string.IsNullOrWhiteSpace(entry.ExtraInputItemCode))
                {
                    // The extra input scales with quantity at ExtraInputPerUnit per unit, at least
                    // 1.
                    var extraPerTrade = qty * Math.Max(1, entry.ExtraInputPerUnit);
                    var extraName = ResolveItemTitle(new PrivateShopItemData { IconItemCode = entry.ExtraInputItemCode }) ?? entry.ExtraInputItemCode;
                    return LocalizationUtils.GetSafe("brinevan:privateshop-custom-exchange-price-extra",
                        gain, inName, extraPerTrade, extraName, outQty, outName);
                }
                return LocalizationUtils.GetSafe("brinevan:privateshop-custom-exchange-price", gain, inName, outQty, outName);
            }
            var have = data?.CurrencyHeld ?? 0;
            // The cost is blue when the held currency covers it and red otherwise; it is compared
            // after the discount.
            var color = have >= cost ? "#60A5FA" : "#CD5C5C";
            return LocalizationUtils.GetSafe("brinevan:privateshop-custom-price", $"<font color=\"{color}\">{cost}</font>", gain);
        }

        private string BuildHeaderText()
        {
            // Header lines, in order: currency, allowance, discount, survey. Each optional line
            // begins with <br>, so ComputeHeaderHeight counts it; all four lines give 3 tags and
            // 66 px.
            var currencyName = ResolveCurrencyName();
            var held = data?.CurrencyHeld.ToString() ?? "0";
            var discount = data?.DiscountPercent ?? 0;
            var discountLine = discount > 0
                ? "<br><font color=\"#34D399\">" + LocalizationUtils.GetSafe("brinevan:privateshop-discount", discount) + "</font>"
                : "";
            var surveyLine = (data != null && !data.SurveyPassed)
                ? "<br><font color=\"#CD5C5C\">" + LocalizationUtils.GetSafe("brinevan:privateshop-survey-needed") + "</font>"
                : "";
            var allowanceLine = (data?.CustomAllowance != null || data?.CustomMaxAreas != null)
                ? "<br><font color=\"#9CA3AF\">" + LocalizationUtils.GetSafe("brinevan:privateshop-allowance-line",
                    data?.CurrentAllowance ?? 0, data?.CurrentMaxAreas ?? 0) + "</font>"
                : "";
            return $"<font color=\"#E5E7EB\">{LocalizationUtils.GetSafe("brinevan:privateshop-currency-line", currencyName, held)}</font>{allowanceLine}{discountLine}{surveyLine}";
        }

        /// <summary>
        /// Локализованное имя предмета валюты; при неудаче — его код
        /// </summary>
        private string ResolveCurrencyName()
        {
            // A blank currency code is shown as "?". A failed or empty name lookup falls back to
            // the raw code.
            var code = data?.CurrencyItemCode;
            if (string.IsNullOrWhiteSpace(code)) return "?";
            try
            {
                var name = LocalizationUtils.ResolveItemName(capi, code);
                if (!string.IsNullOrWhiteSpace(name)) return StripColorCodes(name);
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopGui] non-critical GUI operation failed: {0}", ex); }
            return code;
        }

        /// <summary>
        /// Элементы активной вкладки; без нескольких категорий возвращается исходный список без копирования
        /// </summary>
        private List<PrivateShopItemData> GetVisibleItems()
        {
            // Without items a new empty list is returned.
            if (data?.Items == null) return new List<PrivateShopItemData>();
            var hasMultipleCats = data.Categories != null && data.Categories.Count > 1;
            // With one category or none the caller gets data.Items itself, not a copy; Recompose
            // takes per-column copies with GetRange.
            if (!hasMultipleCats) return data.Items;
            var activeCat = data.Categories[activeCategory]?.Id;
            var list = new List<PrivateShopItemData>();
            foreach (var it in data.Items)
            {
                if (it == null) continue;
                // A category with a blank Id shows every item. Otherwise item categories are
                // matched ignoring case, and null items are dropped.
                if (string.IsNullOrWhiteSpace(activeCat) || string.Equals(it.Category, activeCat, StringComparison.OrdinalIgnoreCase))
                    list.Add(it);
            }
            return list;
        }

        // === shop build ===

        private List<ItemListRow> BuildListRows(List<PrivateShopItemData> items)
        {
            // Turns shop items into list rows: a display name, a subtitle whose wording depends on
            // owned, cooldown and lock state, a status and an optional tooltip.
            var rows = new List<ItemListRow>();
            foreach (var it in items)
            {
                if (it == null) continue;
                string name;
                // Items without a title key show their ItemId, or "?" when that is missing too.
                if (string.IsNullOrWhiteSpace(it.TitleLangKey)) name = it.ItemId ?? "?";
                else name = LocalizationUtils.GetSafeMatchingStrictDomains(it.TitleLangKey);
                name = StripColorCodes(name);
                // If the lookup came back empty or returned the key itself (compared ignoring
                // case), the name falls back to the localized item name from the icon code.
                if ((string.IsNullOrWhiteSpace(name) || string.Equals(name, it.TitleLangKey, StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrWhiteSpace(it.IconItemCode))
                {
                    name = ResolveItemTitle(it);
                }
                name = StripColorCodes(name);
                // A purchase limit adds a counter to the name, for example "(2/5)".
                if (it.MaxPurchases > 0)
                    name += $" ({it.PurchasesMade}/{it.MaxPurchases})";

                var costQty = FormatCostWithQuantity(it.Cost, it.Quantity, prefix: false);   // bare без локализации

                string subtitle;
                // Subtitle priority: owned, then an active cooldown, then a lock reason, then the
                // item's subtitle key, then plain cost.
                if (it.IsOwned)
                {
                    subtitle = !string.IsNullOrWhiteSpace(it.SubtitleLangKey)
                        ? LocalizationUtils.GetSafe(it.SubtitleLangKey)
                        : FormatCostWithQuantity(it.Cost, it.Quantity);
                }
                else if (it.IsLocked && it.CooldownHours > 0 && it.LastBuyTotalHours > 0)
                {
                    // Remaining time comes from the game calendar. With the last purchase at 100,
                    // a 24 hour cooldown and the current time 110, 14 hours remain and are shown
                    // as "14h 0m".
                    var remain = it.LastBuyTotalHours + it.CooldownHours - capi.World.Calendar.TotalHours;
                    if (remain > 0)
                    {
                        var costText = FormatCostWithQuantity(it.Cost, it.Quantity);
                        var remainStr = LocalizationUtils.GetSafe("brinevan:privateshop-cooldown-remaining", FormatHours(remain));
                        // If GetSafe returns the key itself, the bare duration is shown instead.
                        if (string.Equals(remainStr, "brinevan:privateshop-cooldown-remaining", StringComparison.OrdinalIgnoreCase))
                            remainStr = FormatHours(remain);
                        subtitle = $"{costText} | {remainStr}";
                    }
                    else
                    {
                        subtitle = LockedSubtitle(it, costQty);   // кулдаун истёк — обычная причина блокировки
                    }
                }
                else if (it.IsLocked && !string.IsNullOrWhiteSpace(it.LockReasonLangKey))
                {
                    subtitle = LockedSubtitle(it, costQty);
                }
                else if (!string.IsNullOrWhiteSpace(it.SubtitleLangKey))
                {
                    subtitle = LocalizationUtils.GetSafe(it.SubtitleLangKey) + " (" + costQty + ")";
                }
                else
                {
                    subtitle = FormatCostWithQuantity(it.Cost, it.Quantity);
                }

                string tooltip = null;
                if (!string.IsNullOrWhiteSpace(it.TooltipLangKey))
                    tooltip = LocalizationUtils.GetSafe(it.TooltipLangKey);

                // Owned rows get the Warning status even when they are also locked; locked rows
                // get Disabled.
                rows.Add(new ItemListRow
                {
                    Id = it.ItemId,
                    IconItemCode = it.IconItemCode,
                    IconUcontents = it.IconUcontents,
                    Title = name,
                    Subtitle = subtitle,
                    Status = it.IsOwned ? ItemRowStatus.Warning
                           : it.IsLocked ? ItemRowStatus.Disabled
                           : ItemRowStatus.Ok,
                    TooltipText = tooltip
                });
            }
            return rows;
        }

        /// <summary>
        /// Строка цены с причиной блокировки для locked-позиции
        /// </summary>
        private string LockedSubtitle(PrivateShopItemData it, string costQty)
        {
            // The price part comes from the subtitle key when one is set, otherwise from cost and
            // quantity; it is joined to the reason with " | ", or the reason is used alone when
            // the price part is blank.
            var reason = LockReasonText(it, costQty);
            var priceBase = !string.IsNullOrWhiteSpace(it.SubtitleLangKey)
                ? StripColorCodes(LocalizationUtils.GetSafe(it.SubtitleLangKey))
                : FormatCostWithQuantity(it.Cost, it.Quantity);
            return string.IsNullOrWhiteSpace(priceBase) ? reason : priceBase + " | " + reason;
        }

        private string LockReasonText(PrivateShopItemData it, string costQty)
        {
            // The generic "locked item" reason becomes a named message with the required item's
            // name and amount (at least 1). When that message key does not resolve, or no item
            // code is set, the item's own lock reason key is used with the cost text.
            if (string.Equals(it.LockReasonLangKey, "brinevan:privateshop-locked-item", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(it.RequiredItemCode))
            {
                var reqName = ResolveItemTitle(new PrivateShopItemData { IconItemCode = it.RequiredItemCode }) ?? it.RequiredItemCode;
                var named = LocalizationUtils.GetSafe("brinevan:privateshop-locked-item-named", reqName, Math.Max(1, it.RequiredItemAmount));
                if (!string.Equals(named, "brinevan:privateshop-locked-item-named", StringComparison.OrdinalIgnoreCase))
                    return named;
            }
            return LocalizationUtils.GetSafe(it.LockReasonLangKey, costQty);
        }

        private string FormatCostWithQuantity(int cost, int quantity, bool prefix = true)
        {
            // With prefix false, e.g. cost 30 and quantity 4, the result is "30 x4". With prefix
            // true and an unresolved key it is "Cost: 30 x4". A quantity of 1 or less adds no
            // suffix.
            var costRaw = prefix
                ? LocalizationUtils.GetSafe("brinevan:privateshop-row-cost", cost)
                : cost.ToString();
            if (prefix && string.Equals(costRaw, "brinevan:privateshop-row-cost", StringComparison.OrdinalIgnoreCase))
                costRaw = $"Cost: {cost}";
            if (quantity > 1)
                return $"{costRaw} x{quantity}";
            return costRaw;
        }

        /// <summary>
        /// Сквозной скролл: обе колонки используют одну позицию скроллбара
        /// </summary>
        private void OnShopScroll(float value)
        {
            // Both column slots are always tried, whatever the current column count, so one
            // scrollbar moves both lists together.
            shopScrollY = value;
            for (int col = 0; col < 2; col++)
            {
                var rows = base.SingleComposer?.GetElement($"shoplist-{col}") as ItemListElement;
                rows?.SetScroll(value);   // элемент колонки может отсутствовать
            }
        }

        private void OnRowClicked(string id)
        {
            // The whole item list is searched, not only the active tab. The first ItemId matching
            // the clicked id (ignoring case) wins, and a click that matches nothing does nothing.
            if (string.IsNullOrWhiteSpace(id) || data?.Items == null) return;
            // find item by code
            PrivateShopItemData it = null;
            foreach (var x in data.Items)
            {
                if (x == null) continue;
                if (string.Equals(x.ItemId, id, StringComparison.OrdinalIgnoreCase)) { it = x; break; }
            }
            if (it == null) return;
            if (it.ConfirmBeforeBuy)
            {
                pendingConfirm = it;   // встроенное подтверждение вместо отдельной confirm-модалки
                Recompose();
            }
            else
            {
                // List items are always bought with quantity 0; only quantity blocks send a real
                // count.
                SendBuy(id, 0);
            }
        }

        // покупка выбранного количества кастом-позиции; без пройденного опроса — ошибка
        private bool OnCustomBuy(string id, int qty)
        {
            // Returns false only when the id or the data is missing. A blocked survey still
            // returns true after showing the in-game error.
            if (string.IsNullOrWhiteSpace(id) || data == null) return false;
            if (!data.SurveyPassed)
            {
                capi.TriggerIngameError(this, "survey", LocalizationUtils.GetSafe("brinevan:privateshop-error-survey"));
                return true;
            }
            SendBuy(id, qty);
            return true;
        }

        private bool OnTakeSurvey()
        {
            if (data == null) return false;
            // The survey request names the shopkeeper from the current message, and the shop
            // closes right after sending it.
            capi.Network.GetChannel("brinevan:privateshop")
                .SendPacket(new StartPrivateShopSurveyMessage { ShopkeeperEntityId = data.ShopkeeperEntityId });
            TryClose();
            return true;
        }

        private void SendBuy(string itemId, int qty)
        {
            // All purchases use this packet and name the shopkeeper from the current data; it is
            // reached only after data has been set.
            capi.Network.GetChannel("brinevan:privateshop")
                .SendPacket(new BuyPrivateShopItemMessage
                {
                    ShopkeeperEntityId = data.ShopkeeperEntityId,
                    ItemId = itemId,
                    Quantity = qty
                });
        }

        /// <summary>
        /// Принимает открытие лавки с сервера — обновляет открытый экземпляр
        /// вместо создания дублирующегося диалога
        /// </summary>
        public static void ShowFromMessage(OpenPrivateShopMessage msg, ICoreClientAPI capi)
        {
            // Blocking dialogs are closed before the shop is updated or opened.
            if (msg == null || capi == null) return;
            // закрываем диалоги, перекрывающие лавку
            CloseBlockingDialogs(capi);
            // An instance found in the GUI list is updated in place, so at most one shop window is
            // created per call.
            var existing = FindExisting(capi);
            if (existing != null)
            {
                existing.UpdateFromMessage(msg);
                // открываем только если экземпляр сейчас закрыт
                if (!existing.IsOpened()) existing.TryOpen();
            }
            else new PrivateShopGui(capi, msg).TryOpen();
        }
        /// <summary>
        /// Закрывает открытые диалоги выбора квеста и диалога с NPC
        /// </summary>
        private static void CloseBlockingDialogs(ICoreClientAPI capi)
        {
            try
            {
                // If the GUI list is not available there is nothing to close.
                var opened = capi?.Gui?.OpenedGuis;
                if (opened == null) return;
                // обход с конца: TryClose может изменить список открытых диалогов
                for (int i = opened.Count - 1; i >= 0; i--)
                {
                    var dlg = opened[i];
                    if (dlg == null || !dlg.IsOpened()) continue;
                    // Only the quest selection and NPC dialogue windows are closed; every other
                    // open dialog stays.
                    if (dlg is QuestSelectGui || dlg is GuiDialogueDialog)
                    {
                        dlg.TryClose();
                    }
                }
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopGui] non-critical GUI operation failed: {0}", ex); }
        }

        // === helpers ===

        private static readonly Regex ColorCodeRegex = new Regex("§[0-9a-fA-Fk-oK-OrR]", RegexOptions.Compiled);

        /// <summary>
        /// Removes "§" followed by one character from 0–9, a–f, k–o or r (either case). Null or
        /// empty text is returned unchanged.
        /// </summary>
        private static string StripColorCodes(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return ColorCodeRegex.Replace(text, "");
        }

        private static string FormatHours(double hours)
        {
            // Zero or negative time gives "0h".
            if (hours <= 0) return "0h";
            var span = TimeSpan.FromHours(hours);
            // 27.5 hours gives "1d 3h"; 1.5 hours gives "1h 30m"; 0.25 hours gives "15m".
            if (span.TotalDays >= 1) return $"{span.Days}d {span.Hours}h";
            if (span.TotalHours >= 1) return $"{span.Hours}h {span.Minutes}m";
            return $"{span.Minutes}m";
        }

        // имя предмета по коду иконки (без query-части после '?'); null, если не найдено
        private string ResolveItemTitle(PrivateShopItemData it)
        {
            // A blank or missing icon code yields null, so callers fall back to the raw code.
            if (string.IsNullOrWhiteSpace(it?.IconItemCode)) return null;
            try
            {
                var code = it.IconItemCode;
                var q = code.IndexOf('?');
                // Everything from the first '?' on is dropped before the lookup, so "code?extra"
                // resolves as "code".
                if (q >= 0) code = code.Substring(0, q);
                var name = LocalizationUtils.ResolveItemName(capi, code);
                if (!string.IsNullOrWhiteSpace(name)) return StripColorCodes(name);
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopGui] non-critical GUI operation failed: {0}", ex); }
            return null;
        }

        private static PrivateShopGui FindExisting(ICoreClientAPI capi)
        {
            try
            {
                // Returns the first PrivateShopGui in the client's GUI list, or null when there is
                // none or the list is not available.
                foreach (var dlg in capi?.Gui?.OpenedGuis ?? new List<GuiDialog>())
                {
                    if (dlg is PrivateShopGui g) return g;
                }
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopGui] non-critical GUI operation failed: {0}", ex); }
            return null;
        }
    }
}
