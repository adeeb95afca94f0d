/*
 * Draws a scrollable, selectable list of quest cards by painting every fully visible card, header
 * row and status pill into one Cairo texture, then drawing the hover highlight and 3D item icons
 * on top of it each frame. Data arrives through the constructor or SetData, which rebuild the
 * item-stack cache and recompute scroll limits. UpdateScrollLimits calls SetScrollY, which snaps
 * the offset to the row pitch and redraws the texture. Drawing, hit testing, hover overlays and
 * icon placement all share GetCardBounds, so a card is only drawn, hovered or clicked when it lies
 * wholly inside the list. Hover changes reach OnCardHover after a short dwell, and clicks update
 * the selection and invoke the click callback.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Reflection;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using ArcanumLib.Utils.System;
using VsQuest.Notes;
using VsQuest.Utils;
using VsQuest.Utils.UI;
using VsQuest.Gui.Widgets;
using VsQuest.Gui.Theme;
using VsQuest.Gui.Journal;
using VsQuest.Gui.Screen;
using VsQuest.Gui.Assets;
using VsQuest.AI.Companion;
using System.Text.Json;
using VsQuest.Utils.Items;

namespace VsQuest.Gui.Theme {
    /// <summary>
    /// A scrollable list of quest cards the player picks from. Cards render
    /// with status pills (Available / In Progress / Ready to Turn In / Locked /
    /// Cooldown) and optional section header rows.
    /// </summary>
    public class GuiElementQuestCardList : GuiElement {

        /// <summary>
        /// Backing list of rows, never null after construction or SetData, which substitute an
        /// empty list. Null entries are skipped everywhere. Entries with IsHeader set are drawn as
        /// section titles and cannot be hovered, clicked or selected.
        /// </summary>
        private List<QuestCardData> cards;
        /// <summary>
        /// Invoked with the card Id on each mouse-up over a selectable card, including one that is
        /// already selected, and from SetSelected when it is asked to fire.
        /// </summary>
        private readonly Action<string> onCardClicked;
        /// <summary>
        /// Id under the pointer as of the latest frame, recomputed on every render. It is null when
        /// the pointer is outside the list or over a header, a gap or a partially visible card.
        /// </summary>
        private string hoveredCardId;
        private string selectedCardId;
        /// <summary>
        /// Last Id passed to OnCardHover, so the callback fires once per change rather than on
        /// every frame.
        /// </summary>
        private string _lastInvokedHoverId;
        /// <summary>
        /// Receives the hovered Id, or null once the pointer leaves every card, but only after the
        /// new value has held for HoverDebounceSeconds.
        /// </summary>
        public Action<string> OnCardHover;

        // Hover dwell debounce.
        private string pendingHoverId;
        /// <summary>
        /// Seconds the pending hover Id has stayed unchanged; reset whenever the candidate changes.
        /// </summary>
        private float pendingHoverAccum;
        /// <summary>
        /// Dwell time before a hover change is reported. At 60 frames per second (about 0.0167 s
        /// each), it takes the frame that starts the wait plus five accumulating frames (0.083 s)
        /// to pass this threshold.
        /// </summary>
        private const float HoverDebounceSeconds = 0.08f;

        /// <summary>
        /// Cached image of all fully visible cards, drawn every frame. RegenerateTexture rebuilds
        /// it whenever selection, data or scroll changes, and only Dispose sets it to null, which
        /// stops rendering.
        /// </summary>
        private LoadedTexture cardsTexture;
        /// <summary>
        /// Translucent highlight built lazily and drawn over the hovered card; the cooldown variant
        /// below uses a dimmer border. Both variants share the stored width and height that follow,
        /// and are rebuilt when the card size changes.
        /// </summary>
        private LoadedTexture _hoverOverlayTexture;
        private LoadedTexture _hoverOverlayCooldownTexture;
        private int _hoverOverlayW;
        private int _hoverOverlayH;
        /// <summary>
        /// Absolute screen position of the list, cached by EnsureBounds. All local-to-screen
        /// conversion in hit testing and rendering adds these values, so _boundsCached must be
        /// cleared whenever the layout can move.
        /// </summary>
        private double _absX;
        private double _absY;
        private bool _boundsCached;

        /// <summary>
        /// Ensures absX/absY are cached from Bounds.CalcWorldBounds().
        /// </summary>
        private void EnsureBounds() {
            // The cached values hold until SetData or ComposeElements clears _boundsCached; until
            // then this returns at once.
            if (_boundsCached) return;
            Bounds.CalcWorldBounds();
            _absX = Bounds.absX;
            _absY = Bounds.absY;
            _boundsCached = true;
        }

        #region Layout

        /// <summary>
        /// These are unscaled sizes; like the properties below, they are passed through scaled()
        /// before use.
        /// </summary>
        private const double IconSize = 38.0;   // square icon slot in source-px
        private const double IconPadLeft = 8.0; // padding from left card edge to icon
        /// <summary>
        /// Fade-in progress that RenderInteractiveElements raises toward 1 at four units per
        /// second.
        /// </summary>
        private float openAccum;
        /// <summary>
        /// Phase of the attention pulse, kept in [0, 2π) by a modulo so the sine argument stays
        /// small however long the list is open.
        /// </summary>
        private float pulseAccum;

        #endregion

        // ---- Scrolling ---------------------------------------------------

        /// <summary>
        /// Total scrollable content height — the same range the internal scroller uses.
        /// </summary>
        public double TotalContentHeight => maxScrollY + Bounds.InnerHeight;

        /// <summary>
        /// Drive the list's internal scroll from an external scrollbar.
        /// </summary>
        public double ScrollY {
            // Reading returns the snapped offset. Writing goes through SetScrollY, so it also
            // fires OnScrollChanged, and an external scrollbar that sets this receives its own
            // change back.
            get => scrollY;
            set => SetScrollY(value);
        }

        /// <summary>
        /// Set scroll offset directly with snap behaviour.
        /// </summary>
        public void SetScrollY(double value, bool fireEvent = true) {
            // Clamps to [0, maxScrollY], then rounds to a whole number of rows. Example at scale 1
            // in the horizontal layout: the pitch is 70 + 6 = 76, so a request of 100 gives 100 /
            // 76 ≈ 1.32, which rounds to 1, for an offset of 76. A request of −20 clamps to 0.
            double rowHeight = CardHeight + CardSpacing;
            double clamped = Math.Max(0, Math.Min(maxScrollY, value));
            long snapped = (long)Math.Round(clamped / rowHeight);
            scrollY = snapped * rowHeight;
            // Redraws on every call, even when the snapped value has not changed, because the
            // cards texture bakes in the scroll offset.
            RegenerateTexture();
            if (fireEvent) OnScrollChanged?.Invoke(scrollY);
        }

        /// <summary>
        /// Fired when the scroll offset changes.
        /// </summary>
        public Action<double> OnScrollChanged;
        /// <summary>
        /// Top of the visible window within the content. After SetScrollY it is always a whole
        /// multiple of CardHeight + CardSpacing.
        /// </summary>
        private double scrollY;
        /// <summary>
        /// Largest allowed scrollY, rounded up to a whole row pitch by UpdateScrollLimits; zero
        /// when the content fits.
        /// </summary>
        private double maxScrollY;

        /// <summary>
        /// Whether vertical cards use the smaller compact size.
        /// </summary>
        public bool Compact { get; set; }

        // ---- Card and icon sizing ------------------------------------------

        private double CardHeight => UseVerticalLayout
            ? (Compact ? scaled(CompactVerticalCardHeight) : scaled(VerticalCardHeight))
            : scaled(70.0);

        /// <summary>
        /// Row metrics in unscaled units, run through scaled(). CardHeight above is 70 in the
        /// horizontal layout, 220 when vertical and 120 when vertical and Compact. The row pitch
        /// used for scrolling is CardHeight + CardSpacing.
        /// </summary>
        private double HeaderHeight => scaled(28.0);
        private double CardSpacing => scaled(6.0);
        private double SidePad => scaled(2.0);
        private double TextStartX => scaled(16.0);
        private double PillW => scaled(94.0);
        private double PillH => scaled(20.0);
        private double PillPadRight => scaled(12.0);
        private double ListPadTop => scaled(8.0);
        /// <summary>
        /// Icon slot edge: 38 in the horizontal layout, 102 in the vertical one, and 56 when
        /// vertical and Compact.
        /// </summary>
        private double CurrentIconSize => UseVerticalLayout
            ? (Compact ? scaled(CompactVerticalIconSize) : scaled(VerticalIconSize))
            : scaled(IconSize);

        /// <summary>
        /// Resolved item stacks keyed by IconItemCode. Keys compare ignoring case, so codes that
        /// differ only in case share one entry. BuildIconCache rebuilds it from scratch.
        /// </summary>
        private readonly Dictionary<string, ItemStack> _iconStackCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One DummySlot per icon code, reused across frames by RenderCardIcon for 3D item
        /// rendering; cleared together with the stack cache.
        /// </summary>
        private readonly Dictionary<string, DummySlot> _iconSlotCache = new(StringComparer.OrdinalIgnoreCase);
        private const double VerticalCardHeight = 220;
        private const double VerticalIconSize = 102;
        private const double VerticalIconPadTop = 10;
        private const double CompactVerticalCardHeight = 120;
        private const double CompactVerticalIconSize = 56;

        /// <summary>
        /// Grid column count. Values above 1 switch card positioning to a grid with a uniform row
        /// pitch, and SetData forces it back to 1 when any header row is present.
        /// </summary>
        public int Columns { get; set; } = 1;

        /// <summary>
        /// When true, cards are drawn by DrawCardVertical with the icon on top and centred text.
        /// RenderIcons follows the same switch when placing item models.
        /// </summary>
        public bool UseVerticalLayout { get; set; } = false;

        /// <summary>
        /// When false, SetData clears the selection, and clicks fall through to the base handler
        /// without invoking the click callback.
        /// </summary>
        public bool AllowSelection { get; set; } = true;

        /// <summary>
        /// A hidden list skips rendering, clicks and wheel scrolling but keeps its data, selection
        /// and scroll state.
        /// </summary>
        public bool Visible { get; set; } = true;

        // ---- Constructor -------------------------------------------------

        public GuiElementQuestCardList(
            ICoreClientAPI capi,
            ElementBounds bounds,
            List<QuestCardData> cards,
            Action<string> onCardClicked)
            : base(capi, bounds) {
            // Unlike SetData, this neither computes scroll limits nor draws. The first texture
            // appears when ComposeElements runs UpdateScrollLimits, which reaches
            // RegenerateTexture through SetScrollY.
            this.cards = cards ?? new List<QuestCardData>();
            this.onCardClicked = onCardClicked;
            this.cardsTexture = new LoadedTexture(capi);
            this.openAccum = 0;
            BuildIconCache();
        }

        // ---- Data + state ------------------------------------------------

        /// <summary>
        /// The ID of the currently selected card (null when none).
        /// </summary>
        public string SelectedCardId => selectedCardId;

        // ---- Public API --------------------------------------------------

        /// <summary>
        /// Set the selected card by ID and regenerate the visual display.
        /// </summary>
        public void SetSelected(string cardId, bool fireEvent = false) {
            // A repeat call with the same Id (ordinal comparison) returns here. It then neither
            // redraws nor invokes the click callback, even when fireEvent is true.
            if (string.Equals(selectedCardId, cardId, StringComparison.Ordinal)) return;
            selectedCardId = cardId;
            RegenerateTexture();
            // Clearing the selection with a null or whitespace Id never invokes the click
            // callback.
            if (fireEvent && !string.IsNullOrWhiteSpace(cardId))
                onCardClicked?.Invoke(cardId);
        }

        /// <summary>
        /// Replace the card list and regenerate the visual display.
        /// </summary>
        public void SetData(List<QuestCardData> data, string preserveSelectionId = null) {
            // The hovered Id is cleared because it may not exist in the new data; the next render
            // recomputes it from the pointer.
            cards = data ?? new List<QuestCardData>();
            hoveredCardId = null;

            // A list that contains section headers can't be laid out in
            // multiple columns — the headers would leave awkward blank cells
            // in every grid row they're supposed to be fully spanned across.
            // Fall back to the single-column horizontal layout the first time
            // a header shows up.
            if (Columns > 1 && cards.Exists(c => c != null && c.IsHeader)) {
                Columns = 1;
                UseVerticalLayout = false;
            }

            // Selection is resolved in this order. It is cleared when selection is disabled.
            // Otherwise it keeps the preserved Id if some non-header card still has it (ordinal
            // match). Failing that, it takes the first non-header card with a non-blank Id, or
            // null when there is none. None of these branches fires the click callback.
            if (!AllowSelection) {
                selectedCardId = null;
            } else if (!string.IsNullOrEmpty(preserveSelectionId) && cards.Exists(
                           c => c != null && !c.IsHeader &&
                                string.Equals(c.Id, preserveSelectionId, StringComparison.Ordinal))) {
                selectedCardId = preserveSelectionId;
            } else {
                selectedCardId = cards
                    .Find(c => c != null && !c.IsHeader && !string.IsNullOrWhiteSpace(c.Id))
                    ?.Id;
            }
            // Icons, bounds and scrollY are reset before UpdateScrollLimits, which then clamps the
            // zero offset, redraws the texture and fires OnScrollChanged with 0.
            BuildIconCache();
            _boundsCached = false;  // invalidate cached bounds
            scrollY = 0;   // reset when the card pool changes
            UpdateScrollLimits();
        }

        private void BuildIconCache() {
            // Both caches are cleared, so slots and stacks from the previous data do not linger.
            _iconStackCache.Clear();
            _iconSlotCache.Clear();
            // Initialises the shared image cache before the Preload calls below use it.
            if (api != null) ArcanumLib.Gui.Icons.ImageIconCache.Init(api);
            if (cards == null) return;

            foreach (QuestCardData card in cards) {
                if (card == null) continue;
                if (!string.IsNullOrWhiteSpace(card.IconItemCode)) {
                    // Codes already resolved are skipped. A code that failed to resolve is not
                    // stored, so each later card with that code tries to resolve it again.
                    if (_iconStackCache.ContainsKey(card.IconItemCode)) {
                        continue;
                    }

                    ItemStack stack = ResolveIconStack(card.IconItemCode);
                    if (stack != null) {
                        _iconStackCache[card.IconItemCode] = stack;
                        // Warm the shared ItemIconCache for this item code.
                        ItemIconCache.WarmIcon(api, card.IconItemCode, stack);
                    }
                }

                // Custom image paths are only preloaded here; they are drawn into the card
                // texture, not through the 3D item path.
                if (!string.IsNullOrWhiteSpace(card.CustomIconPath)) {
                    ArcanumLib.Gui.Icons.ImageIconCache.Preload(card.CustomIconPath);
                }
            }
        }

        private ItemStack ResolveIconStack(string code) {
            // Returns null for a blank code, a missing API, or a code CollectibleResolver cannot
            // resolve. A match becomes a stack of one, used only for icon display.
            if (string.IsNullOrWhiteSpace(code) || api == null) return null;

            CollectibleObject collectible = CollectibleResolver.Resolve(api.World, code);
            return collectible != null ? new ItemStack(collectible, 1) : null;
        }

        // ---- GuiElement lifecycle ----------------------------------------

        public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic) {
            // Draws nothing onto the static surface, because the list keeps its own texture. That
            // texture is produced when UpdateScrollLimits reaches RegenerateTexture.
            _boundsCached = false;  // bounds may change after compose
            BuildIconCache();
            UpdateScrollLimits();
        }

        // ---- Layout helpers ----------------------------------------------

        /// <summary>Per-row height. Section headers get a short segment, every
        /// other card uses the full CardHeight.</summary>
        private double RowHeightFor(QuestCardData card) =>
            (card != null && card.IsHeader ? HeaderHeight : CardHeight) + CardSpacing;

        /// <summary>Vertical top of list row at <paramref name="index"/>,
        /// accumulating per-row heights so headers take less space than cards.
        /// Multi-column layouts use a uniform row pitch.</summary>
        private double RowTopAt(int index) {
            // The grid branch ignores header heights; SetData never leaves headers in a
            // multi-column list. Example with 3 columns at scale 1 and a pitch of 76: index 4 sits
            // in row 4 / 3 = 1, so its top is 8 + 76 = 84.
            if (Columns > 1) {
                return ListPadTop + index / Columns * (CardHeight + CardSpacing);
            }

            // In a single column, the top is the sum of all earlier row heights. With a header (28
            // + 6 = 34) followed by cards, index 2 starts at 8 + 34 + 76 = 118.
            double cursor = ListPadTop;
            for (int i = 0; i < index && i < cards.Count; i++)
                cursor += RowHeightFor(cards[i]);
            return cursor;
        }

        /// <summary>Total scrollable content height, accounting for headers.</summary>
        private double RowsTotalHeight() {
            // An empty list reports only the top padding, which leaves maxScrollY at zero whenever
            // that padding fits in the bounds.
            if (cards.Count == 0) return ListPadTop;
            if (Columns > 1) {
                // Walk full rows of uniform height.
                int rows = (int)Math.Ceiling((double)cards.Count / Math.Max(1, Columns));
                return ListPadTop + rows * (CardHeight + CardSpacing) - CardSpacing;
            }
            double total = ListPadTop;
            for (int i = 0; i < cards.Count; i++) total += RowHeightFor(cards[i]);
            // Example: five plain cards at scale 1 give 8 + 5 × 76 − 6 = 382.
            return total - CardSpacing; // last row has no trailing spacing
        }

        private double CardWidthFor(double width) {
            // Splits the inner width, minus side padding and the gaps between columns, evenly.
            // Example: width 400, 3 columns, scale 1 gives (400 − 4 − 12) / 3 = 128.
            if (Columns <= 1) return width - SidePad * 2;
            return (width - SidePad * 2 - (Columns - 1) * CardSpacing) / Columns;
        }

        private double CardXFor(double width, int col) {
            // Each column's x steps by one card width plus one gap. With the widths above, column
            // 2 starts at 2 + 2 × 134 = 270.
            if (Columns <= 1) return SidePad;
            return SidePad + col * (CardWidthFor(width) + CardSpacing);
        }

        private void GetCardBounds(int index, double width, out double cardX, out double cardY, out double cardW, out double cardH) {
            // Header rows reserve a slim card height; everything else uses the
            // full CardHeight.
            QuestCardData c = (index >= 0 && index < cards.Count) ? cards[index] : null;
            // Returns the card rectangle in list-local coordinates with scrollY already
            // subtracted, so a negative cardY means the row starts above the window. Drawing, hit
            // testing, hover overlay and icon placement all use it, which keeps them aligned. An
            // out-of-range index gets the full CardHeight.
            cardH = (c != null && c.IsHeader) ? HeaderHeight : CardHeight;
            if (Columns <= 1) {
                cardW = width - SidePad * 2;
                cardX = SidePad;
                cardY = RowTopAt(index) - scrollY;
            } else {
                cardW = CardWidthFor(width);
                cardX = CardXFor(width, index % Math.Max(1, Columns));
                // Uses the same grid formula as the multi-column branch of RowTopAt; Math.Max
                // guards against a zero or negative Columns.
                cardY = ListPadTop + (index / Math.Max(1, Columns)) * (CardHeight + CardSpacing) - scrollY;
            }
        }

        private void UpdateScrollLimits() {
            // Example at scale 1: content of 382 in a list 300 high overflows by 82. ceil(82 / 76)
            // = 2, so maxScrollY is 152, which brings the last row fully into view even though it
            // overshoots. The limit uses the uniform card pitch even when header rows are shorter.
            double rowHeight = CardHeight + CardSpacing;
            double rowsHeight = RowsTotalHeight();
            double overflow = Math.Max(0, rowsHeight - Bounds.InnerHeight);

            // Snap maxScrollY up to a row boundary so each scroll step
            // advances by exactly one row pitch (CardHeight + CardSpacing).
            maxScrollY = Math.Ceiling(overflow / rowHeight) * rowHeight;
            // Re-applies the current offset against the new limit. This clamps it if the content
            // shrank, redraws the texture and notifies listeners.
            SetScrollY(scrollY, fireEvent: true);
        }

        // ---- Render ------------------------------------------------------

        public override void RenderInteractiveElements(float deltaTime) {
            // Nothing is drawn until the element has parent bounds and a live texture. After
            // Dispose the texture is null, so rendering stops here.
            if (!Visible || cardsTexture == null || Bounds?.ParentBounds == null) return;
            EnsureBounds();
            if (openAccum < 1f) {
                openAccum = Math.Min(1f, openAccum + deltaTime * 4.0f);
            }

            pulseAccum = (pulseAccum + deltaTime * 2.5f) % (float)(Math.PI * 2);

            // Hover detection (cheap, runs per render). Only cards under a
            // pointer inside our own bounds count as hovered; failures in the
            // hit test are logged and swallowed.
            string newHoveredId = null;
            try {
                // Hit testing runs only while the pointer is inside the list's bounds, so a
                // pointer over neighbouring UI reports no hover.
                if (Bounds.PointInside(api.Input.MouseX, api.Input.MouseY)) {
                    newHoveredId = GetCardIdAt(api.Input.MouseX, api.Input.MouseY);
                }
            } catch (Exception ex) {
                QuestLog.Swallow(ex, "system/errors", "[GuiElementQuestCardList]");
            }
            if (!string.Equals(newHoveredId, hoveredCardId, StringComparison.Ordinal)) {
                hoveredCardId = newHoveredId;
            }

            // Draw order sets the layering: the cached cards texture first, then the hover
            // highlight at the same depth, and last the item models, which render at depth 500
            // above both.
            api.Render.Render2DLoadedTexture(cardsTexture, (float)_absX, (float)_absY, 50);
            RenderHoverOverlay();

            // Debounced hover notifier.
            if (!string.Equals(hoveredCardId, _lastInvokedHoverId, StringComparison.Ordinal)) {
                if (!string.Equals(hoveredCardId, pendingHoverId, StringComparison.Ordinal)) {
                    pendingHoverId = hoveredCardId;
                    pendingHoverAccum = 0f;
                } else {
                    pendingHoverAccum += deltaTime;
                    if (pendingHoverAccum >= HoverDebounceSeconds) {
                        _lastInvokedHoverId = hoveredCardId;
                        pendingHoverId = null;
                        pendingHoverAccum = 0f;
                        OnCardHover?.Invoke(hoveredCardId);
                    }
                }
            } else if (pendingHoverId != null) {
                pendingHoverId = null;
                pendingHoverAccum = 0f;
            }

            RenderAttentionDots();
            RenderIcons();
        }

        // ---- Hover overlay -------------------------------------------------

        private void RenderHoverOverlay() {
            // The selected card already has its active look baked into the texture, so it gets no
            // extra highlight.
            if (string.IsNullOrWhiteSpace(hoveredCardId) || cards == null) return;
            if (string.Equals(hoveredCardId, selectedCardId, StringComparison.Ordinal)) return;

            double width = Bounds.InnerWidth;
            for (int i = 0; i < cards.Count; i++) {
                QuestCardData c = cards[i];
                if (c == null || c.IsHeader || !string.Equals(c.Id, hoveredCardId, StringComparison.Ordinal)) continue;
                GetCardBounds(i, width, out double cardX, out double cardY, out double cardW, out double cardH);
                // Partially visible cards are not in the texture, so they get no highlight either.
                // The loop stops at the first card with a matching Id.
                if (cardY < 0 || cardY + cardH > Bounds.InnerHeight) return;

                // Cooldown cards use their own overlay texture, which has a dimmer silver border.
                bool cooldown = c.Status == QuestCardStatus.Cooldown;
                EnsureHoverOverlayTexture(cooldown, cardW, cardH);
                LoadedTexture overlay = cooldown ? _hoverOverlayCooldownTexture : _hoverOverlayTexture;
                if (overlay != null) {
                    api.Render.Render2DLoadedTexture(overlay,
                        (float)(_absX + cardX),
                        (float)(_absY + cardY),
                        50);
                }
                return;
            }
        }

        private void EnsureHoverOverlayTexture(bool cooldown, double cardW, double cardH) {
            // Clamped to at least one pixel so the Cairo surface always has a positive size. A
            // variant is rebuilt only when it is missing or this rounded size differs from the
            // last one built.
            int w = Math.Max(1, (int)cardW);
            int h = Math.Max(1, (int)cardH);
            LoadedTexture existing = cooldown ? _hoverOverlayCooldownTexture : _hoverOverlayTexture;
            if (existing != null && _hoverOverlayW == w && _hoverOverlayH == h) {
                return;
            }

            _hoverOverlayW = w;
            _hoverOverlayH = h;

            using (var overlaySurface = new ImageSurface(Format.Argb32, w, h))
            using (var ctx = new Context(overlaySurface)) {
                ctx.SetSourceRGBA(0, 0, 0, 0);
                ctx.Paint();

                double overlayRadius = scaled(8.0);
                ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, cardW, cardH, overlayRadius,
                    ArcanumGuiTheme.SurfaceCardHover.WithAlpha(0.6));
                RGBA overlayBorder = cooldown
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.75)
                    : ArcanumGuiTheme.BorderSilverBright.WithAlpha(0.55);
                // Offsetting by half a pixel and shrinking by one keeps the one-unit stroke inside
                // the surface edges.
                ArcanumGuiTheme.StrokeRoundedRect(ctx,
                    0.5,
                    0.5,
                    cardW - 1,
                    cardH - 1,
                    overlayRadius,
                    overlayBorder,
                    scaled(1.0));

                if (cooldown) {
                    // The previous texture for this variant is disposed before it is replaced, so
                    // the old one is not held alongside the new one.
                    _hoverOverlayCooldownTexture?.Dispose();
                    _hoverOverlayCooldownTexture = new LoadedTexture(api);
                    TryGenerateTexture(overlaySurface, ref _hoverOverlayCooldownTexture);
                } else {
                    _hoverOverlayTexture?.Dispose();
                    _hoverOverlayTexture = new LoadedTexture(api);
                    TryGenerateTexture(overlaySurface, ref _hoverOverlayTexture);
                }
            }
        }

        // ---- Status / attention pulse overlays -----------------------------

        private void RenderAttentionDots() {
            if (cards == null || cards.Count == 0) return;

            double rowHeight = CardHeight + CardSpacing;
            // pulse runs from 0 to 1 with the sine of pulseAccum, which makes the radius swing
            // between 4 and 5.5 scaled units.
            double pulse = 0.5 + 0.5 * Math.Sin(pulseAccum);
            double dotRadius = scaled(4.0) + pulse * scaled(1.5);

            for (int i = 0; i < cards.Count; i++) {
                QuestCardData c = cards[i];
                if (c == null || !c.ShowAttentionDot) continue;

                double rowY = ListPadTop + i * rowHeight - scrollY;
                if (rowY + CardHeight < 0 || rowY > Bounds.InnerHeight) continue;

                double dotX = Bounds.absX + Bounds.InnerWidth - PillPadRight - PillW - scaled(12.0);
                double dotCy = Bounds.absY + rowY + scaled(14.0);
            }
        }

        /// <summary>
        /// When true, the card body's 3D item-model icon is skipped.
        /// </summary>
        public bool HideItemIcons { get; set; } = false;

        private void RenderIcons() {
            // Draws 3D item models every frame on top of the cached texture. Only cards that have
            // an item code, no custom image path, a fully visible rectangle and a resolved cached
            // stack reach RenderCardIcon.
            if (cards == null || api?.Render == null) return;
            if (Bounds?.ParentBounds == null) return;
            EnsureBounds();

            double currentIconSize = CurrentIconSize;
            double width = Bounds.InnerWidth;

            // Clip icon rendering to the list bounds so icons don't pop over the
            // surrounding UI while the list is scrolling.
            bool scissorActive = false;
            // scissorActive records whether the push succeeded, so the finally block pops only
            // what was pushed. A failed push is logged, and the icons then draw unclipped.
            try { api.Render.PushScissor(Bounds, true); scissorActive = true; }
            catch (Exception e) { QuestLog.Swallow(e, "system/errors", "[GuiElementQuestCardList] PushScissor failed"); }

            try {
                for (int i = 0; i < cards.Count; i++) {
                    QuestCardData c = cards[i];
                    if (c == null || c.IsHeader || string.IsNullOrWhiteSpace(c.IconItemCode)) continue;
                    if (!string.IsNullOrWhiteSpace(c.CustomIconPath)) continue;

                    GetCardBounds(i, width, out double cardX, out double cardY, out double cardW, out double ch);
                    if (cardY < 0 || cardY + ch > Bounds.InnerHeight) continue;

                    if (!_iconStackCache.TryGetValue(c.IconItemCode, out ItemStack stack) || stack == null) continue;

                    double drawCx;
                    double drawCy;
                    if (UseVerticalLayout) {
                        // Vertical cards centre the icon horizontally, VerticalIconPadTop below
                        // the card top, matching the backing circle in DrawCardVertical.
                        drawCx = _absX + cardX + cardW / 2;
                        drawCy = _absY + cardY + scaled(VerticalIconPadTop) + currentIconSize / 2;
                    } else {
                        // Horizontal cards put the icon 8 units in from the left and centre it
                        // vertically, matching iconCx and iconCy in DrawCard.
                        drawCx = _absX + cardX + scaled(8.0) + currentIconSize / 2;
                        drawCy = _absY + cardY + (ch - currentIconSize) / 2 + currentIconSize / 2;
                    }

                    // The model is drawn at 72% of the slot so it fits inside the backing circle
                    // baked into the texture, whose radius is half the slot plus 3.
                    RenderCardIcon(c.IconItemCode, stack, drawCx, drawCy, currentIconSize * 0.72);
                }
            } finally {
                if (scissorActive) api.Render.PopScissor();
            }
        }

        private void RenderCardIcon(string iconCode, ItemStack stack, double cx, double cy, double iconSize) {
            // HideItemIcons is checked here, so RenderIcons still pushes the scissor and computes
            // positions while icons are hidden.
            if (HideItemIcons || string.IsNullOrWhiteSpace(iconCode) || stack == null) return;

            // A slot is created once per icon code and then reused. If the cache now holds a
            // different stack for the code, the slot is repointed rather than recreated.
            if (!_iconSlotCache.TryGetValue(iconCode, out DummySlot slot) || slot == null) {
                slot = new DummySlot(stack);
                _iconSlotCache[iconCode] = slot;
            } else if (slot.Itemstack != stack) {
                slot.Itemstack = stack;
            }

            // Depth 500 places the model above the cards texture, which is drawn at depth 50.
            api.Render.RenderItemstackToGui(
                slot,
                cx,
                cy,
                500,
                (float)iconSize,
                -1,
                true,
                false,
                false
            );
        }

        // ---- Mouse interaction -------------------------------------------

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args) {
            // Hit testing follows the same visibility rules as drawing, so headers, blank Ids and
            // partially scrolled-out cards cannot be clicked.
            if (!Visible || Bounds?.ParentBounds == null) return;
            // Pointer-bounds gate: ignore mouse-ups outside this list so they
            // don't change the selection.
            if (!Bounds.PointInside(args.X, args.Y)) return;
            string cardId = GetCardIdAt(args.X, args.Y);
            if (!string.IsNullOrWhiteSpace(cardId) && AllowSelection) {
                // The texture is redrawn only when the selection actually changes. The callback
                // below runs on every click, so clicking the selected card again still notifies
                // the owner.
                if (!string.Equals(selectedCardId, cardId, StringComparison.Ordinal)) {
                    selectedCardId = cardId;
                    RegenerateTexture();
                }
                onCardClicked?.Invoke(cardId);
                args.Handled = true;
            } else {
                // Misses, and clicks while selection is disabled, go to the base handler and are
                // not marked handled here.
                base.OnMouseUpOnElement(api, args);
            }
        }

        /// <summary>
        /// Step-per-notch wheel scrolling: deltas smaller than one notch are
        /// rounded up to a full step in their direction, and the result is
        /// snapped to the row pitch.
        /// </summary>
        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) {
            if (!Visible || Bounds == null) return;
            if (!Bounds.PointInside(api.Input.MouseX, api.Input.MouseY)) return;

            double rowPitch = CardHeight + CardSpacing;
            // Example at scale 1: a deltaPrecise of 0.3 becomes 1, so desired = scrollY − 76 and
            // the list moves one row toward the top. A delta of −2.0 is kept as is and moves two
            // rows down. A delta of exactly 0 gives Math.Sign 0 and no movement.
            double precise = Math.Abs(args.deltaPrecise) < 1.0
                ? Math.Sign(args.deltaPrecise)
                : args.deltaPrecise;
            double desired = scrollY - precise * rowPitch;
            // Rounding here, and again in SetScrollY, keeps fractional deltas such as 1.5 on row
            // boundaries.
            SetScrollY(Math.Round(desired / rowPitch) * rowPitch);
            args.SetHandled(true);
        }

        // ---- Helpers -----------------------------------------------------

        private string GetCardIdAt(int mouseX, int mouseY) {
            // Converts screen coordinates to list-local ones using the cached origin. It returns
            // the first selectable, fully visible card whose half-open rectangle contains the
            // point; gaps between cards return null.
            if (cards == null || cards.Count == 0) return null;
            EnsureBounds();

            double localX = mouseX - _absX;
            double localY = mouseY - _absY;

            double width = Bounds.InnerWidth;
            for (int i = 0; i < cards.Count; i++) {
                QuestCardData c = cards[i];
                if (c == null || c.IsHeader || string.IsNullOrWhiteSpace(c.Id)) continue;

                GetCardBounds(i, width, out double cardX, out double cardY, out double cardW, out double cardH);

                if (cardY < 0 || cardY + cardH > Bounds.InnerHeight) continue;

                if (localX >= cardX && localX < cardX + cardW &&
                    localY >= cardY && localY < cardY + cardH) {
                    return c.Id;
                }
            }
            return null;
        }

        #region Texture regeneration

        /// <summary>
        /// Paints onto a surface the size of the inner bounds, clamped to at least 1×1 and cleared
        /// to transparent. The whole list is redrawn each time because scroll offset, selection and
        /// data all live in this one texture.
        /// </summary>
        private void RegenerateTexture() {
            Bounds.CalcWorldBounds();
            int width = Math.Max(1, (int)Bounds.InnerWidth);
            int height = Math.Max(1, (int)Bounds.InnerHeight);

            using (ImageSurface surface = new ImageSurface(Format.Argb32, width, height))
            using (Context ctx = new Context(surface)) {
                ctx.SetSourceRGBA(0, 0, 0, 0);
                ctx.Paint();

                // Empty data shows a centred, localized message instead of cards.
                if (cards == null || cards.Count == 0) {
                    DrawEmptyState(ctx, width, height);
                    TryGenerateTexture(surface, ref cardsTexture);
                    return;
                }

                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);

                // Draw only cards that lie fully inside the visible area.
                // Header rows take HeaderHeight instead of the full card height.
                for (int i = 0; i < cards.Count; i++) {
                    QuestCardData c = cards[i];
                    if (c == null) continue;
                    GetCardBounds(i, width, out double cardX, out double cardY, out double cardW, out double cardH);
                    // Rows that cross the top or bottom edge are skipped entirely rather than
                    // clipped.
                    if (cardY < 0 || cardY + cardH > height) continue;

                    bool selected = string.Equals(selectedCardId, c?.Id, StringComparison.Ordinal);
                    if (c.IsHeader) {
                        DrawHeaderRow(ctx, width, cardY, c);
                    } else if (UseVerticalLayout) {
                        DrawCardVertical(ctx, cardX, cardY, cardW, cardH, c, selected);
                    } else {
                        DrawCard(ctx, cardX, cardY, cardW, cardH, c, selected);
                    }
                }

                TryGenerateTexture(surface, ref cardsTexture);
            }
        }

        private void TryGenerateTexture(ImageSurface surface, ref LoadedTexture texture) {
            // Does nothing without a render API. If the upload throws, the texture is swapped for
            // a fresh empty one, so callers still hold a non-null LoadedTexture and the next
            // regeneration can try again.
            if (api?.Render == null) return;

            try {
                base.generateTexture(surface, ref texture);
            } catch {
                texture?.Dispose();
                texture = new LoadedTexture(api);
            }
        }

        /// <summary>
        /// Renders a section title row spanning the list width: a small bold
        /// uppercase heading followed by a faint divider line. Sits ABOVE the
        /// cards it labels, so the journal reads "TIER I" / cards / "TIER II" /
        /// cards / ... instead of every card row being a uniform silver bar.
        /// </summary>
        private void DrawHeaderRow(Context ctx, int width, double rowTop, QuestCardData card) {
            // Left padding is the 10-unit VerticalIconPadTop value. Text is centred vertically by
            // placing the baseline half the measured text height below the row's midline.
            double padX = scaled(VerticalIconPadTop);
            double textX = padX;
            double baseY = rowTop + HeaderHeight / 2;

            // A cooldown status dims the header to silver and also suppresses the divider line.
            bool muted = card.Status == QuestCardStatus.Cooldown;
            RGBA headerColor = muted ? ArcanumGuiTheme.BorderSilver : ArcanumGuiTheme.Accent;
            ctx.SetSourceRGBA(headerColor.R, headerColor.G, headerColor.B, 0.95);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(11.5));

            string headerLabel = (card.Title ?? "").ToUpperInvariant();
            TextExtents textExtents = ctx.TextExtents(headerLabel);
            ctx.MoveTo(textX, baseY + textExtents.Height / 2);
            ctx.ShowText(headerLabel);

            // sideLabelsEnd marks where the last label ended plus an 8-unit gap, so the divider
            // starts after both the title and any subtitle.
            double sideLabelsEnd = textX + textExtents.Width + scaled(8.0);
            if (!string.IsNullOrWhiteSpace(card.Subtitle)) {
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.85);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(11.5));
                TextExtents subExtents = ctx.TextExtents(card.Subtitle);
                ctx.MoveTo(sideLabelsEnd, baseY + subExtents.Height / 2);
                ctx.ShowText(card.Subtitle);
                sideLabelsEnd += subExtents.Width + scaled(8.0);
            }

            // Hairline divider stretching to the right edge so the section
            // boundary reads even when the header text is short.
            if (!muted) {
                double lineX2 = width - padX;
                // The divider is drawn only when more than 4 units of line remain before the right
                // padding.
                if (lineX2 > sideLabelsEnd + scaled(4.0)) {
                    ctx.SetSourceRGBA(ArcanumGuiTheme.BorderSilver.R, ArcanumGuiTheme.BorderSilver.G, ArcanumGuiTheme.BorderSilver.B, 0.4);
                    ctx.LineWidth = 1.0;
                    ctx.MoveTo(sideLabelsEnd, baseY);
                    ctx.LineTo(lineX2, baseY);
                    ctx.Stroke();
                }
            }
        }

        private void DrawCard(Context ctx, double cardX, double cardY, double cardW, double cardH,
                              QuestCardData card, bool selected) {
            // cardAlpha is a constant multiplier of 1 applied to every alpha on the card.
            const double cardAlpha = 1.0;
            double cardCornerRadius = scaled(8.0);

            // The background comes from the card's own hex colour or the theme surface, then is
            // mixed toward AccentColorHex: 15% for unselected cards and 8% for selected ones.
            // Without a parseable accent, the base colour is used unchanged.
            RGBA cardBase = GetCardBaseBackground(card, selected);
            double tintAmount = selected ? 0.08 : 0.15;
            RGBA cardBg = TintCardBackground(cardBase, RGBA.ParseHexColor(card.AccentColorHex), tintAmount);
            ArcanumGuiTheme.FillRoundedRect(ctx, cardX, cardY, cardW, cardH, cardCornerRadius,
                cardBg.WithAlpha(cardBg.A * cardAlpha));

            // Card surface — optional accent tint, otherwise the shared card
            // surface; border brightens with selection or status.
            RGBA border = card.Status == QuestCardStatus.Cooldown
                ? ArcanumGuiTheme.BorderSilver.WithAlpha((selected ? 0.9 : 0.55) * cardAlpha)
                : !selected
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.4 * cardAlpha)
                    : ArcanumGuiTheme.Accent.WithAlpha(0.85 * cardAlpha);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, cardX + 0.5, cardY + 0.5, cardW - 1, cardH - 1,
                cardCornerRadius, border, scaled(1.0));

            // Card left: icon slot.
            RGBA accent = GetStatusColor(card.Status);
            RGBA accentSoft = accent.WithAlpha(0.95 * cardAlpha);
            // hasIcon covers item codes, glyphs and custom images. Item models are not drawn here
            // but by RenderIcons each frame, so only their backing circle is baked into the
            // texture.
            bool hasIcon = !string.IsNullOrWhiteSpace(card.IconItemCode)
                || !string.IsNullOrWhiteSpace(card.KindGlyph)
                || !string.IsNullOrWhiteSpace(card.CustomIconPath);
            double iconCx = cardX + scaled(8.0) + CurrentIconSize / 2;
            double iconCy = cardY + cardH / 2;
            if (hasIcon) {
                // Icon backing pad behind item icons and kind glyphs; custom
                // images draw without it.
                bool draws2DGlyph = string.IsNullOrWhiteSpace(card.CustomIconPath)
                    && (!string.IsNullOrWhiteSpace(card.IconItemCode) || !string.IsNullOrWhiteSpace(card.KindGlyph));
                if (draws2DGlyph) {
                    double padRadius = CurrentIconSize / 2 + scaled(3.0);
                    ArcanumGuiTheme.FillCircle(ctx, iconCx, iconCy, padRadius,
                        ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.55));
                    ArcanumGuiTheme.StrokeCircle(ctx, iconCx, iconCy, padRadius,
                        ArcanumGuiTheme.BorderSubtle.WithAlpha(0.5), scaled(1.0));
                }

                // Custom image icon, else the 2D kind glyph when no item is set.
                if (string.IsNullOrWhiteSpace(card.IconItemCode) && !string.IsNullOrWhiteSpace(card.CustomIconPath)) {
                    // draws2DGlyph is always false on this branch because a custom path is set, so
                    // the image always gets half the slot plus 4 units.
                    double customIconSize = CurrentIconSize / 2 + (draws2DGlyph ? 0 : scaled(4.0));
                    ImageIconCache.TryDrawIcon(ctx, card.CustomIconPath, iconCx, iconCy,
                        customIconSize, RGBA.From(255, 255, 255), IconFit.Contain, false);
                } else if (string.IsNullOrWhiteSpace(card.IconItemCode) && !string.IsNullOrWhiteSpace(card.KindGlyph)) {
                    // The glyph is coloured with the accent hex, or AccentBright when that hex
                    // fails to parse.
                    DrawKindGlyphLookup(ctx, card.KindGlyph, iconCx, iconCy,
                        scaled(17.0), RGBA.ParseHexColor(card.AccentColorHex) ?? ArcanumGuiTheme.AccentBright, cardAlpha);
                }
            }

            // Card center: title + subtitle. Without any icon the text starts
            // at TextStartX instead of being shoved right by the unused icon
            // slot.
            double textXOffset = TextStartX;
            // Text moves to 52 units whenever an item code, glyph or custom image is present;
            // otherwise it starts at TextStartX (16).
            if (!(string.IsNullOrWhiteSpace(card.IconItemCode) && string.IsNullOrWhiteSpace(card.KindGlyph))
                || !string.IsNullOrWhiteSpace(card.CustomIconPath))
                textXOffset = scaled(52.0);
            RGBA titleColor = card.Status == QuestCardStatus.Cooldown
                ? ArcanumGuiTheme.BorderSilver.WithAlpha(1.0 * cardAlpha)
                : ArcanumGuiTheme.TextPrimary.WithAlpha(1.0 * cardAlpha);
            ctx.SetSourceRGBA(titleColor.R, titleColor.G, titleColor.B, titleColor.A);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(15.5));
            // The title's width budget leaves room for the pill, its right padding and an 8-unit
            // gap. A null title shows a placeholder.
            string titleText = TruncateToWidth(ctx, card.Title ?? "(no title)",
                                               cardW - textXOffset - PillW - PillPadRight - scaled(8.0));
            ctx.MoveTo(cardX + textXOffset, cardY + scaled(28.0));
            ctx.ShowText(titleText);

            if (!string.IsNullOrWhiteSpace(card.Subtitle)) {
                RGBA subtitleColor = card.Status == QuestCardStatus.Cooldown
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.7 * cardAlpha)
                    : ArcanumGuiTheme.TextSecondary.WithAlpha(0.85 * cardAlpha);
                ctx.SetSourceRGBA(subtitleColor.R, subtitleColor.G, subtitleColor.B, subtitleColor.A);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(12.5));
                string subtitle = TruncateToWidth(ctx, card.Subtitle,
                                                  cardW - textXOffset - PillW - PillPadRight - scaled(8.0));
                ctx.MoveTo(cardX + textXOffset, cardY + scaled(48.0));
                ctx.ShowText(subtitle);
            }

            // Card right: clock icon for cooldown, lock icon for locked, else status pill
            if (card.Status == QuestCardStatus.Cooldown) {
                // Cooldown and locked cards show a centred icon in the pill's slot instead of a
                // pill.
                double timerX = cardX + cardW - PillPadRight - PillW / 2;
                double timerY = cardY + cardH / 2;
                CustomIconRegistry.TryDraw(
                    "vsquest:clock",
                    ctx,
                    timerX,
                    timerY,
                    scaled(12),
                    accentSoft.WithAlpha(1.0 * cardAlpha)
                );
            } else if (card.Status == QuestCardStatus.Locked) {
                double lockX = cardX + cardW - PillPadRight - PillW / 2;
                double lockY = cardY + cardH / 2;
                CustomIconRegistry.TryDraw(
                    "vsquest:lock",
                    ctx,
                    lockX,
                    lockY,
                    scaled(12),
                    accentSoft.WithAlpha(1.0 * cardAlpha)
                );
            } else {
                DrawStatusPill(ctx, cardX + cardW - PillPadRight - PillW,
                               cardY + (cardH - PillH) / 2, PillW, PillH, card.Status,
                               1.0 * cardAlpha);
            }

            // Attention dot (top-right corner)
            if (card.ShowAttentionDot) {
                // The dot sits 16 units from the right edge and 12 from the top. In the horizontal
                // layout this is above the vertically centred pill: at scale 1 the pill spans 25
                // to 45 and the dot 8 to 16.
                double dotCx = cardX + cardW - scaled(16.0);
                double dotCy = cardY + scaled(12.0);
                ArcanumGuiTheme.FillCircle(ctx, dotCx, dotCy, scaled(4.0), ArcanumGuiTheme.AccentBright.WithAlpha(0.95 * cardAlpha));
                ArcanumGuiTheme.FillCircle(ctx, dotCx, dotCy, scaled(2.0), ArcanumGuiTheme.TextPrimary.WithAlpha(0.85 * cardAlpha));
            }
        }

        private void DrawCardVertical(Context ctx, double cardX, double cardY, double cardW, double cardH,
                                      QuestCardData card, bool selected) {
            // Background, border and icon backing match DrawCard, but the icon is centred at the
            // top. Each text line below is centred on its own, and textY advances by the line's
            // measured height plus a small gap.
            const double cardAlpha = 1.0;
            double cardCornerRadius = scaled(8.0);

            RGBA cardBase = GetCardBaseBackground(card, selected);
            double tintAmount = selected ? 0.08 : 0.15;
            RGBA cardBg = TintCardBackground(cardBase, RGBA.ParseHexColor(card.AccentColorHex), tintAmount);
            ArcanumGuiTheme.FillRoundedRect(ctx, cardX, cardY, cardW, cardH, cardCornerRadius,
                cardBg.WithAlpha(cardBg.A * cardAlpha));
            RGBA border = card.Status == QuestCardStatus.Cooldown
                ? ArcanumGuiTheme.BorderSilver.WithAlpha((selected ? 0.9 : 0.55) * cardAlpha)
                : !selected
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.4 * cardAlpha)
                    : ArcanumGuiTheme.Accent.WithAlpha(0.85 * cardAlpha);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, cardX + 0.5, cardY + 0.5, cardW - 1, cardH - 1,
                cardCornerRadius, border, scaled(1.0));

            RGBA accent = GetStatusColor(card.Status);
            RGBA accentSoft = accent.WithAlpha(0.95 * cardAlpha);
            bool hasIcon = !string.IsNullOrWhiteSpace(card.IconItemCode)
                || !string.IsNullOrWhiteSpace(card.KindGlyph)
                || !string.IsNullOrWhiteSpace(card.CustomIconPath);

            double iconSize = CurrentIconSize;
            double iconCx = cardX + cardW / 2;
            double iconCy = cardY + scaled(VerticalIconPadTop) + iconSize / 2;
            // Backing pad behind item icons and kind glyphs; custom images
            // draw without it.
            if (hasIcon) {
                bool draws2DGlyph = string.IsNullOrWhiteSpace(card.CustomIconPath)
                    && (!string.IsNullOrWhiteSpace(card.IconItemCode) || !string.IsNullOrWhiteSpace(card.KindGlyph));
                if (draws2DGlyph) {
                    double padRadius = iconSize / 2 + scaled(3.0);
                    ArcanumGuiTheme.FillCircle(ctx, iconCx, iconCy, padRadius,
                        ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.55));
                    ArcanumGuiTheme.StrokeCircle(ctx, iconCx, iconCy, padRadius,
                        ArcanumGuiTheme.BorderSubtle.WithAlpha(0.5), scaled(1.0));
                }
            }

            // Custom image icon, else the 2D kind glyph when no item is set.
            if (string.IsNullOrWhiteSpace(card.IconItemCode) && !string.IsNullOrWhiteSpace(card.CustomIconPath)) {
                // Unlike DrawCard, the custom image here is drawn at exactly half the slot size.
                double customIconSize = iconSize / 2;
                ArcanumLib.Gui.Icons.ImageIconCache.TryDrawIcon(ctx, card.CustomIconPath, iconCx, iconCy,
                    customIconSize, RGBA.From(255, 255, 255), ArcanumLib.Gui.Icons.IconFit.Contain, false);
            } else if (string.IsNullOrWhiteSpace(card.IconItemCode) && !string.IsNullOrWhiteSpace(card.KindGlyph)) {
                DrawKindGlyphLookup(ctx, card.KindGlyph, iconCx, iconCy,
                    scaled(17.0), RGBA.ParseHexColor(card.AccentColorHex) ?? ArcanumGuiTheme.AccentBright, cardAlpha);
            }

            double textPadX = scaled(6.0);
            // All text lines share a width budget of the card minus 6 units on each side, never
            // below 1.
            double textMaxW = Math.Max(1, cardW - textPadX * 2);
            // Text starts below the icon, VerticalIconPadTop past the icon's bottom edge.
            double textY = cardY + scaled(VerticalIconPadTop) + iconSize + scaled(VerticalIconPadTop);

            RGBA titleColor = card.Status == QuestCardStatus.Cooldown
                ? ArcanumGuiTheme.BorderSilver.WithAlpha(1.0 * cardAlpha)
                : ArcanumGuiTheme.TextPrimary.WithAlpha(1.0 * cardAlpha);
            ctx.SetSourceRGBA(titleColor.R, titleColor.G, titleColor.B, titleColor.A);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(13.5));
            string titleText = TruncateToWidth(ctx, card.Title ?? "(no title)", textMaxW);
            TextExtents titleExtents = ctx.TextExtents(titleText);
            // Placing the baseline at textY plus the text height puts the glyph tops near textY,
            // and the x offset centres the measured text.
            ctx.MoveTo(cardX + (cardW - titleExtents.Width) / 2, textY + titleExtents.Height);
            ctx.ShowText(titleText);
            textY += titleExtents.Height + scaled(4);

            // Subtitle, shown whatever the status is.
            if (!string.IsNullOrWhiteSpace(card.Subtitle)) {
                RGBA subtitleColor = card.Status == QuestCardStatus.Cooldown
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.7 * cardAlpha)
                    : ArcanumGuiTheme.TextSecondary.WithAlpha(0.85 * cardAlpha);
                ctx.SetSourceRGBA(subtitleColor.R, subtitleColor.G, subtitleColor.B, subtitleColor.A);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(VerticalIconPadTop));
                string subtitle = TruncateToWidth(ctx, card.Subtitle, textMaxW);
                TextExtents subtitleExtents = ctx.TextExtents(subtitle);
                ctx.MoveTo(cardX + (cardW - subtitleExtents.Width) / 2, textY + subtitleExtents.Height);
                ctx.ShowText(subtitle);
                textY += subtitleExtents.Height + scaled(3);
            }

            // Demand
            if (card.Demand > 0) {
                // Demand appears only when it is positive, as a multiplication sign followed by
                // the number.
                RGBA demandColor = card.Status == QuestCardStatus.Cooldown
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.75 * cardAlpha)
                    : ArcanumGuiTheme.BorderSilverBright.WithAlpha(0.9 * cardAlpha);
                ctx.SetSourceRGBA(demandColor.R, demandColor.G, demandColor.B, demandColor.A);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(11));
                string demand = TruncateToWidth(ctx, $"× {card.Demand}", textMaxW);
                TextExtents demandExtents = ctx.TextExtents(demand);
                ctx.MoveTo(cardX + (cardW - demandExtents.Width) / 2, textY + demandExtents.Height);
                ctx.ShowText(demand);
                textY += demandExtents.Height + scaled(3);
            }

            // Reward
            if (!string.IsNullOrWhiteSpace(card.RewardText)) {
                RGBA rewardColor = card.Status == QuestCardStatus.Cooldown
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.8 * cardAlpha)
                    : ArcanumGuiTheme.TextSecondary.WithAlpha(0.9 * cardAlpha);
                ctx.SetSourceRGBA(rewardColor.R, rewardColor.G, rewardColor.B, rewardColor.A);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(VerticalIconPadTop));
                string rewardText = TruncateToWidth(ctx, card.RewardText, textMaxW);
                TextExtents rewardExtents = ctx.TextExtents(rewardText);
                ctx.MoveTo(cardX + (cardW - rewardExtents.Width) / 2, textY + rewardExtents.Height);
                ctx.ShowText(rewardText);
                textY += rewardExtents.Height + scaled(3);
            }

            // Expiry
            if (card.ExpireDaysLeft > 0 && card.ExpireDaysLeft < double.MaxValue / 2) {
                // Only positive expiries below half of double.MaxValue are shown. Under one day
                // the value is shown in hours, rounded up: 0.3 days × 24 = 7.2, shown as 8.
                // Otherwise the day value is passed to the localization string as it is.
                string expiryLabel = card.ExpireDaysLeft < 1.0
                    ? LocalizationUtils.GetSafe("brinevan:bounty-hours-left", (int)Math.Ceiling(card.ExpireDaysLeft * 24.0))
                    : LocalizationUtils.GetSafe("brinevan:bounty-days-left", card.ExpireDaysLeft);
                RGBA expiryColor = card.Status == QuestCardStatus.Cooldown
                    ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.7 * cardAlpha)
                    : ArcanumGuiTheme.TextMuted.WithAlpha(0.85 * cardAlpha);
                ctx.SetSourceRGBA(expiryColor.R, expiryColor.G, expiryColor.B, expiryColor.A);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(9.5));
                string expiryText = TruncateToWidth(ctx, expiryLabel, textMaxW);
                TextExtents expiryExtents = ctx.TextExtents(expiryText);
                ctx.MoveTo(cardX + (cardW - expiryExtents.Width) / 2, textY + expiryExtents.Height);
                ctx.ShowText(expiryText);
            }

            // Status indicator pinned to the card's bottom edge; compact cards
            // skip it.
            if (!Compact) {
                // Compact cards reserve no room for a status row, so the pill or icon is left out.
                // The pill is centred and narrowed to the text width budget when the card is
                // slimmer than PillW.
                if (card.Status == QuestCardStatus.Cooldown) {
                    double timerY = cardY + cardH - scaled(22.0);
                    CustomIconRegistry.TryDraw(
                        "vsquest:clock",
                        ctx,
                        cardX + cardW / 2,
                        timerY,
                        scaled(12),
                        accentSoft.WithAlpha(1.0 * cardAlpha)
                    );
                } else if (card.Status == QuestCardStatus.Locked) {
                    double lockY = cardY + cardH - scaled(22.0);
                    CustomIconRegistry.TryDraw(
                        "vsquest:lock",
                        ctx,
                        cardX + cardW / 2,
                        lockY,
                        scaled(12),
                        accentSoft.WithAlpha(1.0 * cardAlpha)
                    );
                } else {
                    double pillW = Math.Min(PillW, cardW - textPadX * 2);
                    double pillX = cardX + (cardW - pillW) / 2;
                    // The pill keeps a 6-unit margin from the bottom edge, taken from textPadX.
                    double pillY = cardY + cardH - PillH - textPadX;
                    DrawStatusPill(ctx, pillX, pillY, pillW, PillH, card.Status, 1.0 * cardAlpha);
                }
            }

            // Attention dot
            if (card.ShowAttentionDot) {
                // The dot sits 14 units from the right edge and VerticalIconPadTop from the top,
                // unlike its position in DrawCard.
                double dotCx = cardX + cardW - scaled(14.0);
                double dotCy = cardY + scaled(VerticalIconPadTop);
                ArcanumGuiTheme.FillCircle(ctx, dotCx, dotCy, scaled(4.0), ArcanumGuiTheme.AccentBright.WithAlpha(0.95 * cardAlpha));
                ArcanumGuiTheme.FillCircle(ctx, dotCx, dotCy, scaled(2.0), ArcanumGuiTheme.TextPrimary.WithAlpha(0.85 * cardAlpha));
            }
        }

        private void DrawStatusPill(Context ctx, double x, double y, double w, double h, QuestCardStatus status,
                                    double alphaMul) {
            // The pill fills at 18% and borders at 70% of the status colour. Half the height as
            // radius makes the ends fully round, and the label is centred with a one-unit upward
            // nudge.
            RGBA fill = GetStatusColor(status).WithAlpha(0.18 * alphaMul);
            RGBA border = GetStatusColor(status).WithAlpha(0.7 * alphaMul);
            double radius = h / 2;
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, radius, fill);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, w, h, radius, border, scaled(1.0));

            string label = GetStatusLabel(status);
            ctx.SetSourceRGBA(GetStatusColor(status).R, GetStatusColor(status).G, GetStatusColor(status).B, 0.95 * alphaMul);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(11.5));
            TextExtents textExtents = ctx.TextExtents(label);
            ctx.MoveTo(x + (w - textExtents.Width) / 2, y + h / 2 + textExtents.Height / 2 - scaled(1.0));
            ctx.ShowText(label);
        }

        private static RGBA GetStatusColor(QuestCardStatus status) {
            // Cooldown and Reserved share the silver border colour; Locked and any value not
            // listed fall to StatusLocked.
            return status switch {
                QuestCardStatus.Available => ArcanumGuiTheme.StatusAvailable,
                QuestCardStatus.InProgress => ArcanumGuiTheme.StatusActive,
                QuestCardStatus.ReadyToTurnIn => ArcanumGuiTheme.AccentBright,
                QuestCardStatus.Completed => ArcanumGuiTheme.StatusComplete,
                QuestCardStatus.Cooldown => ArcanumGuiTheme.BorderSilver,
                QuestCardStatus.Reserved => ArcanumGuiTheme.BorderSilver,
                _ => ArcanumGuiTheme.StatusLocked  // Locked + future statuses
            };
        }

        private static string GetStatusLabel(QuestCardStatus status) {
            // Labels come from localization keys; the default arm makes any unlisted status read
            // as locked.
            return status switch {
                QuestCardStatus.Available => Lang.Get("brinevan:status-available"),
                QuestCardStatus.InProgress => Lang.Get("brinevan:status-inprogress"),
                QuestCardStatus.ReadyToTurnIn => Lang.Get("brinevan:status-ready"),
                QuestCardStatus.Completed => Lang.Get("brinevan:status-completed"),
                QuestCardStatus.Cooldown => Lang.Get("brinevan:status-cooldown"),
                QuestCardStatus.Reserved => Lang.Get("brinevan:status-reserved"),
                _ => Lang.Get("brinevan:status-locked")  // Locked + future statuses
            };
        }

        private static RGBA TintCardBackground(RGBA baseColor, RGBA? tint, double amount) {
            // Mixes RGB linearly toward the tint and keeps the base alpha. Example with amount
            // 0.15: a base red of 0.2 and a tint red of 1.0 give 0.2 × 0.85 + 1.0 × 0.15 = 0.32.
            if (!tint.HasValue) return baseColor;
            RGBA t = tint.Value;
            return new RGBA(
                baseColor.R * (1 - amount) + t.R * amount,
                baseColor.G * (1 - amount) + t.G * amount,
                baseColor.B * (1 - amount) + t.B * amount,
                baseColor.A
            );
        }

        private RGBA GetCardBaseBackground(QuestCardData card, bool selected) {
            // A parseable BackgroundColorHex overrides the theme surface, and selection lightens
            // it by lerping 15% toward white. Otherwise the theme's active or plain card surface
            // is used.
            RGBA? parsed = RGBA.ParseHexColor(card.BackgroundColorHex);
            if (parsed != null) {
                RGBA bg = parsed.Value;
                if (selected) bg = bg.Lerp(RGBA.From(255, 255, 255), 0.15);
                return bg;
            }
            return selected
                ? ArcanumGuiTheme.SurfaceCardActive
                : ArcanumGuiTheme.SurfaceCard;
        }

        /// <summary>
        /// Draws the icon registered for a quest kind, or a hand-drawn diamond
        /// outline when the kind has no registered icon.
        /// </summary>
        private void DrawKindGlyphLookup(Context ctx, string kind, double cx, double cy, double r, RGBA color, double alphaMul) {
            // Try the kind's registered glyph first; fall back to the
            // hand-drawn diamond when the mapping or icon is missing.
            double usedAlpha = 0.9 * alphaMul;
            // The alpha is 90% of alphaMul and replaces whatever alpha the given colour had.
            RGBA usedColor = color.WithAlpha(usedAlpha);

            // Known kinds map to registered icon ids, and both kill kinds share one. Any other
            // kind, including null, maps to null and goes to the fallback.
            string glyphId = kind switch {
                "kill_entity" => "vsquest:kind-kill",
                "kill_player" => "vsquest:kind-kill",
                "gather_item" => "vsquest:kind-gather",
                "break_block" => "vsquest:kind-break",
                "complete_encounter" => "vsquest:kind-encounter",
                "shop" => "vsquest:kind-shop",
                _ => null,
            };
            // The diamond fallback runs both when the kind is unmapped and when TryDraw reports
            // failure.
            if (glyphId != null && CustomIconRegistry.TryDraw(glyphId, ctx, cx, cy, r, usedColor)) {
                return;
            }

            ctx.SetSourceRGBA(usedColor.R, usedColor.G, usedColor.B, usedColor.A);
            ctx.LineWidth = scaled(1.6);
            ctx.LineCap = LineCap.Round;
            // The diamond's points lie 0.55 r above and below the centre and 0.5 r to the left and
            // right, so it is slightly taller than wide.
            ctx.MoveTo(cx, cy - r * 0.55);
            ctx.LineTo(cx + r * 0.5, cy);
            ctx.LineTo(cx, cy + r * 0.55);
            ctx.LineTo(cx - r * 0.5, cy);
            ctx.ClosePath();
            ctx.Stroke();
        }

        private void DrawEmptyState(Context ctx, int width, int height) {
            // The message is centred horizontally, with its baseline at the vertical middle, so
            // the text sits just above centre.
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, ArcanumGuiTheme.TextMuted.A);
            ctx.SelectFontFace("Sans", FontSlant.Italic, FontWeight.Normal);
            ctx.SetFontSize(scaled(15.0));
            string emptyText = Lang.Get("brinevan:no-quest-available-desc");
            TextExtents extents = ctx.TextExtents(emptyText);
            ctx.MoveTo((width - extents.Width) / 2, height / 2.0);
            ctx.ShowText(emptyText);
        }

        private static string TruncateToWidth(Context ctx, string text, double maxWidth) {
            // Returns the text unchanged when it fits, is null or empty, or the budget is not
            // positive. Otherwise it drops one trailing character at a time until the prefix plus
            // an ellipsis fits. Measurement uses the context's current font, so callers set font
            // and size first. If even one character plus the ellipsis is too wide, only the
            // ellipsis is returned.
            if (string.IsNullOrEmpty(text) || maxWidth <= 0) return text;
            if (ctx.TextExtents(text).Width <= maxWidth) return text;
            string candidate = text;
            while (candidate.Length > 1) {
                candidate = candidate.Substring(0, candidate.Length - 1);
                if (ctx.TextExtents(candidate + "...").Width <= maxWidth) return candidate + "...";
            }
            return "...";
        }

        #endregion

        public override void Dispose() {
            // Each texture is nulled after disposal. A null cardsTexture makes
            // RenderInteractiveElements return at once, so a disposed list draws nothing.
            cardsTexture?.Dispose();
            cardsTexture = null;
            _hoverOverlayTexture?.Dispose();
            _hoverOverlayTexture = null;
            _hoverOverlayCooldownTexture?.Dispose();
            _hoverOverlayCooldownTexture = null;
            base.Dispose();
        }
    }
}
