/*
 * Builds a bounty-board dialog with four tabs (server contracts, player contracts, a reputation
 * shop and a shared fund) from a page packet sent by the server. Any tab change, card click or new
 * packet rebuilds the whole dialog through Rebuild, which disposes the composer and card list and
 * calls Compose again. Search, filter and sort edits only refresh the existing card list in place.
 * Compose lays out a header badge, tab buttons, a filter bar or shop category row, the card list
 * with its scrollbar, a detail pane and an action row whose buttons send messages on the bounty
 * network channel. Before each compose, ParseShopPage unpacks the packet's parallel shop lists
 * into private ShopCategory and ShopItem objects that the shop tab reads.
 */
using Cairo;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Helpers;
using ArcanumLib.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsQuest;
using VsQuest.Gui.Theme;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.ProceduralBounty;

namespace zenvonix.Modules.Bounty
{
    public class BountyBoardGui : GuiDialog
    {
        /// <summary>
        /// Fixed layout sizes in unscaled GUI units. Compose places every element with
        /// ElementBounds.Fixed from these, so changing one moves the card list, detail pane and
        /// action row together. The tab and shop-category rows use the literal 1010, which equals
        /// DialogWidth minus two Pad, so that literal must be kept in step with these.
        /// </summary>
        private const double DialogWidth = 1050;
        private const double DialogHeight = 780;
        private const double CardListWidth = 640;
        private const double DetailWidth = 350;
        private const double RowH = 38;
        private const double Pad = 20;
        private const double RepHeaderH = 34;
        /// <summary>
        /// Static handle to the last constructed dialog. The constructor sets it and TryClose
        /// clears it back to null.
        /// </summary>
        internal static BountyBoardGui ActiveGui;

        /// <summary>
        /// The last page packet received. Cards, detail text, shop entries and header figures are
        /// all read from it; it may be null, and most readers guard for that.
        /// </summary>
        private BountyBoardPagePacket _page;
        /// <summary>
        /// Active tab key: "server", "player", "shop" or "fund". Compose, BuildCards, sorting, the
        /// detail pane and the action buttons all branch on this string.
        /// </summary>
        private string _tab = "server";
        /// <summary>
        /// Points into _page.Contracts. UpdatePage looks the contract up again by Id because a new
        /// packet carries new objects.
        /// </summary>
        private BountyContract _selectedContract;
        /// <summary>
        /// Replaced on every Compose. It is null when the current tab has no cards, and
        /// RefreshCardList uses that null to decide on a full rebuild.
        /// </summary>
        private GuiElementQuestCardList _cardList;
        /// <summary>
        /// Set from the composer after Compose. It exists only when the card list exists.
        /// </summary>
        private ArcanumScrollbar _cardListScrollbar;
        /// <summary>
        /// Reentrancy guard for two-way syncing. When the scrollbar moves the list, the list's
        /// scroll callback must not move the scrollbar back, and the reverse.
        /// </summary>
        private bool _updatingScroll;
        /// <summary>
        /// Tooltip element that follows the mouse. It is recreated in every Compose after the
        /// previous one is disposed.
        /// </summary>
        private GuiElementHoverText _hoverText;
        /// <summary>
        /// Text currently loaded into _hoverText. It lets OnCardHover skip re-rendering while the
        /// mouse stays on the same card.
        /// </summary>
        private string _lastHoverTooltipText;
        /// <summary>
        /// The filtered and sorted cards on screen. OnCardHover looks cards up here and may fill a
        /// card's TooltipText lazily, so entries are mutated after creation.
        /// </summary>
        private List<QuestCardData> _currentCards = new List<QuestCardData>();

        // Shop state
        private readonly List<ShopCategory> _shopCategories = new List<ShopCategory>();
        /// <summary>
        /// Rebuilt from _page by ParseShopPage. Shop cards, the detail pane and the buy button all
        /// look items up here by Id.
        /// </summary>
        private readonly List<ShopItem> _shopItems = new List<ShopItem>();
        /// <summary>
        /// Id of the selected shop category. ParseShopPage and BuildShopCards fall back to the
        /// first category when this is blank or no longer present.
        /// </summary>
        private string _shopCategory;
        /// <summary>
        /// Selected shop item id. It is cleared on tab and category switches and set by
        /// OnCardClicked on the shop tab.
        /// </summary>
        private string _selectedShopItemId;
        /// <summary>
        /// Scroll offset captured when a card is clicked, so the list recreated by Rebuild opens at
        /// the same place. Compose applies it once and resets it to zero.
        /// </summary>
        private double _pendingRestoreScrollY;

        // Search and filter state (runtime only)
        private string _searchQuery = "";
        /// <summary>
        /// An empty string means no filter. Values come from the option arrays built in
        /// BuildKindFilterOptions and BuildRarityFilterOptions.
        /// </summary>
        private string _filterKind = "";
        private string _filterRarity = "";
        /// <summary>
        /// Must match a value in BuildSortOptions. ApplySortComparison returns 0 for any other
        /// value.
        /// </summary>
        private string _sortMode = "expiry";

        /// <summary>
        /// Null means no key combination toggles this dialog. It opens only through code.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        /// <summary>
        /// Parses the shop lists before Compose, because BuildShopCards and the category row read
        /// _shopCategories and _shopItems.
        /// </summary>
        public BountyBoardGui(ICoreClientAPI capi, BountyBoardPagePacket page)
            : base(capi)
        {
            ActiveGui = this;
            _page = page;
            ParseShopPage();
            Compose();
        }

        /// <summary>
        /// Keeps the current selection across refreshes by matching ids. If the selected contract's
        /// Id is still in the new packet it stays selected; otherwise Find yields null and the
        /// detail pane falls back to its select prompt.
        /// </summary>
        public void UpdatePage(BountyBoardPagePacket page)
        {
            _page = page;
            string previousId = _selectedContract?.Id;
            _selectedContract = _page?.Contracts.Find(c => c.Id == previousId);
            ParseShopPage();
            Rebuild();
        }

        /// <summary>
        /// Clears the static handle and disposes the card list before the base class closes the
        /// dialog.
        /// </summary>
        public override bool TryClose()
        {
            ActiveGui = null;
            _cardList?.Dispose();
            return base.TryClose();
        }

        /// <summary>
        /// Drops focus from the dialog's own elements after opening, so the search box does not
        /// take keyboard input until clicked.
        /// </summary>
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            SingleComposer?.UnfocusOwnElements();
        }

        /// <summary>
        /// Builds the complete element tree for the current tab and state. It is called from the
        /// constructor and from Rebuild, so it must rebuild every tab-dependent piece from fields
        /// alone, including the restored selection, scroll position and filter values.
        /// </summary>
        private void Compose()
        {
            // guiBounds autosizes around the fixed DialogWidth by DialogHeight box and centers it.
            // All other bounds are children of dialogBounds.
            ElementBounds guiBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight).WithParent(guiBounds);
            ElementBounds titleBar = ElementBounds.Fixed(0, 10, DialogWidth, 36).WithParent(dialogBounds);
            ElementBounds repHeaderBounds = ElementBounds.Fixed(Pad, 44, DialogWidth - (Pad * 2), RepHeaderH).WithParent(dialogBounds);

            // FilterBar bounds: row 1 labels at y=66, row 2 dropdowns at y=90, height=24
            double filterGap = 8;
            // Filter columns advance by their width plus an 8 unit gap. Search starts at x 20,
            // kind at 20+170+8=198, rarity at 198+130+8=336 and sort at 336+130+8=474.
            double searchW = 170;
            double filterW = 130;
            double sortW = 130;
            double filterX = Pad;
            double filterY = 90;
            ElementBounds searchLabelBounds = ElementBounds.Fixed(filterX, 66, searchW, 14).WithParent(dialogBounds);
            ElementBounds searchBounds = ElementBounds.Fixed(filterX, 90, searchW, 24).WithParent(dialogBounds);
            filterX += searchW + filterGap;
            ElementBounds kindLabelBounds = ElementBounds.Fixed(filterX, 66, filterW, 14).WithParent(dialogBounds);
            ElementBounds kindDropdownBounds = ElementBounds.Fixed(filterX, 90, filterW, 24).WithParent(dialogBounds);
            filterX += filterW + filterGap;
            ElementBounds rarityLabelBounds = ElementBounds.Fixed(filterX, 66, filterW, 14).WithParent(dialogBounds);
            ElementBounds rarityDropdownBounds = ElementBounds.Fixed(filterX, 90, filterW, 24).WithParent(dialogBounds);
            filterX += filterW + filterGap;
            ElementBounds sortLabelBounds = ElementBounds.Fixed(filterX, 66, sortW, 14).WithParent(dialogBounds);
            ElementBounds sortDropdownBounds = ElementBounds.Fixed(filterX, 90, sortW, 24).WithParent(dialogBounds);

            // Array order sets the button order. Each button is 1010/4 = 252.5 wide from x 20, so
            // the last one ends at 1030, which is DialogWidth minus Pad.
            string[] tabKeys = { "server", "player", "shop", "fund" };
            double tabW = 1010.0 / tabKeys.Length;
            List<ElementBounds> tabBounds = new List<ElementBounds>();
            double tx = Pad;
            foreach (var _ in tabKeys)
            {
                tabBounds.Add(ElementBounds.Fixed(tx, 120, tabW, 28).WithParent(dialogBounds));
                tx += tabW;
            }

            // Horizontal split: the card list spans x 20 to 660, an 8 wide scrollbar sits at 662,
            // and the detail pane runs from 680 for 350 units, ending at 1030.
            ElementBounds cardListBounds = ElementBounds.Fixed(Pad, 158, CardListWidth, 560).WithParent(dialogBounds);
            ElementBounds scrollbarBounds = ElementBounds.Fixed(Pad + CardListWidth + 2, 158, 8, 560).WithParent(dialogBounds);
            ElementBounds detailBounds = ElementBounds.Fixed(Pad + CardListWidth + Pad, 158, DetailWidth, 560).WithParent(dialogBounds);
            // Detail text sits 10 inside the pane and 15 below its top, at y 173, with a height of
            // 420. The footer follows 10 lower at y 603 and is 90 tall, ending at 693, inside the
            // pane's bottom at 718.
            double detailX = Pad + CardListWidth + Pad + 10;
            double detailY = 158 + 15;
            double detailW = DetailWidth - 20;
            ElementBounds detailTextBounds = ElementBounds.Fixed(detailX, detailY, detailW, 420).WithParent(dialogBounds);
            ElementBounds detailFooterBounds = ElementBounds.Fixed(detailX, detailY + 420 + 10, detailW, 90).WithParent(dialogBounds);

            // The action row sits 4 below the detail pane, at y 722, across the same width.
            ElementBounds actionRowBounds = ElementBounds.Fixed(Pad + CardListWidth + Pad, 158 + 560 + 4, DetailWidth, RowH).WithParent(dialogBounds);
            var kindOptions = BuildKindFilterOptions();
            string[] kindValues = kindOptions.Item1;
            string[] kindNames = kindOptions.Item2;
            var rarityOptions = BuildRarityFilterOptions();
            string[] rarityValues = rarityOptions.Item1;
            string[] rarityNames = rarityOptions.Item2;
            var sortOptions = BuildSortOptions();
            string[] sortValues = sortOptions.Item1;
            string[] sortNames = sortOptions.Item2;

            GuiComposer composer = capi.Gui
                .CreateCompo("BountyBoardGui", guiBounds)
                .AddArcanumDialogBackground(dialogBounds, true, true)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:bounty-title"), () => TryClose(), null, null, null)
                .BeginChildElements(dialogBounds)
                .AddStaticCustomDraw(repHeaderBounds, DrawReputationBadge);

            // The shop tab swaps the filter bar for category buttons on the same y. The category
            // row splits 1010 evenly, so three categories get about 336.7 each.
            if (_tab == "shop")
            {
                // Category tabs instead of search/filter bar
                if (_shopCategories.Count > 0)
                {
                    double shopCatW = 1010.0 / _shopCategories.Count;
                    double shopCatX = Pad;
                    foreach (var cat in _shopCategories)
                    {
                        ElementBounds catBounds = ElementBounds.Fixed(shopCatX, filterY, shopCatW, 24).WithParent(dialogBounds);
                        bool active = _shopCategory == cat.Id;
                        string catName = GetLocalOr(cat.NameKey, Pretty.Readable(cat.Id));
                        ArcanumButtonStyle style = active ? ArcanumButtonStyle.Primary : ArcanumButtonStyle.Secondary;
                        // Choosing a category clears the item selection, because the selected item
                        // may belong to another category, and then rebuilds.
                        string catKey = cat.Id;
                        composer.AddArcanumButton(catName, () =>
                        {
                            _shopCategory = catKey;
                            _selectedShopItemId = null;
                            Rebuild();
                            return true;
                        }, catBounds, style, "shopcat-" + catKey);
                        shopCatX += shopCatW;
                    }
                }
            }
            else if (_tab != "fund")
            {
                // Filter bar: search + 3 dropdowns (hidden on fund tab)
                composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-search"), CairoFont.WhiteSmallText(), searchLabelBounds);
                composer.AddTextInput(searchBounds, OnSearchChanged, CairoFont.WhiteDetailText(), "searchInput");
                composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-kind"), CairoFont.WhiteSmallText(), kindLabelBounds);
                // IndexOf returns -1 when the stored value is not among the options. Math.Max maps
                // that to entry 0, the "all" option.
                composer.AddDropDown(kindValues, kindNames, Math.Max(0, Array.IndexOf(kindValues, _filterKind)), OnKindFilterChanged, kindDropdownBounds, "kindFilter");
                composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-rarity"), CairoFont.WhiteSmallText(), rarityLabelBounds);
                composer.AddDropDown(rarityValues, rarityNames, Math.Max(0, Array.IndexOf(rarityValues, _filterRarity)), OnRarityFilterChanged, rarityDropdownBounds, "rarityFilter");
                composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-sort"), CairoFont.WhiteSmallText(), sortLabelBounds);
                composer.AddDropDown(sortValues, sortNames, Math.Max(0, Array.IndexOf(sortValues, _sortMode)), OnSortChanged, sortDropdownBounds, "sortDropdown");
            }

            // Switching tabs clears both selections and keeps the kind, rarity and sort filters.
            // The search text is cleared only on entering the shop.
            for (int i = 0; i < tabKeys.Length; i++)
            {
                string t = tabKeys[i];
                string text = LocalizationUtils.GetSafe("brinevan:bounty-tab-" + t);
                ArcanumButtonStyle style = t == _tab ? ArcanumButtonStyle.Primary : ArcanumButtonStyle.Secondary;
                composer.AddArcanumButton(text, () =>
                {
                    _tab = t;
                    if (t == "shop") _searchQuery = "";
                    _selectedContract = null;
                    _selectedShopItemId = null;
                    Rebuild();
                    return true;
                }, tabBounds[i], style, "tab-" + t);
            }

            // Cards are built before composing so the code can choose between a card list and an
            // empty-list message.
            _currentCards = BuildAndFilterCards();

            if (_currentCards.Count > 0)
            {
                _cardList?.Dispose();
                // Columns by tab: 4 for contracts, 2 for the shop and 6 for the fund; any other
                // tab value gets 1. RefreshCardList repeats this exact expression and must be kept
                // identical.
                _cardList = new GuiElementQuestCardList(capi, cardListBounds, _currentCards, OnCardClicked)
                {
                    Columns = IsContractTab ? 4 : (_tab == "shop" ? 2 : (_tab == "fund" ? 6 : 1)),
                    UseVerticalLayout = IsContractTab || _tab == "fund",
                    AllowSelection = true,
                    Compact = _tab == "fund"
                };
                _cardList.OnCardHover = OnCardHover;
                // Re-highlights the selection that survived the rebuild. The false argument is
                // passed through to the list element unchanged.
                _cardList.SetSelected(GetSelectedCardId(), false);
                composer.AddInteractiveElement(_cardList, "cardList");

                // The scrollbar is added only alongside the list, so GetElement for it returns
                // null in the empty case and the wiring below is skipped.
                composer.AddArcanumScrollbar(OnCardListScroll, scrollbarBounds, "cardListScrollbar");
            }
            else
            {
                // A null list tells RefreshCardList that filter edits producing cards need a full
                // Rebuild to create one.
                _cardList = null;
                composer.AddStaticText(
                    LocalizationUtils.GetSafe(_tab == "shop" ? "brinevan:bounty-shop-empty" : "brinevan:bounty-list-empty"),
                    CairoFont.WhiteSmallText(),
                    cardListBounds.WithFixedOffset(0, 40).WithFixedSize(CardListWidth, 30));
            }

            // Draws only the pane's card background; the rich text elements below are drawn over
            // it.
            composer.AddStaticCustomDraw(detailBounds, (ctx, surface, b) =>
            {
                ArcanumGuiTheme.DrawCardBackground(
                    ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight,
                    GuiElement.scaled(8),
                    ArcanumGuiTheme.SurfaceElevated,
                    ArcanumGuiTheme.SurfaceCard,
                    ArcanumGuiTheme.BorderDefault,
                    GuiElement.scaled(1));
            });
            composer.AddRichtext(
                GetDetailBody(),
                CairoFont.WhiteDetailText().WithFontSize(16f),
                detailTextBounds,
                "detailText");
            composer.AddRichtext(
                GetDetailFooter(),
                CairoFont.WhiteDetailText().WithFontSize(16f),
                detailFooterBounds,
                "detailFooter");

            // The tooltip element uses a 1 by 1 placeholder bound because it follows the mouse.
            // Automatic display is turned off so that only OnCardHover shows or hides it.
            ElementBounds hoverBounds = ElementBounds.Fixed(0, 0, 1, 1).WithParent(dialogBounds);
            _hoverText?.Dispose();
            _lastHoverTooltipText = null;
            _hoverText = new GuiElementHoverText(capi, "", CairoFont.WhiteSmallText(), 360, hoverBounds, TooltipBg);
            _hoverText.SetAutoDisplay(false);
            _hoverText.SetAutoWidth(true);
            _hoverText.SetFollowMouse(true);
            _hoverText.SetVisible(false);
            composer.AddInteractiveElement(_hoverText, "cardHover");

            // Action buttons are positioned relative to the action row. The inner EndChildElements
            // closes that scope, and the outer one closes the dialogBounds scope opened before
            // Compose.
            composer.BeginChildElements(actionRowBounds);
            ComposeActionButtons(composer, actionRowBounds);
            composer.EndChildElements();

            SingleComposer = composer.EndChildElements().Compose();
            // The scrollbar is fetched by key after Compose, because AddArcanumScrollbar does not
            // return the element.
            _cardListScrollbar = SingleComposer.GetElement("cardListScrollbar") as ArcanumScrollbar;
            if (_cardList != null && _cardListScrollbar != null)
            {
                // Card list scroll is GuiElementQuestCardList.OnMouseWheel (same rate as scrollbar drag).
                _cardListScrollbar.HandleMouseWheel = false;
                _cardList.OnScrollChanged = OnCardListScrolled;
                // The scrollbar needs the visible height (560) and the full content height to size
                // its thumb. With 1200 content height, the thumb covers 560/1200 of the track.
                _cardListScrollbar.SetHeights((float)cardListBounds.fixedHeight, (float)_cardList.TotalContentHeight);
                _cardListScrollbar.SetScrollbarPosition((float)_cardList.ScrollY);
                // The 0.001 threshold skips the restore when nothing was captured. The field is
                // reset so later rebuilds, such as tab switches, start at the top.
                if (_pendingRestoreScrollY > 0.001)
                {
                    _cardList.ScrollY = _pendingRestoreScrollY;
                    _pendingRestoreScrollY = 0;
                }
            }

            // Restore filter state
            (SingleComposer.GetElement("searchInput") as GuiElementEditableTextBase)?.SetValue(_searchQuery, false);
            (SingleComposer.GetElement("kindFilter") as GuiElementDropDown)?.SetSelectedValue(new[] { _filterKind });
            (SingleComposer.GetElement("rarityFilter") as GuiElementDropDown)?.SetSelectedValue(new[] { _filterRarity });
            (SingleComposer.GetElement("sortDropdown") as GuiElementDropDown)?.SetSelectedValue(new[] { _sortMode });
        }

        /// <summary>
        /// The shop tab selects by shop item id and the other tabs by contract Id. On the fund tab
        /// _selectedContract is cleared on entry, so this is normally null there.
        /// </summary>
        private string GetSelectedCardId()
        {
            if (_tab == "shop") return _selectedShopItemId;
            return _selectedContract?.Id;
        }

        /// <summary>
        /// Full rebuild: dispose the old composer and card list, compose anew, then TryOpen so the
        /// dialog is shown with the new composer.
        /// </summary>
        private void Rebuild()
        {
            SingleComposer?.Dispose();
            _cardList?.Dispose();
            Compose();
            TryOpen();
        }

        /// <summary>
        /// Scrollbar to list. The guard stops OnCardListScrolled, fired by SetScrollY, from moving
        /// the scrollbar back.
        /// </summary>
        private void OnCardListScroll(float value)
        {
            if (_updatingScroll) return;
            _updatingScroll = true;
            _cardList?.SetScrollY(value, true);
            _updatingScroll = false;
        }

        /// <summary>
        /// List to scrollbar, for mouse-wheel scrolling in the card list. It uses the same guard as
        /// OnCardListScroll to avoid an update loop.
        /// </summary>
        private void OnCardListScrolled(double value)
        {
            if (_updatingScroll) return;
            _updatingScroll = true;
            _cardListScrollbar?.SetScrollbarPosition((float)value);
            _updatingScroll = false;
        }

        /// <summary>
        /// Saves the scroll offset first so the rebuild keeps the view. It then records the
        /// selection for the active tab and rebuilds.
        /// </summary>
        private void OnCardClicked(string cardId)
        {
            _pendingRestoreScrollY = _cardList?.ScrollY ?? 0;
            if (_tab == "shop")
            {
                _selectedShopItemId = cardId;
                Rebuild();
            }
            else if (_tab == "fund")
            {
                // The fund tab rebuilds first and only then opens the retag dialog, so the icon
                // hiding below applies to the freshly composed list.
                Rebuild();
                TryOpenFundRetag(cardId);
            }
            else
            {
                _selectedContract = _page?.Contracts.Find(c => c.Id == cardId);
                Rebuild();
            }
        }

        /// <summary>
        /// Parses a fund card id of the form "fund-item-&lt;code&gt;|&lt;tag&gt;", as built in
        /// BuildCards, and opens a retag dialog for privileged roles. LastIndexOf splits at the
        /// final pipe: "fund-item-game:flint|rare" gives code "game:flint" and tag "rare", and
        /// "fund-item-game:flint|" gives tag "". Currency cards start with "fund-cur-" and stop at
        /// the first check.
        /// </summary>
        private void TryOpenFundRetag(string cardId)
        {
            if (string.IsNullOrEmpty(cardId) || !cardId.StartsWith("fund-item-", StringComparison.Ordinal)) return;
            if (!IsPrivilegedFundEditor()) return;
            string payload = cardId.Substring("fund-item-".Length);
            int pipe = payload.LastIndexOf('|');
            if (pipe < 0) return;
            string itemCode = payload.Substring(0, pipe);
            string tag = payload.Substring(pipe + 1);
            if (string.IsNullOrWhiteSpace(itemCode)) return;
            var gui = new BountyFundRetagGui(capi, itemCode, tag, _page?.RarityIds);
            if (_cardList != null)
            {
                // Item icons are hidden while the retag dialog is open. The list is captured in a
                // local so the Closed callback restores the list it hid, even if _cardList is
                // replaced by a later rebuild.
                _cardList.HideItemIcons = true;
                var list = _cardList;
                gui.Closed = delegate { list.HideItemIcons = false; };
            }
            gui.TryOpen();
        }

        /// <summary>
        /// Shows or hides the tooltip for the hovered card id. An unknown id, for example when the
        /// mouse leaves the cards, hides it.
        /// </summary>
        private void OnCardHover(string cardId)
        {
            if (_hoverText == null) return;
            QuestCardData card = _currentCards?.Find(c => c.Id == cardId);
            if (card == null)
            {
                _lastHoverTooltipText = null;
                _hoverText.SetVisible(false);
                return;
            }
            // Contract cards are built with a null tooltip. The text is built on first hover and
            // stored on the card object, so later hovers reuse it until the next refresh builds
            // new cards.
            if (string.IsNullOrWhiteSpace(card.TooltipText) && IsContractTab)
            {
                BountyContract c = _page?.Contracts.Find(x => x.Id == cardId);
                if (c != null) card.TooltipText = BuildDetailTooltip(c);
            }
            if (string.IsNullOrWhiteSpace(card.TooltipText))
            {
                _lastHoverTooltipText = null;
                _hoverText.SetVisible(false);
                return;
            }
            // Re-renders the tooltip only when the text differs from what is already loaded,
            // because moving within one card calls this repeatedly.
            if (!string.Equals(_lastHoverTooltipText, card.TooltipText, StringComparison.Ordinal))
            {
                _lastHoverTooltipText = card.TooltipText;
                _hoverText.SetNewText(card.TooltipText);
            }
            _hoverText.SetVisible(true);
        }

        /// <summary>
        /// A null from the text input is stored as "" so the blank checks in filtering behave the
        /// same.
        /// </summary>
        private void OnSearchChanged(string value)
        {
            _searchQuery = value ?? "";
            RefreshCardList();
        }

        /// <summary>
        /// The dropdown passes the chosen option value; "" is the "all kinds" entry. The selected
        /// flag is not used.
        /// </summary>
        private void OnKindFilterChanged(string code, bool selected)
        {
            _filterKind = code;
            RefreshCardList();
        }

        private void OnRarityFilterChanged(string code, bool selected)
        {
            _filterRarity = code;
            RefreshCardList();
        }

        private void OnSortChanged(string code, bool selected)
        {
            _sortMode = code;
            RefreshCardList();
        }

        /// <summary>
        /// True for the two tabs that list contracts, as opposed to shop and fund.
        /// </summary>
        private bool IsContractTab => _tab == "server" || _tab == "player";

        /// <summary>
        /// Rebuilds the card data without recomposing when a list already exists, which keeps the
        /// text input focused while typing. Only when no list existed and the filters now yield
        /// cards does it fall back to a full Rebuild. An existing list that filters down to zero
        /// cards stays and is given an empty list.
        /// </summary>
        private void RefreshCardList()
        {
            _currentCards = BuildAndFilterCards();
            if (_cardList == null && _currentCards.Count > 0)
            {
                Rebuild();
                return;
            }
            if (_cardList != null)
            {
                _cardList.Columns = IsContractTab ? 4 : (_tab == "shop" ? 2 : (_tab == "fund" ? 6 : 1));
                _cardList.UseVerticalLayout = IsContractTab || _tab == "fund";
                _cardList.AllowSelection = true;
                _cardList.Compact = _tab == "fund";
                _cardList.SetData(_currentCards, GetSelectedCardId());
                // Content height changes with the card count, so the scrollbar thumb is resized
                // and repositioned after SetData.
                _cardListScrollbar?.SetHeights((float)_cardList.Bounds.fixedHeight, (float)_cardList.TotalContentHeight);
                _cardListScrollbar?.SetScrollbarPosition((float)_cardList.ScrollY);
            }
        }

        /// <summary>
        /// Turns the packet's contracts for the active tab into card data, and on the fund tab
        /// turns the fund lists into cards. Contract tabs produce no fund cards, and the fund and
        /// shop tabs produce no contract cards.
        /// </summary>
        private List<QuestCardData> BuildCards()
        {
            var cards = new List<QuestCardData>();
            if (_page?.Contracts == null) return cards;

            string myUid = capi.World.Player.PlayerUID;

            foreach (var c in _page.Contracts)
            {
                // Only "server" and "player" map to a contract source. For other tabs isTab stays
                // false and every contract is skipped.
                bool isTab = false;
                switch (_tab)
                {
                    case "server": isTab = c.Source == "server"; break;
                    case "player": isTab = c.Source == "player"; break;
                }

                if (!isTab) continue;

                string iconCode = GetContractIcon(c, out string customIconPath);
                string rewardSummary = GetShortRewardSummary(c.Rewards);
                QuestCardStatus cardStatus = GetCardStatus(c, myUid);

                cards.Add(new QuestCardData
                {
                    Id = c.Id,
                    Title = GetContractTitle(c),
                    Subtitle = GetContractSubtitle(c),
                    IconItemCode = iconCode,
                    CustomIconPath = customIconPath,
                    KindGlyph = string.IsNullOrWhiteSpace(iconCode) && string.IsNullOrWhiteSpace(customIconPath) ? c.Kind : null,
                    AccentColorHex = GetRarityColor(c.Rarity),
                    BackgroundColorHex = cardStatus == QuestCardStatus.InProgress ? "#525252" : null,
                    Status = cardStatus,
                    ShowAttentionDot = (c.Source == "player" && (c.State == "open" && c.AuthorUid == myUid || cardStatus == QuestCardStatus.Ready)),
                    ContractKind = c.Kind,
                    ContractRarity = c.Rarity ?? "",
                    ExpireDaysLeft = c.ExpireTotalDays > 0 ? Math.Max(0, c.ExpireTotalDays - capi.World.Calendar.TotalDays) : 0,
                    RewardValue = ComputeRewardValue(c),
                    Demand = c.Demand,
                    RewardText = rewardSummary,
                    TooltipText = null,
                    AuthorUid = c.AuthorUid
                });
            }

            if (_tab == "fund" && _page != null)
            {
                // The fund lists are parallel by index. Amounts are read at the same index as
                // codes, while the reserved and rarity lists may be shorter and count as 0 or null
                // when missing.
                for (int i = 0; i < _page.FundItemCodes.Count; i++)
                {
                    string itemCode = _page.FundItemCodes[i];
                    int totalStock = _page.FundItemAmounts[i];
                    int reservedStock = i < _page.FundReservedAmounts.Count ? _page.FundReservedAmounts[i] : 0;
                    string rarityTag = i < (_page.FundItemRarityTags?.Count ?? 0) ? _page.FundItemRarityTags[i] : null;
                    // Available stock is total minus reserved, floored at zero: 10 total with 3
                    // reserved gives 7, and 3 total with 5 reserved gives 0.
                    int availableStock = Math.Max(0, totalStock - reservedStock);
                    bool hasReservations = reservedStock > 0;
                    QuestCardStatus stockStatus = hasReservations ? QuestCardStatus.Reserved : QuestCardStatus.Available;
                    string rarityAccent = string.IsNullOrWhiteSpace(rarityTag) ? null : GetRarityColor(rarityTag);

                    cards.Add(new QuestCardData
                    {
                        Id = "fund-item-" + itemCode + "|" + (rarityTag ?? ""),
                        Title = GetItemName(itemCode),
                        Subtitle = $"x{totalStock}",
                        IconItemCode = itemCode,
                        Status = stockStatus,
                        BackgroundColorHex = hasReservations ? "#4A4A4A" : null,
                        AccentColorHex = rarityAccent,
                        ContractRarity = string.IsNullOrWhiteSpace(rarityTag) ? null : rarityTag,
                        ShowAttentionDot = false,
                        RewardValue = availableStock,
                        ExpireDaysLeft = double.MaxValue,
                        TooltipText = BuildFundItemTooltip(itemCode, totalStock, reservedStock, availableStock, rarityTag)
                    });
                }

                // Currency cards get a distinct id prefix, and no icon, accent or rarity.
                for (int i = 0; i < _page.FundCurrencyKeys.Count; i++)
                {
                    string currencyKey = _page.FundCurrencyKeys[i];
                    int totalStock = _page.FundCurrencyAmounts[i];
                    int reservedStock = i < _page.FundCurrencyReservedAmounts.Count ? _page.FundCurrencyReservedAmounts[i] : 0;
                    int availableStock = Math.Max(0, totalStock - reservedStock);
                    bool hasReservations = reservedStock > 0;
                    QuestCardStatus stockStatus = hasReservations ? QuestCardStatus.Reserved : QuestCardStatus.Available;

                    cards.Add(new QuestCardData
                    {
                        Id = "fund-cur-" + currencyKey,
                        Title = LocalizationUtils.GetSafe(currencyKey),
                        Subtitle = $"x{totalStock}",
                        Status = stockStatus,
                        BackgroundColorHex = hasReservations ? "#4A4A4A" : null,
                        ShowAttentionDot = false,
                        RewardValue = availableStock,
                        ExpireDaysLeft = double.MaxValue,
                        TooltipText = BuildFundItemTooltip(currencyKey, totalStock, reservedStock, availableStock)
                    });
                }
            }

            return cards;
        }

        /// <summary>
        /// Produces the cards for the active tab after search, filters and sorting. The shop has
        /// its own builder with its own order.
        /// </summary>
        private List<QuestCardData> BuildAndFilterCards()
        {
            if (_tab == "shop") return BuildShopCards();

            var cards = BuildCards();

            // The fund search matches only title and subtitle. Kind and rarity filters are skipped
            // because fund cards carry no kind.
            if (_tab == "fund")
            {
                if (!string.IsNullOrWhiteSpace(_searchQuery))
                {
                    string q = _searchQuery.ToLowerInvariant();
                    // Lower-invariant contains gives case-insensitive substring matching: "FLI"
                    // matches a title "Flint".
                    cards = cards.FindAll(c =>
                        (c.Title ?? "").ToLowerInvariant().Contains(q) ||
                        (c.Subtitle ?? "").ToLowerInvariant().Contains(q));
                }
                cards.Sort((a, b) => ApplySortComparison(a, b));
                return cards;
            }

            // Apply search
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                string q = _searchQuery.ToLowerInvariant();
                cards = cards.FindAll(c =>
                    (c.Title ?? "").ToLowerInvariant().Contains(q) ||
                    (c.Subtitle ?? "").ToLowerInvariant().Contains(q) ||
                    (c.TooltipText ?? "").ToLowerInvariant().Contains(q));
            }

            // Apply kind filter
            if (!string.IsNullOrWhiteSpace(_filterKind))
            {
                // Exact, case-sensitive match against the contract's Kind string.
                cards = cards.FindAll(c => c.ContractKind == _filterKind);
            }

            // Apply rarity filter
            if (!string.IsNullOrWhiteSpace(_filterRarity))
            {
                // Contracts without a rarity carry "", so any rarity filter excludes them.
                cards = cards.FindAll(c => c.ContractRarity == _filterRarity);
            }

            cards.Sort((a, b) => ApplySortComparison(a, b));
            return cards;
        }

        /// <summary>
        /// Cards for the selected shop category: affordable items first, then by cost descending,
        /// then narrowed by the search text.
        /// </summary>
        private List<QuestCardData> BuildShopCards()
        {
            var cards = new List<QuestCardData>();
            if (_page == null || _shopCategories.Count == 0) return cards;
            // Falls back to the first category when none is chosen, which also fixes the selection
            // that the category buttons will highlight.
            if (string.IsNullOrWhiteSpace(_shopCategory)) _shopCategory = _shopCategories[0].Id;

            string catColor = GetShopCategoryColor(_shopCategory);
            string repName = GetReadableKey(_page.ReputationKey);

            foreach (var item in _shopItems)
            {
                // Null items and items of other categories are skipped.
                if (item == null || item.CategoryId != _shopCategory) continue;

                string name = GetShopItemName(item);
                string iconCode = ResolveIconCode(item.ItemCode);
                bool canBuy = CanBuyShopItem(item);

                cards.Add(new QuestCardData
                {
                    Id = item.Id,
                    Title = name,
                    Subtitle = GetShopItemSubtitle(item),
                    IconItemCode = iconCode,
                    KindGlyph = string.IsNullOrWhiteSpace(iconCode) ? "shop" : null,
                    AccentColorHex = catColor,
                    Status = canBuy ? QuestCardStatus.Available : QuestCardStatus.Claimed,
                    ShowAttentionDot = false,
                    ContractKind = "shop",
                    RewardValue = item.Cost,
                    ExpireDaysLeft = 0,
                    TooltipText = BuildShopItemTooltip(item, name)
                });
            }

            // Sort: available first, then by cost descending
            cards.Sort((a, b) =>
            {
                // Available cards come first, then cards are ordered by cost descending. Costs 50
                // and 120 available and 200 unavailable give the order 120, 50, 200.
                if (a.Status != b.Status)
                    return a.Status == QuestCardStatus.Available ? -1 : 1;
                return b.RewardValue.CompareTo(a.RewardValue);
            });

            // Search filter for shop
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // Filtering after sorting keeps the sort order, since FindAll preserves order.
                string q = _searchQuery.ToLowerInvariant();
                cards = cards.FindAll(c =>
                    (c.Title ?? "").ToLowerInvariant().Contains(q) ||
                    (c.Subtitle ?? "").ToLowerInvariant().Contains(q));
            }

            return cards;
        }

        /// <summary>
        /// Comparer for contract and fund cards. Shop cards are compared by status and cost; on the
        /// player tab the local player's own posts come first; then _sortMode decides.
        /// </summary>
        private int ApplySortComparison(QuestCardData a, QuestCardData b)
        {
            // Shop tab pre-sorts by Status + Cost; respect that instead of contract sorts
            if (a.ContractKind == "shop" && b.ContractKind == "shop")
            {
                if (a.Status != b.Status)
                    return a.Status == QuestCardStatus.Available ? -1 : 1;
                return b.RewardValue.CompareTo(a.RewardValue);
            }

            // Player tab: own contracts first
            if (_tab == "player" && capi?.World?.Player != null)
            {
                string myUid = capi.World.Player.PlayerUID;
                bool aMine = a.AuthorUid == myUid;
                bool bMine = b.AuthorUid == myUid;
                if (aMine != bMine) return aMine ? -1 : 1;
            }

            // Example: under "rarity", a "legendary" card (index 4) sorts before a "rare" one (2),
            // and an unknown or empty rarity (-1) sorts last.
            switch (_sortMode)
            {
                case "expiry":
                    return a.ExpireDaysLeft.CompareTo(b.ExpireDaysLeft); // ascending: least time left first
                case "rarity":
                    return GetRarityIndex(b.ContractRarity).CompareTo(GetRarityIndex(a.ContractRarity)); // descending: rarest first
                case "reward":
                    return b.RewardValue.CompareTo(a.RewardValue); // descending
            }
            // An unknown mode makes all cards compare equal. List.Sort is not a stable sort, so
            // the order is then not guaranteed.
            return 0;
        }

        /// <summary>
        /// Rank used by the "rarity" sort. Matching is case-insensitive, and null or unknown
        /// rarities get -1.
        /// </summary>
        private static int GetRarityIndex(string rarity)
        {
            switch (rarity?.ToLowerInvariant())
            {
                case "common": return 0;
                case "uncommon": return 1;
                case "rare": return 2;
                case "epic": return 3;
                case "legendary": return 4;
                default: return -1;
            }
        }

        /// <summary>
        /// Adds the item, currency and reputation amounts of every reward entry with no weighting.
        /// Entries of 5 items, 20 currency and 3 reputation give 28, which feeds only the "reward"
        /// sort.
        /// </summary>
        private int ComputeRewardValue(BountyContract c)
        {
            int val = 0;
            if (c.Rewards == null) return val;
            foreach (var r in c.Rewards)
            {
                val += r.ItemAmount + r.CurrencyAmount + r.ReputationAmount;
            }
            return val;
        }

        /// <summary>
        /// Maps a contract's state string to a card status from the local player's point of view. A
        /// contract claimed by someone else shows as Claimed, and one claimed by the local player
        /// shows as InProgress.
        /// </summary>
        private QuestCardStatus GetCardStatus(BountyContract c, string myUid)
        {
            if (c.State == "open") return QuestCardStatus.Available;
            if (c.State == "claimed")
            {
                if (c.ClaimedByUid == myUid)
                    return QuestCardStatus.InProgress;
                return QuestCardStatus.Claimed;
            }
            if (c.State == "fulfilled")
            {
                // Ready only when there's something for this account to collect locally.
                bool canCollect = c.Source == "player" && (
                    c.ClaimedByUid == myUid ||
                    (c.Kind == "gather_item" && c.AuthorUid == myUid && (c.PendingItemStackBytes?.Count ?? 0) > 0));
                if (canCollect) return QuestCardStatus.Ready;
                return QuestCardStatus.Completed;
            }
            // Any state other than open, claimed or fulfilled is shown as Completed.
            return QuestCardStatus.Completed;
        }

        /// <summary>
        /// Chooses the detail pane body by tab. The fund tab always shows the fund summary, and the
        /// other tabs show a select prompt until something is selected.
        /// </summary>
        private string GetDetailBody()
        {
            if (_tab == "fund") return BuildFundRichtext();
            if (_tab == "shop")
            {
                var item = GetSelectedShopItem();
                if (item == null) return "<i>" + LocalizationUtils.GetSafe("brinevan:bounty-shop-select") + "</i>";
                return BuildShopDetailRichtext(item);
            }
            if (_selectedContract == null) return "<i>" + LocalizationUtils.GetSafe("brinevan:bounty-detail-select") + "</i>";
            return BuildDetailBody(_selectedContract);
        }

        /// <summary>
        /// Only contract tabs have a footer, holding the reward and expiry lines.
        /// </summary>
        private string GetDetailFooter()
        {
            if (_tab != "server" && _tab != "player") return "";
            if (_selectedContract == null) return "";
            return BuildDetailFooter(_selectedContract);
        }

        /// <summary>
        /// Adds the action buttons for the current tab and selection. Bounds are relative to the
        /// action row because Compose opened its child scope.
        /// </summary>
        private void ComposeActionButtons(GuiComposer composer, ElementBounds actionRow)
        {
            string myUid = capi.World.Player.PlayerUID;

            if (_tab == "shop")
            {
                var selected = GetSelectedShopItem();
                if (selected != null)
                {
                    bool canBuy = CanBuyShopItem(selected);
                    // An item that cannot be bought still gets a button labelled with the reason:
                    // sold out when PurchasesLeft is 0, otherwise insufficient reputation.
                    // OnShopBuyClicked checks again before sending.
                    string btnText = canBuy
                        ? LocalizationUtils.GetSafe("brinevan:bounty-shop-buy")
                        : (selected.PurchasesLeft == 0
                            ? LocalizationUtils.GetSafe("brinevan:bounty-shop-soldout")
                            : LocalizationUtils.GetSafe("brinevan:bounty-shop-insufficient"));
                    ElementBounds bounds = ElementBounds.Fixed(0, 0, actionRow.fixedWidth, actionRow.fixedHeight).WithParent(actionRow);
                    composer.AddArcanumButton(btnText, OnShopBuyClicked, bounds, canBuy ? ArcanumButtonStyle.Primary : ArcanumButtonStyle.Secondary, "shopBuyBtn");
                }
                return;
            }

            if (_tab == "fund")
            {
                ElementBounds donateBounds = ElementBounds.Fixed(0, 0, actionRow.fixedWidth, actionRow.fixedHeight).WithParent(actionRow);
                composer.AddArcanumButton(LocalizationUtils.GetSafe("brinevan:bounty-donate"), OnDonateClicked, donateBounds, ArcanumButtonStyle.Primary, "donateBtn");
                return;
            }

            // Tuples of label, click handler, style and element key, laid out evenly after all
            // conditions are checked.
            var buttons = new List<(string, Func<bool>, ArcanumButtonStyle, string)>();

            if (_tab == "server" || _tab == "player")
            {
                buttons.Add((LocalizationUtils.GetSafe("brinevan:bounty-post"), OnPostClicked, ArcanumButtonStyle.Secondary, "postBtn"));
            }

            if (_selectedContract != null)
            {
                // Accept is offered only for open contracts the local player neither claimed nor
                // authored, and never for a kill_player contract that targets the local player.
                if (_selectedContract.State == "open" && _selectedContract.ClaimedByUid != myUid && _selectedContract.AuthorUid != myUid && !(_selectedContract.Kind == "kill_player" && _selectedContract.TargetPlayerUid == myUid))
                {
                    buttons.Add((LocalizationUtils.GetSafe("brinevan:bounty-accept"), () =>
                    {
                        // The handler reads _selectedContract when clicked. A rebuild recreates
                        // these buttons, so it matches the displayed contract.
                        Send(new BountyAcceptMessage { ContractId = _selectedContract.Id });
                        return true;
                    }, ArcanumButtonStyle.Primary, "acceptBtn"));
                }

                // The claimer of a claimed contract can abandon it or turn it in. Both buttons
                // appear together.
                if (_selectedContract.State == "claimed" && _selectedContract.ClaimedByUid == myUid)
                {
                    buttons.Add((LocalizationUtils.GetSafe("brinevan:bounty-abandon"), () =>
                    {
                        Send(new BountyAbandonMessage { ContractId = _selectedContract.Id });
                        return true;
                    }, ArcanumButtonStyle.Danger, "abandonBtn"));
                    buttons.Add((LocalizationUtils.GetSafe("brinevan:bounty-turnin"), () =>
                    {
                        Send(new BountyTurnInMessage { ContractId = _selectedContract.Id });
                        return true;
                    }, ArcanumButtonStyle.Primary, "turnInBtn"));
                }

                // Only the author of an open player-posted contract can cancel it.
                if (_selectedContract.State == "open" && _selectedContract.Source == "player" && _selectedContract.AuthorUid == myUid)
                {
                    buttons.Add((LocalizationUtils.GetSafe("brinevan:bounty-cancel"), () =>
                    {
                        Send(new BountyCancelPostMessage { ContractId = _selectedContract.Id });
                        return true;
                    }, ArcanumButtonStyle.Danger, "cancelBtn"));
                }

                // needsCollect repeats the Ready rule from GetCardStatus, so the Collect button
                // appears exactly on cards marked Ready.
                if (_selectedContract.State == "fulfilled" && _selectedContract.Source == "player")
                {
                    bool needsCollect = _selectedContract.ClaimedByUid == myUid
                        || (_selectedContract.Kind == "gather_item"
                            && _selectedContract.AuthorUid == myUid
                            && (_selectedContract.PendingItemStackBytes?.Count ?? 0) > 0);
                    if (needsCollect)
                    {
                        buttons.Add((LocalizationUtils.GetSafe("brinevan:bounty-collect"), () =>
                        {
                            Send(new BountyCollectMessage { ContractId = _selectedContract.Id });
                            return true;
                        }, ArcanumButtonStyle.Primary, "collectBtn"));
                    }
                }
            }

            // The fund and shop tabs returned earlier. Contract tabs always have the Post button,
            // so buttons is empty here only if _tab holds some other value.
            if (buttons.Count == 0) return;

            double gap = 10;
            // Equal widths with 10 unit gaps. With 350 width and three buttons each is (350-20)/3
            // = 110, placed at x 0, 120 and 240.
            double buttonW = (actionRow.fixedWidth - gap * (buttons.Count - 1)) / buttons.Count;
            double buttonX = 0;
            foreach (var b in buttons)
            {
                string text = b.Item1;
                Func<bool> handler = b.Item2;
                ArcanumButtonStyle style = b.Item3;
                string key = b.Item4;
                var bounds = ElementBounds.Fixed(buttonX, 0, buttonW, actionRow.fixedHeight).WithParent(actionRow);
                composer.AddArcanumButton(text, handler, bounds, style, key);
                buttonX += buttonW + gap;
            }
        }

        /// <summary>
        /// Asks the server to open the posting dialog and closes this one. A failure is logged and
        /// echoed to chat rather than thrown to the GUI caller.
        /// </summary>
        private bool OnPostClicked()
        {
            try
            {
                capi.Network.GetChannel("brinevan:bounty")
                    .SendPacket(new BountyOpenPostGuiMessage());
                TryClose();
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[BountyBoardGui] OnPostClicked failed: {0}", ex);
                capi.ShowChatMessage("[Bounty] Failed to open post GUI: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Asks the server to open the donation dialog, then closes the board.
        /// </summary>
        private bool OnDonateClicked()
        {
            capi.Network.GetChannel("brinevan:bounty")
                .SendPacket(new BountyOpenFundGuiMessage());
            TryClose();
            return true;
        }

        /// <summary>
        /// Checks again before sending, because the button is also shown for items that cannot be
        /// bought.
        /// </summary>
        private bool OnShopBuyClicked()
        {
            var item = GetSelectedShopItem();
            if (item == null || !CanBuyShopItem(item)) return true;
            BountyClientNetwork.SendShopBuy(capi, item.Id);
            return true;
        }

        /// <summary>
        /// All board messages go over the "brinevan:bounty" channel.
        /// </summary>
        private void Send<T>(T message)
        {
            capi.Network.GetChannel("brinevan:bounty").SendPacket(message);
        }

        /// <summary>
        /// Builds the VTML body for one contract: title, target with demand, description, then
        /// author and claimer lines depending on state and source.
        /// </summary>
        private string BuildDetailBody(BountyContract c)
        {
            var lines = new List<string>();
            lines.Add($"<strong><font size=\"16\">{GetContractTitle(c)}</font></strong>");
            // kill_player contracts name the target player directly. Other kinds go through the
            // fallback chain in GetTargetName.
            string targetName = c.Kind == "kill_player" ? c.TargetPlayerName : GetTargetName(c);
            lines.Add($"{LocalizationUtils.GetSafe("brinevan:bounty-detail-target")}: {targetName} ({c.Demand})");

            // A custom description takes precedence over the generated one, and either is shown in
            // muted italics.
            if (!string.IsNullOrWhiteSpace(c.CustomDescription))
            {
                lines.Add($"<font color=\"#C9B79C\"><i>{c.CustomDescription}</i></font>");
            }
            else
            {
                string desc = BountyDescriptionGenerator.Generate(c);
                if (!string.IsNullOrWhiteSpace(desc))
                    lines.Add($"<font color=\"#C9B79C\"><i>{desc}</i></font>");
            }

            if (c.Source == "player" && !string.IsNullOrWhiteSpace(c.AuthorName))
                lines.Add($"{LocalizationUtils.GetSafe("brinevan:bounty-detail-author")}: {c.AuthorName}");
            if (c.State == "claimed" && !string.IsNullOrWhiteSpace(c.ClaimedByName))
                lines.Add($"{LocalizationUtils.GetSafe("brinevan:bounty-detail-claimer")}: {c.ClaimedByName}");

            // For fulfilled player contracts the claimer is listed, and the author additionally
            // sees a pending-fulfilment note.
            if (c.State == "fulfilled" && c.Source == "player")
            {
                if (!string.IsNullOrWhiteSpace(c.ClaimedByName))
                    lines.Add($"{LocalizationUtils.GetSafe("brinevan:bounty-detail-claimer")}: {c.ClaimedByName}");
                if (c.AuthorUid == capi.World.Player.PlayerUID)
                    lines.Add("<font color=\"#C9B79C\"><i>" + LocalizationUtils.GetSafe("brinevan:bounty-detail-fulfilled-pending") + "</i></font>");
            }

            return string.Join("<br>", lines);
        }

        /// <summary>
        /// Tooltips join body and footer. The footer already starts with &lt;br&gt;, so a blank
        /// line separates them.
        /// </summary>
        private string BuildDetailTooltip(BountyContract c)
        {
            return BuildDetailBody(c) + "<br>" + BuildDetailFooter(c);
        }

        /// <summary>
        /// Reward lines appear only when rewards exist. The expiry line is always added, so the
        /// footer for a selected contract is never empty.
        /// </summary>
        private string BuildDetailFooter(BountyContract c)
        {
            var lines = new List<string>();
            if (c.Rewards?.Count > 0)
            {
                lines.Add($"<font color=\"#E9DDCE\"><strong>{LocalizationUtils.GetSafe("brinevan:bounty-detail-reward")}: {FormatRewardSummary(c.Rewards)}</strong></font>");
            }
            lines.Add($"<font color=\"#E9DDCE\">{LocalizationUtils.GetSafe("brinevan:bounty-detail-expires")}: {FormatDaysLeft(c.ExpireTotalDays)}</font>");
            if (lines.Count == 0) return "";
            return "<br>" + string.Join("<br>", lines);
        }

        /// <summary>
        /// Shop detail: bold name with stack size, then cost in the reputation currency, then
        /// remaining purchases.
        /// </summary>
        private string BuildShopDetailRichtext(ShopItem item)
        {
            // Simple detail text: item name + cost + purchases left
            var lines = new List<string>();
            string name = GetShopItemName(item);
            lines.Add("<strong><font size=\"18\">" + name + "</font></strong>");
            if (item.StackSize > 1)
                lines[0] += $"<font color=\"#C9B79C\">\u00A0× {item.StackSize}</font>";
            string repName = GetReadableKey(_page?.ReputationKey);
            lines.Add($"<font color=\"#C0C0C0\">{item.Cost} {repName}</font>");
            // A negative PurchasesLeft, which ParseShopPage sets to -1 when the page gives no
            // value, hides the remaining-count line.
            if (item.PurchasesLeft >= 0)
            {
                string left = item.PurchasesLeft == 0
                    ? LocalizationUtils.GetSafe("brinevan:bounty-shop-soldout")
                    : LocalizationUtils.GetSafe("brinevan:bounty-shop-remaining", item.PurchasesLeft);
                lines.Add(left);
            }
            return string.Join("<br>", lines);
        }

        /// <summary>
        /// Builds the fund summary. It merges item amounts per code, lists other currencies, adds a
        /// reward-currency line, and truncates long lists to 14 lines.
        /// </summary>
        private string BuildFundRichtext()
        {
            bool hasReward = !string.IsNullOrWhiteSpace(_page?.RewardCurrencyKey);
            // Shows the empty message only when there are no items, no currencies and no reward
            // currency key.
            if (_page == null || _page.FundItemCodes.Count == 0 && _page.FundCurrencyKeys.Count == 0 && !hasReward)
            {
                return "<i>" + LocalizationUtils.GetSafe("brinevan:bounty-fund-empty") + "</i>";
            }

            var lines = new List<string> { "<strong><font size=\"16\">" + LocalizationUtils.GetSafe("brinevan:bounty-fund-title") + "</font></strong>" };

            // Totals are merged case-insensitively in first-seen order, because one code can
            // appear once per rarity tag. game:flint at 4 and 6 under two tags becomes a single
            // line showing 10.
            var itemTotals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var itemOrder = new List<string>();
            for (int i = 0; i < _page.FundItemCodes.Count; i++)
            {
                string code = _page.FundItemCodes[i];
                if (!itemTotals.ContainsKey(code)) { itemTotals[code] = 0; itemOrder.Add(code); }
                itemTotals[code] += _page.FundItemAmounts[i];
            }
            foreach (var code in itemOrder)
                lines.Add($"{GetItemName(code)}: {itemTotals[code]}");

            for (int i = 0; i < _page.FundCurrencyKeys.Count; i++)
            {
                string key = _page.FundCurrencyKeys[i];
                // The reward currency is left out of the plain list because it gets its own total
                // and reserved line below.
                if (string.Equals(key, _page.RewardCurrencyKey, StringComparison.OrdinalIgnoreCase)) continue;
                int amt = _page.FundCurrencyAmounts[i];
                lines.Add($"{GetReadableKey(key)}: {amt}");
            }

            if (hasReward)
            {
                int total = GetRewardCurrencyTotal();
                int reserved = GetRewardCurrencyReserved();
                lines.Add("<font color=\"#C0C0C0\">" + string.Format(LocalizationUtils.GetSafe("brinevan:bounty-fund-silver"), total, reserved) + "</font>");
            }

            // Above 14 lines the list keeps the title plus 12 rows (11 when a reward line exists),
            // adds a "more" count, and re-appends the reward line. For a title, 20 item rows and a
            // reward line: itemsEnd = 21, keep 11, hidden = 21-1-11 = 9, giving 14 lines in total.
            bool hasReward2 = !string.IsNullOrWhiteSpace(_page.RewardCurrencyKey);
            string rewardLine = hasReward2 ? lines[lines.Count - 1] : null;
            int itemsEnd = hasReward2 ? lines.Count - 1 : lines.Count;
            if (lines.Count > 14)
            {
                int itemRowsToKeep = 12 - (hasReward2 ? 1 : 0);
                int hiddenCount = itemsEnd - 1 - itemRowsToKeep;
                var p = lines.GetRange(0, 1 + itemRowsToKeep);
                p.Add("<i><font color=\"#C9B79C\">" + string.Format(
                    LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-more", "…и ещё позиций: {0}"),
                    hiddenCount) + "</font></i>");
                if (rewardLine != null) p.Add(rewardLine);
                lines = p;
            }
            return string.Join("<br>", lines);
        }

        /// <summary>
        /// Amount of the reward currency at its first case-insensitive match in the fund currency
        /// list, or 0 when it is absent.
        /// </summary>
        private int GetRewardCurrencyTotal()
        {
            if (_page == null || string.IsNullOrWhiteSpace(_page.RewardCurrencyKey)) return 0;
            for (int i = 0; i < _page.FundCurrencyKeys.Count; i++)
            {
                if (string.Equals(_page.FundCurrencyKeys[i], _page.RewardCurrencyKey, StringComparison.OrdinalIgnoreCase))
                    return _page.FundCurrencyAmounts[i];
            }
            return 0;
        }

        /// <summary>
        /// Reserved amount at the same index GetRewardCurrencyTotal uses. A shorter reserved list
        /// counts as 0.
        /// </summary>
        private int GetRewardCurrencyReserved()
        {
            if (_page == null || string.IsNullOrWhiteSpace(_page.RewardCurrencyKey)) return 0;
            for (int i = 0; i < _page.FundCurrencyKeys.Count; i++)
            {
                if (string.Equals(_page.FundCurrencyKeys[i], _page.RewardCurrencyKey, StringComparison.OrdinalIgnoreCase))
                    return i < _page.FundCurrencyReservedAmounts.Count ? _page.FundCurrencyReservedAmounts[i] : 0;
            }
            return 0;
        }

        /// <summary>
        /// Tooltip for a fund card. A code containing ':' is treated as an item code for naming,
        /// and anything else as a lang key. The tooltip lists total, reserved (only when positive)
        /// and available amounts, then the pledged rarity, then a retag hint for privileged roles.
        /// </summary>
        private string BuildFundItemTooltip(string code, int total, int reserved, int available, string rarityTag = null)
        {
            string name = code?.Contains(":") == true ? GetItemName(code) : GetReadableKey(code);
            string totalLine = string.Format(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-total", "Всего: {0}"), total);
            string reservedLine = reserved > 0 ? string.Format(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-reserved", "В квестах: {0}"), reserved) : null;
            string availLine = string.Format(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-available", "Доступно: {0}"), available);
            var lines = new List<string> { "<strong>" + name + "</strong>", totalLine };
            if (!string.IsNullOrWhiteSpace(reservedLine)) lines.Add(reservedLine);
            lines.Add(availLine);
            // A blank tag is shown as "any rarity". Otherwise the tag's lang key is used, falling
            // back to the raw tag.
            string pledgeRarity = string.IsNullOrWhiteSpace(rarityTag)
                ? LocalizationUtils.GetSafeMatching("brinevan:bounty-rarity-all", "Любая редкость")
                : LocalizationUtils.GetSafeMatching("brinevan:bounty-rarity-" + rarityTag, rarityTag);
            lines.Add(string.Format(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-pledge", "Funds: {0}"), pledgeRarity));
            if (IsPrivilegedFundEditor())
                lines.Add(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-retag-hint", "Клик — сменить редкость"));
            return string.Join("<br>", lines);
        }

        /// <summary>
        /// True for three role codes, compared case-insensitively. This decides whether the retag
        /// hint shows and whether clicking a fund card opens the retag dialog.
        /// </summary>
        private bool IsPrivilegedFundEditor()
        {
            string role = capi?.World?.Player?.Role?.Code;
            return string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "suadmin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "crmod", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A custom title wins; one with a ':' after its first character is resolved as a lang key.
        /// Otherwise the title is the localized kind plus the target, e.g. "Gather item:
        /// &lt;target&gt;" when the kind key is missing and Pretty.Readable formats "gather_item".
        /// </summary>
        private string GetContractTitle(BountyContract c)
        {
            if (!string.IsNullOrWhiteSpace(c.CustomTitle))
            {
                // If custom title looks like a lang key (has ':'), try localizing it
                if (c.CustomTitle.IndexOf(':') > 0)
                    return LocalizationUtils.ResolveKeyOrText(c.CustomTitle);
                return c.CustomTitle;
            }

            string kind = GetLocalOr("brinevan:bounty-kind-" + c.Kind, Pretty.Readable(c.Kind));
            if (c.Kind == "kill_player" && !string.IsNullOrWhiteSpace(c.TargetPlayerName))
                return kind + ": " + c.TargetPlayerName;
            string target = GetTargetName(c);
            return kind + ": " + target;
        }

        /// <summary>
        /// Draws the header strip. The left side shows the restock timer on the shop tab or fund
        /// totals on the fund tab; the right side shows the reputation amount with a star. Nothing
        /// is drawn without a page, and the right side is skipped without a reputation key.
        /// </summary>
        private void DrawReputationBadge(Context ctx, ImageSurface surface, ElementBounds b)
        {
            if (_page == null) return;

            double pad = GuiElement.scaled(8);

            RGBA silverColor = RGBA.ParseHexColor("#C0C0C0") ?? ArcanumGuiTheme.TextPrimary;

            // Left side: restock timer (shop) or currency summary (fund)
            if (_tab == "shop" && _page.ShopRestockDays > 0)
            {
                // Rounded to one decimal with invariant culture, so 2.46 days shows as "2.5"
                // whatever the client locale.
                string restock = System.Math.Round(_page.ShopRestockDays, 1).ToString(CultureInfo.InvariantCulture);
                string restockText = string.Format(
                    LocalizationUtils.GetSafeMatching("brinevan:bounty-shop-restock", "Обновление магазина: {0}д"),
                    restock);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(16));
                var tr = ctx.TextExtents(restockText);
                // Vertical centering on the baseline: the strip's middle minus YBearing (negative
                // for text above the baseline) minus half the text height.
                double ty = b.drawY + b.OuterHeight / 2 - tr.YBearing - tr.Height / 2;
                ctx.SetSourceRGBA(silverColor.R, silverColor.G, silverColor.B, 1);
                ctx.MoveTo(b.drawX + pad, ty);
                ctx.ShowText(restockText);
            }
            else if (_tab == "fund")
            {
                // Fund left side: in-fund + reserved totals
                int inFund = (_page.FundItemAmounts?.Sum() ?? 0) + (_page.FundCurrencyAmounts?.Sum() ?? 0);
                int reserved = 0;
                if (_page.FundReservedAmounts != null) reserved += _page.FundReservedAmounts.Sum();
                if (_page.FundCurrencyReservedAmounts != null) reserved += _page.FundCurrencyReservedAmounts.Sum();
                if (inFund > 0)
                {
                    string reservedLine = string.Format(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-reserved", "В контрактах: {0}"), reserved);
                    string inFundLine = string.Format(LocalizationUtils.GetSafeMatching("brinevan:bounty-fund-in-fund", "В фонде: {0}"), inFund);
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(GuiElement.scaled(13));
                    var er = ctx.TextExtents(reservedLine);
                    var ai = ctx.TextExtents(inFundLine);
                    double lineGap = GuiElement.scaled(2);
                    double ry = b.drawY + pad;
                    // The second line sits one text height plus a 2 unit scaled gap below the
                    // first line's baseline.
                    double ay = ry + er.Height + lineGap;
                    ctx.SetSourceRGBA(silverColor.R, silverColor.G, silverColor.B, 1);
                    ctx.MoveTo(b.drawX + pad, ry);
                    ctx.ShowText(reservedLine);
                    ctx.MoveTo(b.drawX + pad, ay);
                    ctx.ShowText(inFundLine);
                }
                else if (!string.IsNullOrWhiteSpace(_page.RewardCurrencyKey))
                {
                    int total = GetRewardCurrencyTotal();
                    int reserved2 = GetRewardCurrencyReserved();
                    string summaryText = string.Format(LocalizationUtils.GetSafe("brinevan:bounty-fund-silver"), total, reserved2);
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(GuiElement.scaled(16));
                    var tr = ctx.TextExtents(summaryText);
                    double ty = b.drawY + b.OuterHeight / 2 - tr.YBearing - tr.Height / 2;
                    ctx.SetSourceRGBA(silverColor.R, silverColor.G, silverColor.B, 1);
                    ctx.MoveTo(b.drawX + pad, ty);
                    ctx.ShowText(summaryText);
                }
            }

            // Right side: reputation badge
            if (string.IsNullOrWhiteSpace(_page.ReputationKey)) return;
            string text = $"{GetReadableKey(_page.ReputationKey)}: {_page.ReputationAmount}";
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(16));
            var ext = ctx.TextExtents(text);
            double starSize = GuiElement.scaled(16);
            double starGap = GuiElement.scaled(6);
            // Right-aligns the text pad units from the strip's right edge. The star's center sits
            // the gap plus its radius to the left of the text.
            double right = b.drawX + b.OuterWidth - pad;
            double tx = right - ext.Width;
            double ty2 = b.drawY + b.OuterHeight / 2 - ext.YBearing - ext.Height / 2;
            double sx = tx - starGap - starSize / 2;
            double sy = b.drawY + b.OuterHeight / 2;
            DrawStarIcon(ctx, sx, sy, starSize / 2, silverColor);
            ctx.SetSourceRGBA(silverColor.R, silverColor.G, silverColor.B, 1);
            ctx.MoveTo(tx, ty2);
            ctx.ShowText(text);
        }

        /// <summary>
        /// Fills a five-point star centered at (cx, cy). Its 10 vertices alternate between radius r
        /// and an inner radius of 0.4r, starting straight up at -π/2 and stepping π/5 (36°). The
        /// outline is stroked in the same color scaled to 85%.
        /// </summary>
        private static void DrawStarIcon(Context ctx, double cx, double cy, double r, RGBA color)
        {
            int points = 5;
            double inner = r * 0.4;
            ctx.NewSubPath();
            for (int i = 0; i < points * 2; i++)
            {
                double angle = -Math.PI / 2 + i * Math.PI / points;
                double len = (i % 2 == 0) ? r : inner;
                double x = cx + Math.Cos(angle) * len;
                double y = cy + Math.Sin(angle) * len;
                if (i == 0) ctx.MoveTo(x, y);
                else ctx.LineTo(x, y);
            }
            ctx.ClosePath();
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.FillPreserve();
            ctx.SetSourceRGBA(color.R * 0.85, color.G * 0.85, color.B * 0.85, color.A);
            ctx.LineWidth = GuiElement.scaled(0.8);
            ctx.Stroke();
        }

        /// <summary>
        /// Only player-posted contracts get a subtitle, the author's name; server contracts get "".
        /// </summary>
        private string GetContractSubtitle(BountyContract c)
        {
            if (c.Source == "player" && !string.IsNullOrWhiteSpace(c.AuthorName))
                return c.AuthorName;
            return "";
        }

        /// <summary>
        /// Blank ids are returned unchanged. Otherwise the rarity lang key is used, falling back to
        /// a prettified id.
        /// </summary>
        private string GetRarityName(string rarityId)
        {
            if (string.IsNullOrWhiteSpace(rarityId)) return rarityId;
            return GetLocalOr("brinevan:bounty-rarity-" + rarityId, Pretty.Readable(rarityId));
        }

        /// <summary>
        /// A custom icon path wins and the item code is then null. Gather and break contracts
        /// otherwise use their target's icon, and other kinds use the first reward's item code when
        /// there is one.
        /// </summary>
        private string GetContractIcon(BountyContract c, out string customIconPath)
        {
            customIconPath = MapContractCustomIcon(c);
            if (!string.IsNullOrWhiteSpace(customIconPath)) return null;
            if (c.Kind == "gather_item") return ResolveIconCode(c.TargetCode);
            if (c.Kind == "break_block") return ResolveIconCode(c.TargetCode);
            if (c.Rewards?.Count > 0 && !string.IsNullOrWhiteSpace(c.Rewards[0].ItemCode))
                return c.Rewards[0].ItemCode;
            return null;
        }

        /// <summary>
        /// Picks a texture path by contract kind and, for entities, gathered items and broken
        /// blocks, by case-insensitive prefixes of the target code. Prefixes match longer codes
        /// too, so "game:sand" also covers any code that begins with it. Kinds without a rule
        /// return null, which lets GetContractIcon try item icons.
        /// </summary>
        private string MapContractCustomIcon(BountyContract c)
        {
            string target = c.TargetCode ?? "";

            if (c.Kind == "kill_player")
                return "melnevio:textures/gui/bounty/icons/player_kill.webp";

            if (c.Kind == "complete_encounter")
                return "melnevio:textures/gui/bounty/icons/izgnanie_encounter.webp";

            // Entity targets fall into three groups: the hostile prefix list, the wildlife list,
            // and a third icon for every other entity.
            if (c.Kind == "kill_entity")
            {
                bool isHostile =
                    target.StartsWith("game:drifter", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:locust", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:shiver", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:bowtorn", StringComparison.OrdinalIgnoreCase);

                if (isHostile)
                    return "melnevio:textures/gui/bounty/icons/monster_hunt.webp";

                bool isWildlife =
                    target.StartsWith("game:fox", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:hare", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:deer", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:sheep", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:pig", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:goat", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:moose", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:gazelle", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:raccoon", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:chicken", StringComparison.OrdinalIgnoreCase);

                if (isWildlife)
                    return "melnevio:textures/gui/bounty/icons/ohota_zverey.webp";

                return "melnevio:textures/gui/bounty/icons/kletka.webp";
            }

            if (c.Kind == "gather_item")
            {
                bool isMining =
                    target.StartsWith("game:ore-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:stone-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:flint", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:charcoal", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:coal-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:salt", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:metalbit-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:ingot-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:amethyst", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:clearquartz", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:rosequartz", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:smokyquartz", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:coralchunk-", StringComparison.OrdinalIgnoreCase);

                if (isMining)
                    return "melnevio:textures/gui/bounty/icons/treasure.webp";

                return "melnevio:textures/gui/bounty/icons/sobiratelstvo.webp";
            }

            if (c.Kind == "break_block")
            {
                bool isMining =
                    target.StartsWith("game:rock-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:cobblestone", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:sand", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:gravel", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:soil-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:ice", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:ore-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:rawclay-", StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith("game:peat", StringComparison.OrdinalIgnoreCase);

                if (isMining)
                    return "melnevio:textures/gui/bounty/icons/mining.webp";

                return "melnevio:textures/gui/bounty/icons/podjog.webp";
            }

            return null;
        }

        /// <summary>
        /// Display name fallback chain: the named target player, then the encounter name, then
        /// TargetName resolved as a lang key, then the resolved collectible or mob name, then raw
        /// TargetName, then a code lookup even if it echoes the code, and finally TargetTag.
        /// </summary>
        private string GetTargetName(BountyContract c)
        {
            if (c.Kind == "kill_player" && !string.IsNullOrWhiteSpace(c.TargetPlayerName))
                return c.TargetPlayerName;

            if (c.Kind == "complete_encounter") return GetEncounterDisplay(c);

            // A ':' after the first character marks TargetName as a lang key. A result equal to
            // the key counts as not translated.
            if (!string.IsNullOrWhiteSpace(c.TargetName) && c.TargetName.IndexOf(':') > 0)
            {
                string loc = LocalizationUtils.ResolveKeyOrText(c.TargetName);
                if (!string.IsNullOrWhiteSpace(loc) && !string.Equals(loc, c.TargetName, StringComparison.OrdinalIgnoreCase))
                    return loc;
            }

            if (!string.IsNullOrWhiteSpace(c.TargetCode))
            {
                string display = CollectibleNameResolver.GetDisplayName(capi, c.TargetCode, MobLocalizationUtils.GetMobDisplayName);
                // A display name equal to the code is rejected here so a readable TargetName can
                // win. The lookup is repeated below as a last resort.
                if (!string.IsNullOrWhiteSpace(display) && !string.Equals(display, c.TargetCode, StringComparison.OrdinalIgnoreCase))
                    return display;
            }

            if (!string.IsNullOrWhiteSpace(c.TargetName)) return c.TargetName;
            if (!string.IsNullOrWhiteSpace(c.TargetCode))
                return CollectibleNameResolver.GetDisplayName(capi, c.TargetCode, MobLocalizationUtils.GetMobDisplayName);
            return c.TargetTag;
        }

        /// <summary>
        /// Display name for an item, block or entity code; mob names come from
        /// MobLocalizationUtils.
        /// </summary>
        private string GetItemName(string code)
            => CollectibleNameResolver.GetDisplayName(capi, code, MobLocalizationUtils.GetMobDisplayName);

        /// <summary>
        /// Turns a target code into an item code usable for a card icon, through
        /// CollectibleNameResolver.
        /// </summary>
        private string ResolveIconCode(string code)
            => CollectibleNameResolver.ResolveIconCode(capi, code);

        /// <summary>
        /// Gives "Encounter — Difficulty". The difficulty part is dropped when there is no
        /// difficulty id or when its name matches the encounter name case-insensitively. Each part
        /// tries the contract's lang key first, then the encounter definition.
        /// </summary>
        private string GetEncounterDisplay(BountyContract c)
        {
            string enc = null;
            if (!string.IsNullOrWhiteSpace(c.TargetName) && c.TargetName.IndexOf(':') > 0)
            {
                enc = LocalizationUtils.ResolveKeyOrText(c.TargetName);
                if (string.Equals(enc, c.TargetName, StringComparison.OrdinalIgnoreCase)) enc = null;
            }
            if (string.IsNullOrWhiteSpace(enc)) enc = ResolveEncounterName(c.TargetCode);
            if (string.IsNullOrWhiteSpace(c.TargetDifficulty)) return enc;

            string diff = null;
            if (!string.IsNullOrWhiteSpace(c.TargetDifficultyName) && c.TargetDifficultyName.IndexOf(':') > 0)
            {
                diff = LocalizationUtils.ResolveKeyOrText(c.TargetDifficultyName);
                if (string.Equals(diff, c.TargetDifficultyName, StringComparison.OrdinalIgnoreCase)) diff = null;
            }
            if (string.IsNullOrWhiteSpace(diff)) diff = ResolveEncounterDifficultyName(c.TargetCode, c.TargetDifficulty);
            if (string.IsNullOrWhiteSpace(diff) || string.Equals(diff, enc, StringComparison.OrdinalIgnoreCase)) return enc;
            return enc + " — " + diff;
        }

        /// <summary>
        /// Looks up the encounter definition's name key, tries the nested localization for the
        /// current locale, then Lang.GetIfExists. Any exception is swallowed, and the last resort
        /// is the last segment of the id.
        /// </summary>
        private string ResolveEncounterName(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId)) return "";
            try
            {
                var runner = capi.ModLoader.GetModSystem<VsQuest.EncounterRunnerSystem>();
                var def = runner?.GetDefinition(encounterId);
                if (def != null && !string.IsNullOrWhiteSpace(def.nameKey))
                {
                    string locale = Lang.CurrentLocale ?? "en";
                    string resolved = VsQuest.LocalizationUtils.GetFromNested(def.nameKey, locale);
                    if (!string.IsNullOrWhiteSpace(resolved) && !resolved.Equals(def.nameKey, StringComparison.OrdinalIgnoreCase))
                        return resolved;
                    resolved = Lang.GetIfExists(def.nameKey);
                    if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
                }
            }
            catch { }
            return Pretty.LastSegment(encounterId);
        }

        /// <summary>
        /// Difficulty name key comes from the definition's difficulties map first, then its
        /// tierNameKeys map. Resolution follows the same steps as the encounter name, ending with a
        /// prettified difficulty id.
        /// </summary>
        private string ResolveEncounterDifficultyName(string encounterId, string difficultyId)
        {
            if (string.IsNullOrWhiteSpace(difficultyId)) return "";
            try
            {
                var runner = capi.ModLoader.GetModSystem<VsQuest.EncounterRunnerSystem>();
                var def = runner?.GetDefinition(encounterId);
                if (def != null)
                {
                    string key = null;
                    if (def.difficulties != null
                        && def.difficulties.TryGetValue(difficultyId, out var tier)
                        && tier != null)
                        key = tier.nameKey;
                    else if (def.tierNameKeys != null
                        && def.tierNameKeys.TryGetValue(difficultyId, out var tk))
                        key = tk;

                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        string locale = Lang.CurrentLocale ?? "en";
                        string resolved = VsQuest.LocalizationUtils.GetFromNested(key, locale);
                        if (!string.IsNullOrWhiteSpace(resolved) && !resolved.Equals(key, StringComparison.OrdinalIgnoreCase))
                            return resolved;
                        resolved = Lang.GetIfExists(key);
                        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
                    }
                }
            }
            catch { }
            return Pretty.Readable(difficultyId);
        }

        /// <summary>
        /// Parallel value and label arrays for a dropdown; the leading "" is the "all" option. The
        /// values must match contract Kind strings exactly for filtering.
        /// </summary>
        private (string[], string[]) BuildKindFilterOptions()
        {
            string[] values = { "", "kill_entity", "gather_item", "break_block", "kill_player", "complete_encounter" };
            string[] names = values.Select(v => string.IsNullOrWhiteSpace(v)
                ? GetLocalOr("brinevan:bounty-kind-all", "All kinds")
                : GetLocalOr("brinevan:bounty-kind-" + v, Pretty.Readable(v))).ToArray();
            return (values, names);
        }

        private (string[], string[]) BuildRarityFilterOptions()
        {
            // The values must match the rarity strings carried by contracts, because the filter
            // compares them with ==.
            string[] values = { "", "common", "rare", "epic", "legendary" };
            string[] names = values.Select(v => string.IsNullOrWhiteSpace(v)
                ? GetLocalOr("brinevan:bounty-rarity-all", "All rarities")
                : GetLocalOr("brinevan:bounty-rarity-" + v, Pretty.Readable(v))).ToArray();
            return (values, names);
        }

        /// <summary>
        /// Same values that ApplySortComparison switches on.
        /// </summary>
        private (string[], string[]) BuildSortOptions()
        {
            string[] values = { "expiry", "rarity", "reward" };
            string[] names = values.Select(v => GetLocalOr("brinevan:bounty-sort-" + v, Pretty.Readable(v))).ToArray();
            return (values, names);
        }

        /// <summary>
        /// Treats a blank translation, or one equal to the key case-insensitively, as missing and
        /// returns the fallback (or the key when the fallback is null).
        /// </summary>
        private string GetLocalOr(string key, string fallback)
        {
            string loc = LocalizationUtils.GetSafe(key);
            if (string.IsNullOrWhiteSpace(loc) || string.Equals(loc, key, StringComparison.OrdinalIgnoreCase))
                return fallback ?? key;
            return loc;
        }

        /// <summary>
        /// Merges reward entries per key within each category, case-insensitively, keeping
        /// first-seen order. Each entry is classified by the first non-blank of ItemCode,
        /// CurrencyKey and ReputationKey. Two entries of one item, 2 and 3, become "&lt;name&gt; ×
        /// 5". Items render as "name × n" and others as "n name", one per line.
        /// </summary>
        private string FormatRewardSummary(List<BountyRewardEntry> rewards)
        {
            if (rewards == null || rewards.Count == 0) return LocalizationUtils.GetSafe("brinevan:bounty-no-reward");

            var rows = new List<(string key, string name, int amount, string category)>();
            var itemIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var cashIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var repIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rewards)
            {
                if (!string.IsNullOrWhiteSpace(r.ItemCode))
                {
                    if (itemIndex.TryGetValue(r.ItemCode, out int idx))
                    {
                        var x = rows[idx];
                        rows[idx] = (x.key, x.name, x.amount + r.ItemAmount, x.category);
                        continue;
                    }
                    itemIndex[r.ItemCode] = rows.Count;
                    rows.Add((r.ItemCode, GetItemName(r.ItemCode), r.ItemAmount, "item"));
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(r.CurrencyKey))
                {
                    if (cashIndex.TryGetValue(r.CurrencyKey, out int idx))
                    {
                        var x = rows[idx];
                        rows[idx] = (x.key, x.name, x.amount + r.CurrencyAmount, x.category);
                        continue;
                    }
                    cashIndex[r.CurrencyKey] = rows.Count;
                    rows.Add((r.CurrencyKey, GetReadableKey(r.CurrencyKey), r.CurrencyAmount, "currency"));
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(r.ReputationKey))
                {
                    if (repIndex.TryGetValue(r.ReputationKey, out int idx))
                    {
                        var x = rows[idx];
                        rows[idx] = (x.key, x.name, x.amount + r.ReputationAmount, x.category);
                        continue;
                    }
                    repIndex[r.ReputationKey] = rows.Count;
                    rows.Add((r.ReputationKey, GetReadableKey(r.ReputationKey), r.ReputationAmount, "reputation"));
                }
            }
            // Entries with no item, currency or reputation key add no row, so a list made only of
            // those still shows the no-reward text.
            if (rows.Count == 0) return LocalizationUtils.GetSafe("brinevan:bounty-no-reward");
            var lines = rows.Select(e => e.category == "item"
                ? $"{e.name} × {e.amount}"
                : $"{e.amount} {e.name}");
            return string.Join("<br>", lines);
        }

        /// <summary>
        /// Reputation-only summary, merged per key and comma-joined, e.g. "5 &lt;rep A&gt;, 3
        /// &lt;rep B&gt;". Returns "" when no entry has a reputation key.
        /// </summary>
        private string GetReputationRewardSummary(List<BountyRewardEntry> rewards)
        {
            if (rewards == null || rewards.Count == 0) return "";
            var lines = new List<(string key, string name, int amount)>();
            var repIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rewards)
            {
                if (string.IsNullOrWhiteSpace(r.ReputationKey)) continue;
                if (repIndex.TryGetValue(r.ReputationKey, out int idx))
                {
                    var x = lines[idx];
                    lines[idx] = (x.key, x.name, x.amount + r.ReputationAmount);
                    continue;
                }
                repIndex[r.ReputationKey] = lines.Count;
                lines.Add((r.ReputationKey, GetReadableKey(r.ReputationKey), r.ReputationAmount));
            }
            if (lines.Count == 0) return "";
            return string.Join(", ", lines.Select(e => $"{e.amount} {e.name}"));
        }

        /// <summary>
        /// Short card summary: reputation rewards take priority. Otherwise only the first item or
        /// currency entry is shown, without merging.
        /// </summary>
        private string GetShortRewardSummary(List<BountyRewardEntry> rewards)
        {
            if (rewards == null || rewards.Count == 0) return LocalizationUtils.GetSafe("brinevan:bounty-no-reward");
            string repSummary = GetReputationRewardSummary(rewards);
            if (!string.IsNullOrWhiteSpace(repSummary)) return repSummary;

            var first = rewards.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.ItemCode) || !string.IsNullOrWhiteSpace(r.CurrencyKey));
            if (first == null) return LocalizationUtils.GetSafe("brinevan:bounty-no-reward");
            if (!string.IsNullOrWhiteSpace(first.ItemCode)) return $"{GetItemName(first.ItemCode)} × {first.ItemAmount}";
            return $"{first.CurrencyAmount} {GetReadableKey(first.CurrencyKey)}";
        }

        /// <summary>
        /// Translates the full key when a translation exists. Otherwise it strips everything up to
        /// the first ':' and prettifies the rest, so for "mod:silver" Pretty.Readable receives
        /// "silver".
        /// </summary>
        private string GetReadableKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";

            // Try translating the full key first
            string translated = LocalizationUtils.GetSafe(key);
            if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(key, StringComparison.OrdinalIgnoreCase))
                return translated;

            // Fall back to pretty-printed short name for non-localized keys
            string raw = key;
            int colon = raw.IndexOf(':');
            if (colon >= 0) raw = raw.Substring(colon + 1);
            return Pretty.Readable(raw);
        }

        /// <summary>
        /// Unpacks the packet's parallel shop lists into category and item objects. Lists shorter
        /// than the id list give defaults: empty strings, cost 0, stack 1 and purchases -1. It then
        /// keeps the chosen category only if it still exists, else picks the first one, or null
        /// when there are none.
        /// </summary>
        private void ParseShopPage()
        {
            _shopCategories.Clear();
            _shopItems.Clear();

            if (_page?.ShopCategoryIds == null) return;

            for (int i = 0; i < _page.ShopCategoryIds.Count; i++)
            {
                _shopCategories.Add(new ShopCategory
                {
                    Id = _page.ShopCategoryIds[i] ?? $"cat{i}",
                    NameKey = i < _page.ShopCategoryNameKeys.Count ? _page.ShopCategoryNameKeys[i] : null,
                    ColorHex = i < _page.ShopCategoryColorHexes.Count ? _page.ShopCategoryColorHexes[i] : null
                });
            }

            if (_page.ShopItemIds != null)
            {
                for (int i = 0; i < _page.ShopItemIds.Count; i++)
                {
                    _shopItems.Add(new ShopItem
                    {
                        Id = _page.ShopItemIds[i],
                        CategoryId = i < _page.ShopItemCategoryIds.Count ? _page.ShopItemCategoryIds[i] : "",
                        ItemCode = i < _page.ShopItemCodes.Count ? _page.ShopItemCodes[i] : "",
                        NameKey = i < _page.ShopItemNameKeys.Count ? _page.ShopItemNameKeys[i] : "",
                        Cost = i < _page.ShopItemCosts.Count ? _page.ShopItemCosts[i] : 0,
                        StackSize = i < _page.ShopItemStackSizes.Count ? _page.ShopItemStackSizes[i] : 1,
                        PurchasesLeft = i < _page.ShopItemPurchasesLeft.Count ? _page.ShopItemPurchasesLeft[i] : -1
                    });
                }
            }

            if (string.IsNullOrWhiteSpace(_shopCategory) && _shopCategories.Count > 0)
                _shopCategory = _shopCategories[0].Id;
            else if (_shopCategories.Find(c => c.Id == _shopCategory) == null)
                _shopCategory = _shopCategories.Count > 0 ? _shopCategories[0].Id : null;
        }

        /// <summary>
        /// Finds the color at the index of the matching rarity id, case-insensitively. It returns
        /// null when the lists are missing, the id is absent, or the color list is shorter.
        /// </summary>
        private string GetRarityColor(string rarityId)
        {
            if (_page?.RarityIds == null || _page.RarityColorHexes == null) return null;
            for (int i = 0; i < _page.RarityIds.Count; i++)
            {
                if (i < _page.RarityColorHexes.Count && string.Equals(_page.RarityIds[i], rarityId, StringComparison.OrdinalIgnoreCase))
                    return _page.RarityColorHexes[i];
            }
            return null;
        }

        /// <summary>
        /// Null for unknown categories or blank colors, so cards fall back to the default accent.
        /// </summary>
        private string GetShopCategoryColor(string categoryId)
        {
            var cat = _shopCategories.Find(c => c.Id == categoryId);
            return !string.IsNullOrWhiteSpace(cat?.ColorHex) ? cat.ColorHex : null;
        }

        /// <summary>
        /// Uses the item's name key when it translates to something other than itself, otherwise
        /// the display name of its item code.
        /// </summary>
        private string GetShopItemName(ShopItem item)
        {
            if (item == null) return "";
            if (!string.IsNullOrWhiteSpace(item.NameKey))
            {
                string localized = LocalizationUtils.GetSafe(item.NameKey);
                if (!string.IsNullOrWhiteSpace(localized) && !localized.Equals(item.NameKey, StringComparison.OrdinalIgnoreCase))
                    return localized;
            }
            return GetItemName(item.ItemCode);
        }

        /// <summary>
        /// Sold-out items show that text instead of a price; others show the cost and the
        /// reputation currency name.
        /// </summary>
        private string GetShopItemSubtitle(ShopItem item)
        {
            string currency = GetReadableKey(_page?.ReputationKey);
            if (item.PurchasesLeft == 0)
                return LocalizationUtils.GetSafe("brinevan:bounty-shop-soldout");
            return $"{item.Cost} {currency}";
        }

        /// <summary>
        /// Hover text: name with stack size, the price, then sold-out or remaining purchases when
        /// the count is 0 or more.
        /// </summary>
        private string BuildShopItemTooltip(ShopItem item, string name)
        {
            string stack = item.StackSize > 1 ? $" × {item.StackSize}" : "";
            var lines = new List<string> { "<strong>" + name + "</strong>" + stack };
            lines.Add($"{item.Cost} {GetReadableKey(_page?.ReputationKey)}");
            if (item.PurchasesLeft >= 0)
            {
                if (item.PurchasesLeft == 0)
                    lines.Add(LocalizationUtils.GetSafe("brinevan:bounty-shop-soldout"));
                else
                    lines.Add(LocalizationUtils.GetSafe("brinevan:bounty-shop-remaining", item.PurchasesLeft));
            }
            return string.Join("<br>", lines);
        }

        // Simple data classes for shop parsing
        private sealed class ShopCategory
        {
            /// <summary>
            /// Matched with ordinary string equality against _shopCategory and ShopItem.CategoryId.
            /// </summary>
            public string Id;
            public string NameKey;
            public string ColorHex;
        }

        private sealed class ShopItem
        {
            public string Id;
            public string CategoryId;
            public string ItemCode;
            public string NameKey;
            /// <summary>
            /// Cost is compared with the page's ReputationAmount. A PurchasesLeft of 0 means sold
            /// out, and a negative value hides the count.
            /// </summary>
            public int Cost;
            public int StackSize;
            public int PurchasesLeft;
        }

        /// <summary>
        /// Null when nothing is selected or the selected id vanished from the new page.
        /// </summary>
        private ShopItem GetSelectedShopItem()
        {
            if (string.IsNullOrWhiteSpace(_selectedShopItemId)) return null;
            return _shopItems.Find(i => i.Id == _selectedShopItemId);
        }

        /// <summary>
        /// Buyable when not sold out and affordable. Cost 120 with reputation 100 fails, and cost
        /// 100 with reputation 100 passes.
        /// </summary>
        private bool CanBuyShopItem(ShopItem item)
        {
            if (item == null) return false;
            if (item.PurchasesLeft == 0) return false;
            if (item.Cost > (_page?.ReputationAmount ?? 0)) return false;
            return true;
        }

        /// <summary>
        /// Expiry text. A value of 0 or less means permanent, passed time means expired, under a
        /// day shows whole hours rounded up, and otherwise fractional days. An expiry at day 110
        /// with the calendar at 109.6 leaves 0.4 days, and Math.Ceiling(9.6) gives 10 hours.
        /// </summary>
        private string FormatDaysLeft(double totalDays)
        {
            if (totalDays <= 0) return LocalizationUtils.GetSafe("brinevan:bounty-permanent", "Permanent");
            double left = totalDays - capi.World.Calendar.TotalDays;
            if (left <= 0) return LocalizationUtils.GetSafe("brinevan:bounty-expired");
            if (left < 1)
                return LocalizationUtils.GetSafe("brinevan:bounty-hours-left", (int)Math.Ceiling(left * 24));
            return LocalizationUtils.GetSafe("brinevan:bounty-days-left", left);
        }

        /// <summary>
        /// Shared background style for the card hover tooltip. Every dialog instance passes this
        /// same object to its GuiElementHoverText.
        /// </summary>
        private static readonly TextBackground TooltipBg = new TextBackground
        {
            Padding = 5,
            Radius = 1,
            FillColor = GuiStyle.DialogStrongBgColor,
            BorderColor = GuiStyle.DialogBorderColor,
            BorderWidth = 3,
            Shade = false
        };
    }
}
