/*
 * Runs the client dialog where a player sets up a bounty and posts it. The player picks a kind,
 * searches and picks a target, sets an amount, an expiry or a permanent flag, a title and a
 * description, and places reward items in escrow slots; publishing sends all of this to the server
 * as one message. Compose builds the whole layout from the instance fields, so changing the kind
 * or the permanent flag disposes the composer and rebuilds it. Timed tick listeners refresh the
 * cooldown status, run the debounced target search and fill a static display-name cache in small
 * batches. That cache is keyed by kind and code and is cleared when the client locale changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Helpers;
using ArcanumLib.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using VsQuest;
using VsQuest.Systems.ProceduralBounty;

namespace zenvonix.Modules.Bounty
{
    public class BountyPostGui : GuiDialog
    {
        /// <summary>
        /// Set by every constructor call and cleared in TryClose, so it points at the most recently
        /// built dialog until that dialog closes.
        /// </summary>
        internal static BountyPostGui? ActiveGui;

        /// <summary>
        /// Returning null binds no hotkey to this dialog.
        /// </summary>
        public override string ToggleKeyCombinationCode => null!;

        /// <summary>
        /// Static, so all dialog instances share it. Keys have the form "kind:code", for example
        /// "gather_item:game:flint", and compare case-insensitively. Raw-code fallbacks are cached
        /// as well, so a failed lookup is not retried until the locale changes.
        /// </summary>
        private static readonly Dictionary<string, string> _targetNameCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Locale the cache was filled under. It starts null, so the first
        /// EnsureTargetNameCacheLanguage call records the locale and clears the cache.
        /// </summary>
        private static string? _targetNameCacheLanguage;

        /// <summary>
        /// Inventory behind the reward slots. It is opened and closed with the dialog, and its
        /// InventoryID is sent to the server both on close and on publish.
        /// </summary>
        private readonly IInventory _escrowInv;
        private readonly BountyOpenPostGuiPacket? _packet;

        /// <summary>
        /// One of "gather_item", "kill_entity", "kill_player" or "break_block". Target lists, name
        /// lookups and the demand rule all branch on this value.
        /// </summary>
        private string _selectedKind;

        /// <summary>
        /// Index into the filtered list currently shown in the target dropdown, not into
        /// _allTargetValues.
        /// </summary>
        private int _selectedTargetIndex = 0;
        /// <summary>
        /// Target code or player name used for validation. An empty string means nothing is
        /// selected, which blocks posting.
        /// </summary>
        private string _selectedTargetValue = "";
        private string _targetSearch = "";
        /// <summary>
        /// The current kind's targets from the packet, deduplicated case-insensitively.
        /// BuildTargetList replaces this array each time Compose runs.
        /// </summary>
        private string[] _allTargetValues = Array.Empty<string>();
        private string[] _allTargetNames = Array.Empty<string>();

        /// <summary>
        /// Forced to 1 for "kill_player". A value of 0 or less blocks posting.
        /// </summary>
        private int _demand        = 1;
        /// <summary>
        /// Expiry in days. It is 0 while _isPermanent is set, and otherwise is clamped to the
        /// packet's range by OnExpireDaysChanged.
        /// </summary>
        private double _expireDays = 1;
        private bool _isPermanent  = false;
        private string _title      = "";
        private string _description = "";
        private bool _canPost;
        /// <summary>
        /// Absolute calendar day on which the posting cooldown ends. It is fixed once in the
        /// constructor and compared against game time.
        /// </summary>
        private double _cooldownEndDays;
        /// <summary>
        /// The three listener ids use 0 to mean "not registered". Every register call checks for 0
        /// first so no listener is added twice.
        /// </summary>
        private long _cooldownListenerId;
        private long _searchListenerId;
        private long _nameResolveListenerId;
        /// <summary>
        /// Position in _allTargetValues up to which display names are already cached.
        /// BuildTargetList resets it to 0.
        /// </summary>
        private int _nameResolveIndex;
        /// <summary>
        /// Blocks a second publish while one OnPublish call is still running.
        /// </summary>
        private bool _publishInFlight;
        /// <summary>
        /// Set while code writes values into the inputs itself, so OnDemandChanged ignores the
        /// change events those writes cause.
        /// </summary>
        private bool _suppressCallbacks;

        /// <summary>
        /// Dialog width and margins. The height actually used is computed in Compose from the rows
        /// and the slot grid.
        /// </summary>
        private const double DlgW = 420;
        private const double DlgH = 600;
        private const double Pad   = 20;
        private const double InputH = 30;
        private const double DescH  = 80;
        /// <summary>
        /// Caps both the number of dropdown entries and how many names ResolveTargetNames fills in
        /// advance.
        /// </summary>
        private const int MaxSearchResults = 40;
        /// <summary>
        /// A search shorter than this never scans the world's full item, block or entity
        /// registries.
        /// </summary>
        private const int MinGlobalSearchLength = 2;
        
        /// <summary>
        /// Seconds of typing quiet before a search runs. _searchAccum counts down from this value,
        /// and _searchDirty marks that a search is pending.
        /// </summary>
        private float _searchDebounce = 0.15f;
        private float _searchAccum;
        private bool _searchDirty;

        /// <summary>
        /// The packet can be null. In that case the kind falls back to "gather_item" and the expiry
        /// to 1 day, and GetCooldownText and CanPost treat posting as impossible.
        /// </summary>
        public BountyPostGui(ICoreClientAPI capi, IInventory escrowInv, BountyOpenPostGuiPacket packet)
            : base(capi)
        {
            ActiveGui = this;
            this._escrowInv     = escrowInv;
            this._packet        = packet;
            this._selectedKind  = packet?.AllowedKinds?.FirstOrDefault()
                                  ?? "gather_item";
            this._demand        = 1;
            this._expireDays    = packet != null && packet.ExpireDaysDefault > 0
                ? packet.ExpireDaysDefault
                : 1;
            // First estimate only: no cooldown, and either no cap (MaxActivePosts of 0 or less) or
            // room under the cap. Compose ends with UpdateCooldown(0), which replaces this with
            // the full CanPost check that includes target and amount.
            this._canPost       = packet != null && packet.PostCooldownRemainingHours <= 0 && (packet.MaxActivePosts <= 0 || packet.ActivePosts < packet.MaxActivePosts);
            // Converts the remaining hours into an absolute day. For example, 6 hours left at
            // TotalDays 100.0 gives 100.25.
            this._cooldownEndDays = capi.World.Calendar.TotalDays + (packet?.PostCooldownRemainingHours ?? 0) / 24.0;
            Compose();
        }

        public override void OnGuiOpened()
        {
            // Opens the escrow inventory so its slots sync while the dialog is shown. The cooldown
            // poll is registered only when posting is blocked, and each listener is registered
            // only if its id is still 0. BuildTargetList may already have started the name
            // resolver.
            base.OnGuiOpened();
            if (_escrowInv != null && capi.World?.Player?.InventoryManager != null)
                capi.World.Player.InventoryManager.OpenInventory(_escrowInv);
            if (!_canPost && _cooldownListenerId == 0)
                _cooldownListenerId = capi.Event.RegisterGameTickListener(UpdateCooldown, 1000);
            if (_searchListenerId == 0)
                _searchListenerId = capi.Event.RegisterGameTickListener(UpdateSearch, 50);
            if (_nameResolveListenerId == 0)
                _nameResolveListenerId = capi.Event.RegisterGameTickListener(ResolveTargetNames, 100);
        }

        public override void OnGuiClosed()
        {
            // Undoes everything OnGuiOpened did. Listener ids are set back to 0 so that reopening
            // registers them again, and any pending search is dropped.
            base.OnGuiClosed();
            if (_escrowInv != null && capi.World?.Player?.InventoryManager != null)
                capi.World.Player.InventoryManager.CloseInventory(_escrowInv);
            if (_cooldownListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(_cooldownListenerId);
                _cooldownListenerId = 0;
            }
            if (_searchListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(_searchListenerId);
                _searchListenerId = 0;
            }
            if (_nameResolveListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(_nameResolveListenerId);
                _nameResolveListenerId = 0;
            }
            _searchDirty = false;
        }

        /// <summary>
        /// Called once a second while posting is blocked, and with 0 after every edit. It
        /// recomputes _canPost, redraws the status line, enables or disables the publish button,
        /// and unregisters the poll once posting is allowed.
        /// </summary>
        private void UpdateCooldown(float dt)
        {
            if (_packet == null) return;
            _canPost = CanPost();
            SingleComposer?.GetRichtext("cooldownText")?.SetNewText(GetCooldownText(), CairoFont.WhiteSmallText());
            if (SingleComposer?.GetElement("publishBtn") is ArcanumLib.Gui.Controls.ArcanumButton btn)
                btn.Enabled = _canPost;
            if (_canPost && _cooldownListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(_cooldownListenerId);
                _cooldownListenerId = 0;
            }
        }

        public override bool TryClose()
        {
            // Tells the server to close the escrow before the dialog itself closes.
            if (_escrowInv?.InventoryID != null)
            {
                BountyClientNetwork.Send(capi, new BountyCloseEscrowMessage { InventoryId = _escrowInv.InventoryID });
            }
            ActiveGui = null;
            return base.TryClose();
        }

        public void OnPostSucceeded()
        {
            // Going through TryClose means the escrow close message is sent and ActiveGui is
            // cleared here as well.
            TryClose();
        }

        /// <summary>
        /// Builds the full layout from the current fields. It runs from the constructor and again
        /// after a kind or permanent toggle, each time after the old composer is disposed.
        /// </summary>
        private void Compose()
        {
            // At least one reward slot is shown, even when the packet reports 0 or has no value.
            int rewardSlots = Math.Max(1, _packet?.RewardSlotCount ?? 1);
            // Kinds are deduplicated case-insensitively. The dropdown's starting index uses an
            // exact-case IndexOf and falls back to the first entry.
            string[] allowed = (_packet?.AllowedKinds ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            string[] kindNames = allowed.Select(GetKindName).ToArray();

            bool playerOnly = _selectedKind == "kill_player";

            // Also resets _allTargetValues and restarts name resolution for the new kind.
            var (targetVals, targetNames) = BuildTargetList(_selectedKind);
            // An empty list gets one placeholder entry with an empty value. The dropdown is never
            // empty, and the empty value keeps CanPost false and makes OnPublish report a missing
            // target.
            if (targetVals.Length == 0)
            {
                var noResultsText = LocalizationUtils.GetSafe("brinevan:bounty-search-no-results", "No results");
                targetVals = new[] { "" };
                targetNames = new[] { noResultsText };
                _selectedTargetIndex = 0;
                _selectedTargetValue = "";
            }

            // Each ys entry is the top of one row. Label rows advance 24 and input rows 44, and
            // the description row advances 94 (80 for the area plus a gap). This gives ys[0]=48,
            // ys[1]=72 and so on up to ys[11]=412, leaving y at 506.
            double[] ys = new double[16];
            double y = 48;
            ys[0] = y; y += 24;
            ys[1] = y; y += 44;
            ys[2] = y; y += 24;
            ys[3] = y; y += 44;
            ys[4] = y; y += 24;
            ys[5] = y; y += 44;
            ys[6] = y; y += 24;
            ys[7] = y; y += 44;
            ys[8] = y; y += 24;
            ys[9] = y; y += 44;
            ys[10] = y; y += 24;
            ys[11] = y; y += 94;

            // The slot grid has at most 4 columns, and the row count uses ceiling division. For 6
            // slots: slotW=4, slotH=2, gridW=4*56+3*8=248, gridH=2*56+8=120 and
            // gridX=(420-248)/2=86. The dialog height then comes out as 762.
            int slotW = Math.Min(rewardSlots, 4);
            int slotH = (rewardSlots + slotW - 1) / slotW;
            const double slotSz = 56;
            const double slotGap = 8;
            double gridW = slotW * slotSz + (slotW - 1) * slotGap;
            double gridH = slotH * slotSz + (slotH - 1) * slotGap;
            double gridX = (DlgW - gridW) / 2.0;
            ys[12] = y; y += 24;
            ys[13] = y; y += gridH + 14;
            ys[14] = y; y += 38;
            ys[15] = y; y += 60;
            double dlgH = y;

            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fixed(0, 0, DlgW, dlgH).WithParent(dialogBounds);

            var kindLblB   = ElementBounds.Fixed(Pad, ys[0], 200, Pad).WithParent(bgBounds);
            var kindDdB    = ElementBounds.Fixed(Pad, ys[1], DlgW - Pad * 2,  InputH).WithParent(bgBounds);
            var searchLblB = ElementBounds.Fixed(Pad, ys[2], 200, Pad).WithParent(bgBounds);
            var searchInB  = ElementBounds.Fixed(Pad, ys[3], DlgW - Pad * 2,  InputH).WithParent(bgBounds);
            var targetLblB = ElementBounds.Fixed(Pad, ys[4], 200, Pad).WithParent(bgBounds);
            var targetDdB  = ElementBounds.Fixed(Pad, ys[5], DlgW - Pad * 2,  InputH).WithParent(bgBounds);
            var demandLblB = ElementBounds.Fixed(Pad, ys[6], 100, Pad).WithParent(bgBounds);
            var demandInB  = ElementBounds.Fixed(Pad, ys[7], 75,  InputH).WithParent(bgBounds);
            // The expiry column starts at x=211. The permanent button sits 6 pixels right of the
            // 75-wide input, at x=292.
            double expireLblX = 211;
            var expireLblB = ElementBounds.Fixed(expireLblX, ys[6], 100, Pad).WithParent(bgBounds);
            var expireInB  = ElementBounds.Fixed(expireLblX, ys[7],  75,  InputH).WithParent(bgBounds);
            var permanentB = ElementBounds.Fixed(expireLblX + 75 + 6, ys[7], 70, InputH).WithParent(bgBounds);

            var titleLblB  = ElementBounds.Fixed(Pad, ys[8], 200, Pad).WithParent(bgBounds);
            var titleInB   = ElementBounds.Fixed(Pad, ys[9], DlgW - Pad * 2, InputH).WithParent(bgBounds);
            var descLblB   = ElementBounds.Fixed(Pad, ys[10], 200, Pad).WithParent(bgBounds);
            var descInB    = ElementBounds.Fixed(Pad, ys[11], DlgW - Pad * 2, DescH).WithParent(bgBounds);
            var rewardLblB = ElementBounds.Fixed(Pad, ys[12], 200, Pad).WithParent(bgBounds);

            var slotBounds = new ElementBounds[rewardSlots];
            for (int i = 0; i < rewardSlots; i++)
            {
                // Fills slots row by row. For example, slot 5 with 4 columns lands at column 1,
                // row 1.
                int col = i % slotW;
                int row = i / slotW;
                slotBounds[i] = ElementBounds.Fixed(
                    gridX + col * (slotSz + slotGap),
                    ys[13] + row * (slotSz + slotGap),
                    slotSz, slotSz).WithParent(bgBounds);
            }

            var pubCostB   = ElementBounds.Fixed(Pad, ys[14], DlgW - Pad * 2, 24).WithParent(bgBounds);
            var pubBtnB    = ElementBounds.Fixed(Pad, ys[15], DlgW - Pad * 2, 40).WithParent(bgBounds);

            // Later code finds elements through the string keys given here ("targetDropdown",
            // "demandInput", "expireInput", "cooldownText", "publishBtn" and so on), so any rename
            // has to change both places.
            var composer = capi.Gui.CreateCompo("BountyPostGui", dialogBounds)
                .AddArcanumDialogBackground(bgBounds, withTitleBar: true)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:bounty-post-title"), () => TryClose())
                .BeginChildElements(bgBounds)
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-kind"),
                        CairoFont.WhiteSmallText(), kindLblB)
                    .AddDropDown(allowed, kindNames, Math.Max(0, Array.IndexOf(allowed, _selectedKind)),
                        OnKindChanged, kindDdB, "kindDropdown")
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-search"),
                        CairoFont.WhiteSmallText(), searchLblB)
                    .AddTextInput(searchInB, OnTargetSearchChanged, CairoFont.WhiteDetailText(), "targetSearch")
                    .AddStaticText(LocalizationUtils.GetSafe(playerOnly ? "brinevan:bounty-post-player" : "brinevan:bounty-post-target"),
                        CairoFont.WhiteSmallText(), targetLblB)
                    .AddDropDown(targetVals, targetNames, _selectedTargetIndex,
                        OnTargetChanged, targetDdB, "targetDropdown")
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-demand"),
                        CairoFont.WhiteSmallText(), demandLblB)
                    .AddNumberInput(demandInB, OnDemandChanged, CairoFont.WhiteDetailText(), "demandInput")
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-expire"),
                        CairoFont.WhiteSmallText(), expireLblB);
            // A permanent bounty shows a fixed label instead of an editable number. The toggle
            // button's label and style flip to match.
            if (_isPermanent)
            {
                composer = composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-permanent", "∞"),
                    CairoFont.WhiteDetailText(), expireInB, "expireInput");
            }
            else
            {
                composer = composer.AddNumberInput(expireInB, OnExpireDaysChanged, CairoFont.WhiteDetailText(), "expireInput");
            }
            composer = composer
                    .AddArcanumButton(LocalizationUtils.GetSafe(_isPermanent ? "brinevan:bounty-post-limited" : "brinevan:bounty-post-permanent", _isPermanent ? "Limited" : "∞"),
                        OnTogglePermanent, permanentB,
                        _isPermanent ? ArcanumLib.Gui.Controls.ArcanumButtonStyle.Active : ArcanumLib.Gui.Controls.ArcanumButtonStyle.Default, "permanentBtn")
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-title"),
                        CairoFont.WhiteSmallText(), titleLblB)
                    .AddTextInput(titleInB, OnTitleChanged, CairoFont.WhiteDetailText(), "titleInput")
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-description"),
                        CairoFont.WhiteSmallText(), descLblB)
                    .AddTextArea(descInB, OnDescChanged, CairoFont.WhiteDetailText(), "descInput")
                    .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-post-reward"),
                        CairoFont.WhiteSmallText(), rewardLblB)
                    .AddRichtext(
                        GetCooldownText(),
                        CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center),
                        pubCostB, "cooldownText")
                    .AddArcanumButton(
                        LocalizationUtils.GetSafe("brinevan:bounty-post"), OnPublish,
                        pubBtnB, ArcanumLib.Gui.Controls.ArcanumButtonStyle.Active, "publishBtn")
                .EndChildElements();

            // Slots are added after the child elements. This needs a non-null _escrowInv with at
            // least rewardSlots slots.
            for (int i = 0; i < rewardSlots; i++)
                composer.AddItemSlot(_escrowInv, _escrowInv[i], slotBounds[i], $"escrowSlot{i}");

            SingleComposer = composer.Compose();
            // Writes the stored values back into the rebuilt inputs so a rebuild keeps what the
            // player already entered. Suppression stops OnDemandChanged from reacting to these
            // writes.
            _suppressCallbacks = true;
            try
            {
                var numDem = SingleComposer.GetNumberInput("demandInput");
                if (numDem is not null)
                    numDem.SetValue(_demand.ToString(), true);
                if (playerOnly)
                {
                    numDem?.SetValue("1", true);
                    _demand = 1;
                }

                var numExp = SingleComposer.GetNumberInput("expireInput");
                // Expiry is written truncated to a whole number. For example, 2.5 days shows as
                // "2", while _expireDays itself stays 2.5.
                if (numExp != null) numExp.SetValue(((int)_expireDays).ToString(), true);

                SingleComposer.GetTextInput("titleInput")?.SetValue(_title, false);
                SingleComposer.GetTextArea("descInput")?.SetValue(_description ?? "", false);
                SingleComposer.GetTextInput("targetSearch")?.SetValue(_targetSearch ?? "", false);
                if (SingleComposer.GetElement("publishBtn") is ArcanumLib.Gui.Controls.ArcanumButton pb)
                    pb.Enabled = _canPost;
            }
            finally
            {
                _suppressCallbacks = false;
            }

            // Replaces the constructor's estimate with the full check for the current selection
            // and sets the button state to match.
            UpdateCooldown(0);
        }

        private void OnKindChanged(string code, bool selected)
        {
            // Ignores blank codes and re-selection of the current kind. Otherwise it clears the
            // target, search and demand, because the target list, the label and the amount rule
            // all depend on the kind. The rebuild is followed by TryOpen.
            if (string.IsNullOrWhiteSpace(code) || code == _selectedKind) return;
            _selectedKind       = code;
            _selectedTargetIndex = 0;
            _targetSearch        = "";
            _demand              = 1;
            SingleComposer?.Dispose();
            Compose();
            TryOpen();
        }

        private void OnTargetChanged(string code, bool selected)
        {
            var drop = SingleComposer?.GetDropDown("targetDropdown");
            _selectedTargetIndex = 0;
            // Reads the dropdown's first selected index. Any exception leaves the index at 0.
            try { _selectedTargetIndex = drop?.SelectedIndices?.FirstOrDefault() ?? 0; } catch { }
            UpdateSelectedTargetValue();
            UpdateCooldown(0);
        }

        /// <summary>
        /// Runs every 50 ms. Each keystroke resets the countdown to 0.15 seconds, so the refresh
        /// fires only after about three ticks with no further typing.
        /// </summary>
        private void UpdateSearch(float dt)
        {
            if (!_searchDirty) return;
            _searchAccum -= dt;
            if (_searchAccum > 0) return;
            _searchDirty = false;
            RefreshTargetDropdown();
        }

        /// <summary>
        /// Swaps the dropdown's entries in place without rebuilding the composer. The previous
        /// selection is kept if it is still in the new list, and otherwise the first entry is
        /// selected. The OnTargetChanged call then re-reads the index and updates the status.
        /// </summary>
        private void RefreshTargetDropdown()
        {
            var drop = SingleComposer?.GetDropDown("targetDropdown");
            if (drop == null || _allTargetValues == null) return;

            var (values, names) = GetFilteredTargets();
            if (values.Length == 0)
            {
                var noResultsText = LocalizationUtils.GetSafe("brinevan:bounty-search-no-results", "No results");
                drop.SetList(new[] { "" }, new[] { noResultsText });
                _selectedTargetIndex = 0;
                _selectedTargetValue = "";
            }
            else
            {
                drop.SetList(values, names);
                int newIndex = 0;
                if (!string.IsNullOrWhiteSpace(_selectedTargetValue))
                {
                    int idx = Array.IndexOf(values, _selectedTargetValue);
                    if (idx >= 0) newIndex = idx;
                }
                drop.SetSelectedIndex(newIndex);
                _selectedTargetIndex = newIndex;
                _selectedTargetValue = newIndex < values.Length ? values[newIndex] : "";
                OnTargetChanged(values[newIndex], true);
            }
        }

        private void UpdateSelectedTargetValue()
        {
            // Rebuilds the filtered list in the same order the dropdown shows, so the stored index
            // maps to the right value. An index out of range clears the selection.
            var (values, _) = GetFilteredTargets();
            if (_selectedTargetIndex >= 0 && _selectedTargetIndex < values.Length)
                _selectedTargetValue = values[_selectedTargetIndex];
            else
                _selectedTargetValue = "";
        }

        private void OnDemandChanged(string value)
        {
            if (_suppressCallbacks) return;
            // A failed TryParse sets _demand to 0, which blocks posting and shows the amount
            // error. The value is then written back to the input while suppressed, so the box
            // shows what was stored.
            if (_selectedKind == "kill_player")
                _demand = 1;
            else
                int.TryParse(value, out _demand);
            _suppressCallbacks = true;
            try
            {
                // A return here still runs the finally block but skips the status refresh below.
                if (SingleComposer is null) return;
                SingleComposer.GetNumberInput("demandInput")?.SetValue(_demand.ToString(), true);
            }
            finally
            {
                _suppressCallbacks = false;
            }
            UpdateCooldown(0);
        }

        private void OnExpireDaysChanged(string value)
        {
            if (_isPermanent) return;
            // Unparsable input becomes 1, and the result is clamped to the packet's range. With
            // min 1 and max 7, an input of 10 stores 7; the box is not rewritten. A missing or
            // inverted max collapses the range to min.
            if (!double.TryParse(value, out var d)) d = 1;
            double min = _packet?.ExpireDaysMin ?? 1;
            double max = _packet?.ExpireDaysMax ?? min;
            if (max <= min) max = min;
            _expireDays = Math.Max(min, Math.Min(max, d));
            UpdateCooldown(0);
        }

        /// <summary>
        /// Kept only so Compose can restore the text after a rebuild. OnPublish reads the live
        /// inputs instead.
        /// </summary>
        private void OnTitleChanged(string value) { _title = value ?? ""; }
        private void OnDescChanged(string value) { _description = value ?? ""; }

        /// <summary>
        /// Caches display names for at most the first 40 targets, 5 per 100 ms tick, so a full list
        /// takes 8 ticks. When it finishes and no search is active, the dropdown is refreshed so
        /// resolved names replace raw codes. The listener then unregisters itself, and it also does
        /// so if it is called again after finishing.
        /// </summary>
        private void ResolveTargetNames(float dt)
        {
            if (_allTargetValues == null || _allTargetValues.Length == 0) return;
            int total = Math.Min(_allTargetValues.Length, MaxSearchResults);
            if (_nameResolveIndex >= total)
            {
                if (_nameResolveListenerId != 0)
                {
                    capi.Event.UnregisterGameTickListener(_nameResolveListenerId);
                    _nameResolveListenerId = 0;
                }
                return;
            }
            int userItem = 0;
            while (_nameResolveIndex < total && userItem < 5)
            {
                var code = _allTargetValues[_nameResolveIndex];
                GetTargetName(code, _selectedKind);
                _nameResolveIndex++;
                userItem++;
            }
            if (_nameResolveIndex >= total)
            {
                if (string.IsNullOrWhiteSpace(_targetSearch))
                    RefreshTargetDropdown();
                if (_nameResolveListenerId != 0)
                {
                    capi.Event.UnregisterGameTickListener(_nameResolveListenerId);
                    _nameResolveListenerId = 0;
                }
            }
        }

        private void OnTargetSearchChanged(string value)
        {
            // Only marks a search as pending and restarts the debounce. The actual filtering
            // happens in UpdateSearch.
            _targetSearch = value ?? "";
            _searchDirty = true;
            _searchAccum = _searchDebounce;
        }

        private bool OnTogglePermanent()
        {
            // Turning permanent on sets expiry to 0. Turning it off restores the packet default,
            // or the minimum, or 1. A rebuild is needed because the expiry control changes type.
            _isPermanent = !_isPermanent;
            _expireDays = _isPermanent ? 0 : (_packet?.ExpireDaysDefault > 0 ? _packet.ExpireDaysDefault : _packet?.ExpireDaysMin ?? 1);
            SingleComposer?.Dispose();
            Compose();
            TryOpen();
            return true;
        }
        private bool OnPublish()
        {
            // Always returns true, so the click counts as handled even when nothing is sent.
            if (!_canPost || _publishInFlight) { return true; }
            _publishInFlight = true;
            try
            {
                if (_escrowInv?.InventoryID == null)
                {
                    capi.TriggerIngameError(this, "bounty-error", LocalizationUtils.GetSafe("brinevan:bounty-error-failed"));
                    return true;
                }
    
                string? targetCode = null;
                string? playerName = null;
    
                var drop = SingleComposer?.GetDropDown("targetDropdown");
                // The target comes from the dropdown's live selected value, not from
                // _selectedTargetValue. An empty placeholder stops the publish here.
                var val = drop?.SelectedValue ?? "";
                if (string.IsNullOrWhiteSpace(val))
                {
                    capi.TriggerIngameError(this, "bounty-error", LocalizationUtils.GetSafe("brinevan:bounty-error-target"));
                    return true;
                }
    
                // For "kill_player" the value is a player name and goes into TargetPlayerName.
                // Every other kind sends it as TargetCode.
                if (_selectedKind == "kill_player")
                    playerName = val;
                else
                    targetCode = val;
    
                var title = SingleComposer?.GetTextInput("titleInput")?.GetText();
                var desc  = SingleComposer?.GetTextArea("descInput")?.GetText();
    
                // Amount is sent as 1 for "kill_player" regardless of the stored demand. Expiry is
                // sent as 0 for permanent bounties.
                BountyClientNetwork.Send(capi, new BountySubmitPostMessage
                {
                    InventoryId       = _escrowInv.InventoryID!,
                    Kind              = _selectedKind,
                    TargetCode        = targetCode,
                    Demand            = _selectedKind == "kill_player" ? 1 : _demand,
                    ExpireDays        = _expireDays,
                    Title             = title,
                    Description       = desc,
                    TargetPlayerName  = playerName,
                });
            }
            catch (Exception ex)
            {
                // Any failure while building or sending the message goes both to chat and to the
                // in-game error display.
                capi.ShowChatMessage("[Bounty] publish failed: " + ex.Message);
                capi.TriggerIngameError(this, "bounty-error", LocalizationUtils.GetSafe("brinevan:bounty-error-failed"));
            }
            finally { _publishInFlight = false; }
            return true;
        }

        private (string[] values, string[] names) BuildTargetList(string kind)
        {
            // Picks the packet list for the kind. An unknown kind, or a list the packet lacks,
            // yields no targets. Deduplication keeps the first spelling of each code.
            var targets = kind switch
            {
                "kill_entity"  => _packet?.KillTargets  ?? new List<string>(),
                "kill_player"  => _packet?.PlayerNames  ?? new List<string>(),
                "gather_item"  => _packet?.GatherTargets ?? new List<string>(),
                "break_block"  => _packet?.BlockTargets   ?? new List<string>(),
                _              => new List<string>()
            };
            var distinct = targets.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            _allTargetValues = distinct.ToArray();
            _allTargetNames  = null!;
            _nameResolveIndex = 0;
            // Resolution restarts for the new list. The resolver can be registered here before
            // OnGuiOpened runs, which is why that method checks the id first.
            if (_nameResolveListenerId == 0 && _allTargetValues.Length > 0)
                _nameResolveListenerId = capi.Event.RegisterGameTickListener(ResolveTargetNames, 100);

            if (_allTargetValues.Length == 0)
            {
                _selectedTargetIndex = 0;
                _selectedTargetValue = "";
            }
            else
            {
                // Keeps the old index only if it is still in range. The selected value is then
                // read from the unfiltered list.
                if (_selectedTargetIndex < 0 || _selectedTargetIndex >= _allTargetValues.Length)
                    _selectedTargetIndex = 0;
                _selectedTargetValue = _allTargetValues[_selectedTargetIndex];
            }

            return GetFilteredTargets();
        }

        /// <summary>
        /// With no search text, it returns the first 40 targets in order, using a cached name or
        /// the TargetCode fallback. With search text, it matches packet codes case-insensitively,
        /// then scans the world registries if the search is at least 2 characters, and finally
        /// offers the raw search text itself when nothing matched.
        /// </summary>
        private (string[] values, string[] names) GetFilteredTargets()
        {
            if (string.IsNullOrWhiteSpace(_targetSearch) || _allTargetValues == null)
            {
                if (_allTargetValues == null) return (Array.Empty<string>(), Array.Empty<string>());
                int count = Math.Min(MaxSearchResults, _allTargetValues.Length);
                var vals = new string[count];
                var nms  = new string[count];
                for (int i = 0; i < count; i++)
                {
                    vals[i] = _allTargetValues[i];
                    var cacheKey = $"{_selectedKind}:{_allTargetValues[i]}";
                    // This path reads the cache but does not check the locale, so names appear
                    // only after ResolveTargetNames or GetTargetName has stored them.
                    if (_targetNameCache.TryGetValue(cacheKey, out var cached) && !string.IsNullOrWhiteSpace(cached))
                        nms[i] = cached;
                    else
                        nms[i] = _allTargetValues[i].TargetCode() ?? _allTargetValues[i];
                }
                return (vals, nms);
            }

            var results = new List<(string code, string name)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _allTargetValues.Length; i++)
            {
                var code = _allTargetValues[i] ?? "";
                if (!string.IsNullOrWhiteSpace(code) && code.IndexOf(_targetSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    seen.Add(code);
                    results.Add((code, GetTargetName(code, _selectedKind)));
                }
                // The cap is checked after each candidate, so at most 40 packet matches are kept
                // before the registry scan.
                if (results.Count >= MaxSearchResults) break;
            }

            if (_targetSearch.Length >= MinGlobalSearchLength && results.Count < MaxSearchResults)
                SearchAllCollectibles(_targetSearch, results, seen, MaxSearchResults);

            // Lets a code or player name that appears in no list still be chosen. For example,
            // typing a player name for "kill_player" yields that one entry.
            if (results.Count == 0 && !string.IsNullOrWhiteSpace(_targetSearch) && !seen.Contains(_targetSearch))
            {
                results.Add((_targetSearch, _targetSearch));
            }

            if (results.Count == 0)
                return (Array.Empty<string>(), Array.Empty<string>());

            return (results.Select(r => r.code).ToArray(), results.Select(r => r.name).ToArray());
        }

        /// <summary>
        /// Case-insensitive substring match against either the code or the display name. Blank
        /// values never match.
        /// </summary>
        private static bool MatchesSearch(string code, string name, string search)
        {
            if (!string.IsNullOrWhiteSpace(code) && code.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Adds registry matches for the current kind until the shared results reach max. Codes
        /// already in seen are skipped. "kill_player" has no case here, so player searches never
        /// scan registries.
        /// </summary>
        private void SearchAllCollectibles(string search, List<(string code, string name)> results, HashSet<string> seen, int max)
        {
            if (string.IsNullOrWhiteSpace(search) || search.Length < MinGlobalSearchLength) return;

            switch (_selectedKind)
            {
                case "gather_item":
                    foreach (var item in capi.World.Items)
                    {
                        if (results.Count >= max) break;
                        var code = item.Code?.ToString();
                        if (string.IsNullOrWhiteSpace(code) || seen.Contains(code)) continue;
                        var name = item.GetCollectibleDisplayName(false, capi);
                        if (MatchesSearch(code, name, search))
                        {
                            seen.Add(code);
                            results.Add((code, name));
                        }
                    }
                    break;
                case "break_block":
                    foreach (var block in capi.World.Blocks)
                    {
                        if (results.Count >= max) break;
                        var code = block.Code?.ToString();
                        if (string.IsNullOrWhiteSpace(code) || seen.Contains(code)) continue;
                        var name = block.GetCollectibleDisplayName(false, capi);
                        if (MatchesSearch(code, name, search))
                        {
                            seen.Add(code);
                            results.Add((code, name));
                        }
                    }
                    break;
                case "kill_entity":
                    foreach (var ent in capi.World.EntityTypes)
                    {
                        if (results.Count >= max) break;
                        var code = ent.Code?.ToString();
                        if (string.IsNullOrWhiteSpace(code) || seen.Contains(code)) continue;
                        // Falls back to the code path when no localized mob name exists.
                        var name = MobLocalizationUtils.GetMobDisplayName(ent.Code?.ToString()) ?? ent.Code?.Path;
                        if (MatchesSearch(code, name!, search))
                        {
                            seen.Add(code);
                            results.Add((code, name!));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Resolves in this order: the cache; player names and "tag:" codes as-is; wildcard codes;
        /// an exact registry lookup; then prefix searches; then TargetCode(); then the code itself.
        /// Every outcome is cached under "kind:code".
        /// </summary>
        private string GetTargetName(string? code, string kind)
        {
            // Null or whitespace codes are returned unchanged and never cached.
            if (string.IsNullOrWhiteSpace(code)) return code!;
            EnsureTargetNameCacheLanguage();
            var cacheKey = $"{kind}:{code}";

            if (_targetNameCache.TryGetValue(cacheKey, out var cached)) return cached;

            if (kind == "kill_player")
            {
                _targetNameCache[cacheKey] = code;
                return code;
            }
            if (code.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                _targetNameCache[cacheKey] = code;
                return code;
            }

            string name;
            // For a wildcard such as "game:rock-*", the prefix "game:rock-" is tried as a lang
            // key, then as a prefix in the kind's own registry, then in the items-or-blocks
            // counterpart.
            if (code.EndsWith("*"))
            {
                var prefix = code[..^1];
                name = CollectibleNameResolver.ResolveNameFromLangKey(code, prefix)
                    ?? ResolveTargetNameByPrefix(prefix, kind)
                    ?? ResolveTargetNameByPrefixWithFallback(prefix, kind)
                    ?? prefix.TargetCode() ?? code;
                _targetNameCache[cacheKey] = name;
                return name;
            }

            var loc = AssetLocation.CreateOrNull(code);
            if (loc != null)
            {
                var exactName = GetExactCollectibleName(loc, kind);
                if (!string.IsNullOrWhiteSpace(exactName))
                {
                    _targetNameCache[cacheKey] = exactName;
                    return exactName;
                }
            }

            // Also tries code plus "-" as a prefix. For example, "game:flint" becomes the pattern
            // "game:flint-*", which reaches variant codes when the bare code has no exact entry.
            var pluralLookupValue = code + "-";
            name = CollectibleNameResolver.ResolveNameFromLangKey(code, pluralLookupValue)
                ?? ResolveTargetNameByPrefix(code, kind)
                ?? ResolveTargetNameByPrefix(pluralLookupValue, kind)
                ?? ResolveTargetNameByPrefixWithFallback(code, kind)
                ?? ResolveTargetNameByPrefixWithFallback(pluralLookupValue, kind)
                ?? code.TargetCode() ?? code;
            _targetNameCache[cacheKey] = name;
            return name;
        }

        /// <summary>
        /// Looks the location up in the registry for the kind. "gather_item" also checks blocks,
        /// since a gathered target can be a block. Returns null when nothing matches.
        /// </summary>
        private string? GetExactCollectibleName(AssetLocation loc, string kind)
        {
            switch (kind)
            {
                case "kill_entity":
                    var entityType = capi.World.GetEntityType(loc);
                    if (entityType != null)
                    {
                        var displayName = MobLocalizationUtils.GetMobDisplayName(entityType.Code?.ToString());
                        return displayName ?? entityType.Code?.Path;
                    }
                    break;
                case "gather_item":
                    var item = capi.World.GetItem(loc);
                    if (item != null) return item.GetCollectibleDisplayName(true, capi);
                    var itemBlock = capi.World.GetBlock(loc);
                    if (itemBlock != null) return itemBlock.GetCollectibleDisplayName(true, capi);
                    break;
                case "break_block":
                    var block = capi.World.GetBlock(loc);
                    if (block != null) return block.GetCollectibleDisplayName(true, capi);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Swaps items and blocks so each kind can find names in the other registry. Entity and
        /// player kinds get null.
        /// </summary>
        private string? ResolveTargetNameByPrefixWithFallback(string prefix, string kind)
        {
            if (kind == "break_block")
                return ResolveTargetNameByPrefix(prefix, "gather_item");
            else if (kind == "gather_item")
                return ResolveTargetNameByPrefix(prefix, "break_block");
            return null;
        }

        /// <summary>
        /// Returns the first registry entry, in registry order, whose code matches the prefix as a
        /// wildcard pattern and has a valid display name. A trailing "*" is added when missing.
        /// "gather_item" searches items before blocks.
        /// </summary>
        private string? ResolveTargetNameByPrefix(string prefix, string kind)
        {
            if (string.IsNullOrWhiteSpace(prefix)) return null;
            var pattern = prefix.EndsWith("*", StringComparison.Ordinal) ? prefix : prefix + "*";

            if (kind == "gather_item")
            {
                foreach (var item in capi.World.Items)
                {
                    var code = item.Code?.ToString();
                    if (code?.MatchesPattern(pattern) == true)
                    {
                        var name = item.GetCollectibleDisplayName(true, capi);
                        if (item.IsValidDisplayName(name)) return name;
                    }
                }
                foreach (var block in capi.World.Blocks)
                {
                    var code = block.Code?.ToString();
                    if (code?.MatchesPattern(pattern) == true)
                    {
                        var name = block.GetCollectibleDisplayName(true, capi);
                        if (block.IsValidDisplayName(name)) return name;
                    }
                }
            }
            else if (kind == "break_block")
            {
                foreach (var block in capi.World.Blocks)
                {
                    var code = block.Code?.ToString();
                    if (code?.MatchesPattern(pattern) == true)
                    {
                        var name = block.GetCollectibleDisplayName(true, capi);
                        if (block.IsValidDisplayName(name)) return name;
                    }
                }
            }
            else if (kind == "kill_entity")
            {
                foreach (var ent in capi.World.EntityTypes)
                {
                    var code = ent.Code?.ToString();
                    if (code?.MatchesPattern(pattern) == true)
                    {
                        var mobName = MobLocalizationUtils.GetMobDisplayName(ent.Code?.ToString()) ?? ent.Code?.Path;
                        // A mob name equal to the code path counts as unlocalized and is skipped.
                        if (!string.IsNullOrWhiteSpace(mobName) && !mobName.Equals(ent.Code?.Path, StringComparison.OrdinalIgnoreCase)) return mobName;
                    }
                }
            }
            return null;
        }

        private static void EnsureTargetNameCacheLanguage()
        {
            // A null locale is treated as "en". Any change of locale empties the whole shared
            // cache.
            var lang = Lang.CurrentLocale ?? "en";
            if (!string.Equals(_targetNameCacheLanguage, lang, StringComparison.OrdinalIgnoreCase))
            {
                _targetNameCacheLanguage = lang;
                _targetNameCache.Clear();
            }
        }

        /// <summary>
        /// Checks the same conditions in the same order as CanPost, so the status line explains the
        /// first failing condition. Failures are red and the ready state is green, using rich-text
        /// font tags.
        /// </summary>
        private string GetCooldownText()
        {
            if (_packet == null) return "";
            
            if (_packet.MaxActivePosts > 0 && _packet.ActivePosts >= _packet.MaxActivePosts)
            {
                return "<font color=\"#ff9999\">" + LocalizationUtils.GetSafe("brinevan:bounty-error-max-posts", "Max active contracts reached") + "</font>";
            }
            
            // Uses game-calendar time. With an end day of 100.25 and a current day of 100.1, this
            // gives 3.6 hours left.
            double hoursLeft = (_cooldownEndDays - capi.World.Calendar.TotalDays) * 24;
            if (hoursLeft > 0)
            {
                return LocalizationUtils.GetSafe("brinevan:bounty-post-cooldown", Math.Max(0, hoursLeft));
            }
            
            if (string.IsNullOrWhiteSpace(_selectedTargetValue))
            {
                return "<font color=\"#ff9999\">" + LocalizationUtils.GetSafe("brinevan:bounty-error-no-target", "Select a target") + "</font>";
            }
            
            if (_selectedKind == "kill_player" && _selectedTargetValue.Equals(capi.World?.Player?.PlayerName ?? "", StringComparison.OrdinalIgnoreCase))
            {
                return "<font color=\"#ff9999\">" + LocalizationUtils.GetSafe("brinevan:bounty-error-target-self", "Cannot target yourself") + "</font>";
            }
            
            if (_demand <= 0)
            {
                return "<font color=\"#ff9999\">" + LocalizationUtils.GetSafe("brinevan:bounty-error-demand", "Amount must be greater than 0") + "</font>";
            }
            
            if (!_isPermanent && (_expireDays < _packet.ExpireDaysMin || _expireDays > _packet.ExpireDaysMax))
            {
                return "<font color=\"#ff9999\">" + LocalizationUtils.GetSafe("brinevan:bounty-error-expire", "Invalid expiration") + "</font>";
            }
            
            return "<font color=\"#99ff99\">" + LocalizationUtils.GetSafe("brinevan:bounty-post-ready", "Can be placed") + "</font>";
        }

        /// <summary>
        /// Single source of truth for the publish button. UpdateCooldown copies its result into
        /// _canPost, and OnPublish checks that field.
        /// </summary>
        private bool CanPost()
        {
            if (_packet == null) return false;
            if (_packet.MaxActivePosts > 0 && _packet.ActivePosts >= _packet.MaxActivePosts) return false;
            double hoursLeft = (_cooldownEndDays - capi.World.Calendar.TotalDays) * 24;
            if (hoursLeft > 0) return false;
            
            if (string.IsNullOrWhiteSpace(_selectedTargetValue)) return false;
            if (_selectedKind == "kill_player" && _selectedTargetValue.Equals(capi.World?.Player?.PlayerName ?? "", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            
            if (_demand <= 0) return false;
            
            // Permanent bounties skip the range check because their expiry is 0.
            if (!_isPermanent && (_expireDays < _packet.ExpireDaysMin || _expireDays > _packet.ExpireDaysMax)) return false;
            
            return true;
        }

        /// <summary>
        /// Builds the localization key from the kind code, for example one ending in
        /// "bounty-kind-kill_entity".
        /// </summary>
        private string GetKindName(string kind) =>
            LocalizationUtils.GetSafe($"brinevan:bounty-kind-{kind}");
    }
}
