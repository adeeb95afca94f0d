/*
 * Shows a broker dialog where the player picks a trade arena region from a server-supplied list
 * and either bids on a free region or extends a rented one. UpdateSnapshot filters and sorts the
 * snapshot's regions for the current mode into parallel arrays, which the previous/next buttons
 * step through. Compose rebuilds the whole composer on opening and on every mode change. It saves
 * typed numbers first and afterwards restores them and the last snapshot. Bid and Extend send the
 * selected region code and the entered number through the network system. A tick listener closes
 * the dialog once the player moves away from where it opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace TradeArena
{
    public class GuiDialogTradeArena : GuiDialogGeneric
    {
        /// <summary>
        /// The mode decides which controls Compose builds and which regions UpdateSnapshot keeps:
        /// unrented ones for bidding, rented ones for extending.
        /// </summary>
        private enum ActionMode
        {
            AuctionBid,
            Extend
        }

        /// <summary>
        /// CheckAutoClose compares squared distances, so the limit is a sphere of this radius
        /// around the opening position.
        /// </summary>
        private const float AutoCloseDistanceBlocks = 8f;
        private const string KeyRegionDisplay = "regionDisplay";
        private const string KeyBid = "bid";
        private const string KeyBidLeader = "bidLeader";
        private const string KeyYears = "years";

        private readonly TradeArenaNetworkSystem system;
        private readonly double openX;
        private readonly double openY;
        private readonly double openZ;
        private long tickListenerId;

        /// <summary>
        /// Kept so Compose can refill the list after a rebuild without a new server request; it
        /// stays null until the first snapshot arrives.
        /// </summary>
        private TradeArenaSnapshotResponseMessage lastSnapshot;
        /// <summary>
        /// regionCodes, regionNames and regionLeaderNames are parallel arrays in the same order,
        /// rebuilt together by UpdateSnapshot. The codes are sent to the server; the names are only
        /// displayed.
        /// </summary>
        private string[] regionCodes = Array.Empty<string>();
        private string[] regionNames = Array.Empty<string>();
        private string[] regionLeaderNames = Array.Empty<string>();
        private int selectedRegionIndex = -1;
        private ActionMode currentMode = ActionMode.AuctionBid;
        /// <summary>
        /// Remembered across rebuilds, because Compose discards the number inputs and recreates
        /// them.
        /// </summary>
        private int lastBidValue = 0;
        private int lastYearsValue = 1;

        /// <summary>
        /// The open position comes from the server's open message; with a null message it falls
        /// back to 0,0,0.
        /// </summary>
        public GuiDialogTradeArena(ICoreClientAPI capi, TradeArenaNetworkSystem system, TradeArenaOpenGuiMessage openMsg)
            : base(Lang.Get("tradearena:tradingwindow-arena-broker"), capi)
        {
            this.system = system;
            this.openX = openMsg?.X ?? 0;
            this.openY = openMsg?.Y ?? 0;
            this.openZ = openMsg?.Z ?? 0;
        }

        /// <summary>
        /// The listener id doubles as a flag: it stays non-zero while registered, so reopening the
        /// dialog does not add a second 100 ms listener.
        /// </summary>
        public override void OnGuiOpened()
        {
            Compose();

            if (tickListenerId == 0 && capi?.World != null)
            {
                tickListenerId = capi.World.RegisterGameTickListener(_ => CheckAutoClose(), 100);
            }
        }

        /// <summary>
        /// Unregistering here stops CheckAutoClose from firing after the dialog is gone. Resetting
        /// the id lets a later OnGuiOpened register again.
        /// </summary>
        public override void Dispose()
        {
            if (tickListenerId != 0 && capi?.World != null)
            {
                capi.World.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            base.Dispose();
        }

        /// <summary>
        /// Runs every 100 ms while registered but returns at once while the dialog is closed.
        /// Example: opened at (0,0,0) with the player at (6,0,6) gives 36+0+36 = 72 &gt; 64, so the
        /// dialog closes. At (5,0,5) it gives 50 and stays open.
        /// </summary>
        private void CheckAutoClose()
        {
            if (!IsOpened()) return;

            var player = capi?.World?.Player?.Entity?.Pos;
            if (player == null) return;

            double dx = player.X - openX;
            double dy = player.Y - openY;
            double dz = player.Z - openZ;

            double maxDist = AutoCloseDistanceBlocks;
            if (dx * dx + dy * dy + dz * dz > maxDist * maxDist)
            {
                TryClose();
            }
        }

        /// <summary>
        /// Builds the dialog from scratch for the current mode: the mode button row, the region
        /// selector, that mode's inputs, then Close, Bid or Extend, and Refresh in one row.
        /// </summary>
        private void Compose()
        {
            // Must run before ClearComposers, because afterwards the old number inputs and their
            // values are gone.
            CaptureInputs();
            ClearComposers();

            var dialogBounds = ElementBounds
                .Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            dialogBounds.BothSizing = ElementSizing.FitToChildren;

            var bgBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle)
                .WithFixedAlignmentOffset(-20, 0);

            var titleBounds = ElementBounds.Fixed(0, 30, 420, 30);
            var controlBounds = titleBounds.FlatCopy();

            dialogBounds.WithChildren(titleBounds);

            SingleComposer =
                capi.Gui.CreateCompo("tradearena-gui", bgBounds)
                    .AddShadedDialogBG(dialogBounds)
                    .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                    .BeginChildElements(dialogBounds);

            ElementBounds modeButtonRow = controlBounds.WithFixedSize(420, 30);
            ElementBounds auctionBtn = modeButtonRow.FlatCopy().WithFixedSize(205, 30);
            ElementBounds extendBtn = modeButtonRow.FlatCopy().WithFixedOffset(215, 0).WithFixedSize(205, 30);

            SingleComposer
                .AddSmallButton(GetModeButtonLabel(ActionMode.AuctionBid), () => { SetMode(ActionMode.AuctionBid); return true; }, auctionBtn)
                .AddSmallButton(GetModeButtonLabel(ActionMode.Extend), () => { SetMode(ActionMode.Extend); return true; }, extendBtn);

            controlBounds = modeButtonRow.BelowCopy(0, 10);

            SingleComposer.AddStaticText(Lang.Get("tradearena:tradearena-region"), CairoFont.WhiteDetailText(), controlBounds);

            var regionControlsRow = controlBounds.BelowCopy(0, 0).WithFixedSize(420, 30);
            var prevButtonBounds = regionControlsRow.FlatCopy().WithFixedSize(30, regionControlsRow.fixedHeight);
            var nextButtonBounds = regionControlsRow.FlatCopy().WithFixedOffset(regionControlsRow.fixedWidth - 30, 0).WithFixedSize(30, regionControlsRow.fixedHeight);
            var displayBounds = regionControlsRow.FlatCopy().WithFixedOffset(34, 0).WithFixedSize(regionControlsRow.fixedWidth - 68, regionControlsRow.fixedHeight);

            SingleComposer
                .AddSmallButton(Lang.Get("tradearena:btn-prev"), OnPrevRegion, prevButtonBounds)
                .AddTextInput(displayBounds, null, CairoFont.WhiteDetailText(), KeyRegionDisplay)
                .AddSmallButton(Lang.Get("tradearena:btn-next"), OnNextRegion, nextButtonBounds);

            controlBounds = regionControlsRow;

            // Only bid mode creates the bid and leader inputs. The null checks after composing
            // cover whichever inputs the current mode did not create.
            if (currentMode == ActionMode.AuctionBid)
            {
                var row1 = controlBounds.BelowCopy(0, 10).WithFixedSize(420, 30);
                var row2 = row1.BelowCopy(0, 0).WithFixedSize(420, 30);
                var bidLabelBounds = row1.FlatCopy().WithFixedSize(120, 30);
                var bidInputBounds = row1.FlatCopy().WithFixedOffset(130, 0).WithFixedSize(row1.fixedWidth - 130, 30);
                var leaderLabelBounds = row2.FlatCopy().WithFixedSize(120, 30);
                var leaderInputBounds = row2.FlatCopy().WithFixedOffset(130, 0).WithFixedSize(row2.fixedWidth - 130, 30);

                SingleComposer
                    .AddStaticText(Lang.Get("tradearena:tradearena-bid-rustygears"), CairoFont.WhiteDetailText(), bidLabelBounds)
                    .AddStaticText(Lang.Get("tradearena:tradearena-bid-last"), CairoFont.WhiteDetailText(), bidInputBounds)
                    .AddNumberInput(leaderLabelBounds, null, CairoFont.WhiteDetailText(), KeyBid)
                    .AddTextInput(leaderInputBounds, null, CairoFont.WhiteDetailText(), KeyBidLeader);

                controlBounds = row2;
            }
            else
            {
                SingleComposer.AddStaticText(Lang.Get("tradearena:tradearena-years"), CairoFont.WhiteDetailText(), controlBounds = controlBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
                SingleComposer.AddNumberInput(controlBounds = controlBounds.BelowCopy(0, 0).WithFixedSize(120, 30), null, CairoFont.WhiteDetailText(), KeyYears);
            }

            var actionBounds = controlBounds.BelowCopy(0, 10).WithFixedSize(420, 30);
            var secondActionBounds = actionBounds.FlatCopy().WithFixedSize(130, 30);
            var actionButtonBounds = actionBounds.FlatCopy().WithFixedOffset(145, 0).WithFixedSize(130, 30);
            var refreshButtonBounds = actionBounds.FlatCopy().WithFixedOffset(290, 0).WithFixedSize(130, 30);

            if (currentMode == ActionMode.AuctionBid)
            {
                SingleComposer.AddSmallButton(Lang.Get("tradearena:tradearena-btn-bid"), OnBid, actionButtonBounds);
            }
            else
            {
                SingleComposer.AddSmallButton(Lang.Get("tradearena:tradearena-btn-extend"), OnExtend, actionButtonBounds);
            }

            SingleComposer
                .AddSmallButton(Lang.Get("tradearena:tradearena-btn-close"), OnClose, secondActionBounds)
                .AddSmallButton(Lang.Get("tradearena:tradearena-btn-refresh"), OnRefresh, refreshButtonBounds)
                .EndChildElements()
                .Compose(true);

            // Restores the values saved by CaptureInputs, since the inputs were just created
            // empty.
            var bidInput = SingleComposer.GetNumberInput(KeyBid);
            if (bidInput != null)
            {
                bidInput.SetValue(lastBidValue);
            }

            var yearsInput = SingleComposer.GetNumberInput(KeyYears);
            if (yearsInput != null)
            {
                yearsInput.SetValue(lastYearsValue);
            }

            // Region name and leader are shown in text inputs that are disabled so the player
            // cannot edit them. Only SelectRegionIndex and UpdateSnapshot fill them.
            var regionDisplay = SingleComposer.GetTextInput(KeyRegionDisplay);
            if (regionDisplay != null)
                regionDisplay.Enabled = false;

            var bidLeaderInput = SingleComposer.GetTextInput(KeyBidLeader);
            if (bidLeaderInput != null)
                bidLeaderInput.Enabled = false;

            UpdateSnapshot(lastSnapshot);
        }

        /// <summary>
        /// Steps backwards with wrap-around. Example with 3 regions: index 0 becomes -1 and wraps
        /// to 2. An unset index (-1) is first treated as 0, so it also lands on the last region.
        /// </summary>
        private bool OnPrevRegion()
        {
            if (regionCodes == null || regionCodes.Length == 0) return true;
            if (selectedRegionIndex < 0) selectedRegionIndex = 0;

            selectedRegionIndex--;
            if (selectedRegionIndex < 0) selectedRegionIndex = regionCodes.Length - 1;

            SelectRegionIndex(selectedRegionIndex);
            return true;
        }

        /// <summary>
        /// Steps forward with wrap-around. With 3 regions, index 2 becomes 3 and wraps to 0. An
        /// unset index is treated as 0 and lands on 1.
        /// </summary>
        private bool OnNextRegion()
        {
            if (regionCodes == null || regionCodes.Length == 0) return true;
            if (selectedRegionIndex < 0) selectedRegionIndex = 0;

            selectedRegionIndex++;
            if (selectedRegionIndex >= regionCodes.Length) selectedRegionIndex = 0;

            SelectRegionIndex(selectedRegionIndex);
            return true;
        }

        /// <summary>
        /// Out-of-range indexes are ignored and leave the selection unchanged. The display shows
        /// the formatted name, or the raw code if the names array is shorter. The leader field
        /// shows the top bidder or stays empty.
        /// </summary>
        private void SelectRegionIndex(int index)
        {
            if (regionCodes == null || regionNames == null) return;
            if (index < 0 || index >= regionCodes.Length) return;

            selectedRegionIndex = index;

            var displayInput = SingleComposer?.GetTextInput(KeyRegionDisplay);
            if (displayInput != null)
            {
                string text = (index >= 0 && index < regionNames.Length) ? regionNames[index] : regionCodes[index];
                displayInput.SetValue(text ?? "", true);
            }

            var leaderInput = SingleComposer?.GetTextInput(KeyBidLeader);
            if (leaderInput != null)
            {
                string leader = (index >= 0 && index < regionLeaderNames.Length) ? regionLeaderNames[index] : string.Empty;
                leaderInput.SetValue(leader ?? "", true);
            }
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        private bool OnClose()
        {
            TryClose();
            return true;
        }

        /// <summary>
        /// Only asks for a new snapshot; the list changes once the new snapshot is passed to
        /// UpdateSnapshot.
        /// </summary>
        private bool OnRefresh()
        {
            system?.RequestSnapshot();
            return true;
        }

        /// <summary>
        /// The number input's value is cast to int, so 12.9 becomes 12. Nothing is sent without a
        /// region or with a bid of zero or less.
        /// </summary>
        private bool OnBid()
        {
            CaptureInputs();
            string region = GetSelectedRegion();
            int bid = (int)SingleComposer.GetNumberInput(KeyBid).GetValue();
            if (string.IsNullOrWhiteSpace(region) || bid <= 0) return true;
            system?.SendAction(EnumTradeArenaAction.Bid, region, bid);
            return true;
        }

        private bool OnExtend()
        {
            CaptureInputs();
            string region = GetSelectedRegion();
            int years = (int)SingleComposer.GetNumberInput(KeyYears).GetValue();
            if (string.IsNullOrWhiteSpace(region) || years <= 0) return true;
            system?.SendAction(EnumTradeArenaAction.Extend, region, years);
            return true;
        }

        /// <summary>
        /// Falls back to the first region when the index is unset or out of range, so an action
        /// targets region 0 rather than nothing.
        /// </summary>
        private string GetSelectedRegion()
        {
            if (regionCodes == null || regionCodes.Length == 0) return null;
            int idx = selectedRegionIndex;
            if (idx < 0 || idx >= regionCodes.Length) idx = 0;
            return regionCodes[idx];
        }

        /// <summary>
        /// A mode change needs a full rebuild because each mode has different controls. Choosing
        /// the current mode again does nothing.
        /// </summary>
        private void SetMode(ActionMode mode)
        {
            if (currentMode == mode) return;
            CaptureInputs();
            currentMode = mode;
            Compose();
        }

        /// <summary>
        /// The active mode's label is wrapped in brackets, so a label X shows as "[X]" while that
        /// mode is selected.
        /// </summary>
        private string GetModeButtonLabel(ActionMode mode)
        {
            string key = mode switch
            {
                ActionMode.AuctionBid => "tradearena:tradearena-mode-auction",
                ActionMode.Extend => "tradearena:tradearena-mode-extend",
                _ => ""
            };

            string label = Lang.Get(key);
            return currentMode == mode ? "[" + label + "]" : label;
        }

        /// <summary>
        /// Saves whichever number inputs exist. A value whose input is absent in the current mode
        /// keeps its earlier value.
        /// </summary>
        private void CaptureInputs()
        {
            if (SingleComposer == null) return;

            var bidInput = SingleComposer.GetNumberInput(KeyBid);
            if (bidInput != null)
            {
                lastBidValue = (int)bidInput.GetValue();
            }

            var yearsInput = SingleComposer.GetNumberInput(KeyYears);
            if (yearsInput != null)
            {
                lastYearsValue = (int)yearsInput.GetValue();
            }
        }

        /// <summary>
        /// Stores the snapshot even when nothing is composed yet, so Compose can apply it later.
        /// Regions without a name are dropped, and the rest are sorted by name and filtered by
        /// mode; for example, a rented region appears only in extend mode. The previous index is
        /// kept if it is still in range, otherwise the first region is selected. An empty result
        /// clears both displays.
        /// </summary>
        public void UpdateSnapshot(TradeArenaSnapshotResponseMessage snapshot)
        {
            lastSnapshot = snapshot;
            if (SingleComposer == null) return;

            var allRegions = snapshot?.Regions ?? new List<TradeArenaRegionStatusDto>();
            var orderedRegions = allRegions
                .Where(r => !string.IsNullOrWhiteSpace(r.RegionName))
                .OrderBy(r => r.RegionName)
                .ToList();

            if (currentMode == ActionMode.Extend)
            {
                orderedRegions = orderedRegions.Where(r => r.Rented).ToList();
            }
            else if (currentMode == ActionMode.AuctionBid)
            {
                orderedRegions = orderedRegions.Where(r => !r.Rented).ToList();
            }

            regionCodes = orderedRegions
                .Select(r => r.RegionName)
                .ToArray();

            regionNames = orderedRegions
                .Select(r => BuildDisplayName(r))
                .ToArray();

            regionLeaderNames = orderedRegions
                .Select(r => BuildLeaderName(r))
                .ToArray();

            if (regionCodes.Length == 0)
            {
                selectedRegionIndex = -1;
                var displayInput = SingleComposer.GetTextInput(KeyRegionDisplay);
                if (displayInput != null) displayInput.SetValue("", true);
                var leaderInput = SingleComposer.GetTextInput(KeyBidLeader);
                if (leaderInput != null) leaderInput.SetValue("", true);
            }
            else
            {
                int idx = selectedRegionIndex;
                if (idx < 0 || idx >= regionCodes.Length) idx = 0;
                SelectRegionIndex(idx);
            }
        }

        /// <summary>
        /// Auction state takes priority over rented state. Remaining days are clamped at zero and
        /// rounded up, so 2.3 days shows as 3 and -0.5 as 0.
        /// </summary>
        private static string BuildDisplayName(TradeArenaRegionStatusDto r)
        {
            if (r == null) return "";

            if (r.AuctionActive)
            {
                int days = (int)Math.Ceiling(Math.Max(0, r.AuctionDaysLeft));
                return Lang.Get("tradearena:region-status-auction", r.RegionName, r.TopBidRustyGears, days);
            }

            if (r.Rented)
            {
                int days = (int)Math.Ceiling(Math.Max(0, r.RentDaysLeft));
                return Lang.Get("tradearena:region-status-rented", r.RegionName, days, r.PaidYears);
            }

            return Lang.Get("tradearena:region-status-free", r.RegionName, r.StartPriceRustyGears);
        }

        /// <summary>
        /// A leader is shown only when a bid above zero exists. The player name is preferred, with
        /// the player uid as fallback.
        /// </summary>
        private static string BuildLeaderName(TradeArenaRegionStatusDto r)
        {
            if (r == null) return "";
            if (r.TopBidRustyGears <= 0) return "";
            if (!string.IsNullOrWhiteSpace(r.TopBidPlayerName)) return r.TopBidPlayerName;
            if (!string.IsNullOrWhiteSpace(r.TopBidPlayerUid)) return r.TopBidPlayerUid;
            return "";
        }
    }
}
