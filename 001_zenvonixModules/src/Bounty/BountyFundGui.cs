/*
 * Two client dialogs for bounty fund items. BountyFundGui lays out a grid of slots for a
 * server-named inventory, with a rarity dropdown. Donate sends the inventory id and the chosen
 * rarity. Every close goes through TryClose, whether from the title bar or from OnDonateSucceeded
 * after the server's success result, and each one sends a close-escrow message and clears the
 * static ActiveGui that BountyClientNetwork uses to reach the dialog. BountyFundRetagGui shows one
 * item's name with a rarity dropdown preset to its current tag; Apply sends the old and new tags
 * and then closes, and a Closed callback fires on every close. Both dialogs put an empty value at
 * the head of the rarity list.
 */
#nullable enable
using System;
using System.Collections.Generic;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Controls;
using VsQuest;
using VsQuest.Systems.ProceduralBounty;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Bounty;

/// <summary>
/// The Bounty Office fund console. Holds an inventory the player drops fund
/// items into. The Donate button — or simply closing the GUI — hands the
/// contents to the server.
/// </summary>
public class BountyFundGui : GuiDialog
{
    /// <summary>
    /// Set by the constructor and cleared in TryClose; only one instance is tracked, so
    /// constructing a second dialog replaces the reference.
    /// </summary>
    internal static BountyFundGui? ActiveGui;

    private readonly IInventory _fundInv;
    private readonly string[] _rarityValues;

    /// <summary>
    /// No hotkey toggle: closable only via the Donate button or the title-bar close.
    /// </summary>
    public override string? ToggleKeyCombinationCode => null;

    // "" = let the server detect the item's tag.
    private string _selectedRarity = "";

    public BountyFundGui(ICoreClientAPI capi, IInventory fundInv, IReadOnlyList<string> rarityIds) : base(capi)
    {
        ActiveGui = this;
        _fundInv = fundInv;
        // Index 0 is always the empty value, which matches the dropdown's initial index 0 and the
        // initial _selectedRarity. Blank ids are dropped and a null list leaves only that entry,
        // e.g. ["common", " ", "rare"] → ["", "common", "rare"].
        List<string> values = new List<string> { "" };
        if (rarityIds != null)
            foreach (string id in rarityIds)
                if (!string.IsNullOrWhiteSpace(id)) values.Add(id);
        _rarityValues = values.ToArray();
        Compose();
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // The inventory is opened with the player's inventory manager while the dialog is shown
        // and closed again in OnGuiClosed.
        if (_fundInv != null) capi.World.Player.InventoryManager.OpenInventory(_fundInv);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        if (_fundInv != null) capi.World.Player.InventoryManager.CloseInventory(_fundInv);
    }

    // Clears ActiveGui and asks the server to close the escrow.
    public override bool TryClose()
    {
        // The field is cleared before the message is sent, so a later success result no longer
        // reaches this dialog.
        ActiveGui = null;
        // Sent on every close, including the one after a successful donate, because
        // OnDonateSucceeded also goes through here.
        BountyClientNetwork.Send(capi, new BountyCloseEscrowMessage { InventoryId = _fundInv.InventoryID });
        return base.TryClose();
    }

    /// <summary>Closes the dialog once the server confirms the donation.</summary>
    public void OnDonateSucceeded() => TryClose();

    private void Compose()
    {
        int count = _fundInv.Count;
        // The grid uses at most four columns and rounds the row count up. E.g. 6 slots → cols 4,
        // rows (6+3)/4 = 2, slotsW = 4*56+3*8 = 248, slotsH = 2*56+8 = 120, dialogW = max(340,
        // 296) = 340, dialogH = 340.
        int cols = count <= 4 ? count : 4;
        int rows = (count + cols - 1) / cols;
        double slotsW = cols * 56.0 + (cols - 1) * 8.0;
        double slotsH = rows * 56.0 + (rows - 1) * 8.0;
        double dialogW = Math.Max(340.0, slotsW + 48.0);
        double dialogH = slotsH + 220.0;

        ElementBounds backgroundBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);
        ElementBounds dialogBounds = ElementBounds
            .Fixed(0, 0, dialogW, dialogH).WithParent(backgroundBounds);
        ElementBounds textBounds = ElementBounds
            .Fixed(24, 55, dialogW - 48, 40).WithParent(dialogBounds);
        // The grid is centred horizontally; with the numbers above, (340-248)/2 = 46.
        double slotsX = (dialogW - slotsW) / 2.0;
        double slotsY = 100.0;
        // The rarity row sits 12 px under the grid, while the button is fixed 66 px above the
        // dialog's bottom edge.
        double controlsY = slotsY + slotsH + 12.0;
        ElementBounds rarityLabelBounds = ElementBounds.Fixed(24, controlsY + 8, 90, 26).WithParent(dialogBounds);
        ElementBounds rarityBounds = ElementBounds.Fixed(119, controlsY, dialogW - 48 - 95, 32).WithParent(dialogBounds);
        ElementBounds btnBounds = ElementBounds.Fixed(24, dialogH - 24 - 42, dialogW - 48, 40).WithParent(dialogBounds);

        string[] rarityLabels = new string[_rarityValues.Length];
        for (int i = 0; i < _rarityValues.Length; i++)
        {
            // The empty value gets the "all" label; every other id builds its own localization
            // key.
            rarityLabels[i] = string.IsNullOrEmpty(_rarityValues[i])
                ? LocalizationUtils.GetSafe("brinevan:bounty-rarity-all")
                : LocalizationUtils.GetSafe("brinevan:bounty-rarity-" + _rarityValues[i]);
        }

        GuiComposer composer = capi.Gui.CreateCompo("BountyFundGui", backgroundBounds)
            .AddArcanumDialogBackground(dialogBounds, true, true)
            .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:bounty-fund-title"), () => TryClose())
            .BeginChildElements(dialogBounds)
                .AddRichtext(
                    "<font size=\"14\" color=\"#C9B79C\">"
                    + LocalizationUtils.GetSafe("brinevan:bounty-fund-desc")
                    + "</font>", CairoFont.WhiteSmallText(), textBounds)
                .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-rarity"),
                    CairoFont.WhiteSmallText(), rarityLabelBounds)
                .AddDropDown(_rarityValues, rarityLabels, 0, OnRarityChanged, rarityBounds, "rarityDropdown")
                .AddArcanumButton(LocalizationUtils.GetSafe("brinevan:bounty-donate"), OnDonate, btnBounds,
                    ArcanumButtonStyle.Normal, "donateBtn");

        // Slot i goes to column i % cols and row i / cols on a 64 px pitch (56 plus an 8 gap);
        // e.g. i = 5 with 4 columns → column 1, row 1, at (46+64, 100+64).
        for (int i = 0; i < count; i++)
        {
            int c = i % cols, r = i / cols;
            ElementBounds sb = ElementBounds.Fixed(
                slotsX + c * (56 + 8), slotsY + r * (56 + 8), 56, 56).WithParent(dialogBounds);
            composer.AddItemSlot(_fundInv, _fundInv[i], sb, $"fundSlot{i}");
        }

        SingleComposer = composer.EndChildElements().Compose();
    }

    private void OnRarityChanged(string code, bool selected)
    {
        // Only selection events change the stored value, and a null code becomes "".
        if (selected) _selectedRarity = code ?? "";
    }

    private bool OnDonate()
    {
        // The server gets the inventory id, not the items; Rarity stays "" unless the player
        // picked an entry.
        BountyClientNetwork.Send(capi, new BountyDonateMessage
        {
            InventoryId = _fundInv.InventoryID,
            Rarity = _selectedRarity
        });
        // Closed via OnDonateSucceeded once the server confirms.
        return true;
    }
}

/// <summary>
/// Small rarity-switcher dialog for a bounty-fund item. "Apply" sends
/// <see cref="BountyFundRetagMessage"/>. Closing without applying does nothing.
/// </summary>
public class BountyFundRetagGui : GuiDialog
{
    private readonly string _itemCode;
    private readonly string _currentTag;
    private readonly string[] _rarityValues;
    /// <summary>
    /// It starts at the current tag, so pressing Apply without using the dropdown sends NewTag
    /// equal to CurrentTag.
    /// </summary>
    private string _selectedRarity;

    /// <summary>Fired from OnGuiClosed — covers apply, the title-bar ✖ and Escape.</summary>
    public Action? Closed;

    /// <summary>No hotkey toggle — must only close via Apply or its own close button.</summary>
    public override string? ToggleKeyCombinationCode => null;
    /// <summary>
    /// Base handling runs first, then Closed fires on every close path.
    /// </summary>
    public override void OnGuiClosed() { base.OnGuiClosed(); Closed?.Invoke(); }

    public BountyFundRetagGui(
        ICoreClientAPI capi, string itemCode, string currentTag, IReadOnlyList<string> rarityIds) : base(capi)
    {
        _itemCode = itemCode;
        // A null current tag is treated as "", the same as the head entry.
        _currentTag = currentTag ?? "";
        _selectedRarity = _currentTag;

        List<string> values = new List<string> { "" };
        if (rarityIds != null)
            foreach (string id in rarityIds)
                if (!string.IsNullOrWhiteSpace(id)) values.Add(id);
        _rarityValues = values.ToArray();
        Compose();
    }

    private void Compose()
    {
        double dialogW = 380, dialogH = 210;
        ElementBounds backgroundBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);
        ElementBounds dialogBounds = ElementBounds
            .Fixed(0, 0, dialogW, dialogH).WithParent(backgroundBounds);
        ElementBounds nameBounds = ElementBounds.Fixed(24, 55, dialogW - 48, 44).WithParent(dialogBounds);
        ElementBounds rarityLabelBounds = ElementBounds.Fixed(24, 112, 90, 26).WithParent(dialogBounds);
        ElementBounds rarityBounds = ElementBounds.Fixed(119, 104, dialogW - 48 - 95, 32).WithParent(dialogBounds);
        ElementBounds btnBounds = ElementBounds.Fixed(24, dialogH - 24 - 42, dialogW - 48, 40).WithParent(dialogBounds);

        string[] rarityLabels = new string[_rarityValues.Length];
        int selected = 0;
        for (int i = 0; i < _rarityValues.Length; i++)
        {
            rarityLabels[i] = string.IsNullOrEmpty(_rarityValues[i])
                ? LocalizationUtils.GetSafe("brinevan:bounty-rarity-all")
                : LocalizationUtils.GetSafe("brinevan:bounty-rarity-" + _rarityValues[i]);
            // The entry matching the current tag is preselected, ignoring case. If none matches,
            // index 0 is shown while _selectedRarity still holds the original tag.
            if (string.Equals(_rarityValues[i], _currentTag, StringComparison.OrdinalIgnoreCase)) selected = i;
        }

        // The display name is resolved from the item code, with the mob-name lookup passed in as a
        // delegate.
        string itemName = ArcanumLib.Helpers.CollectibleNameResolver.GetDisplayName(capi, _itemCode, MobLocalizationUtils.GetMobDisplayName);

        SingleComposer = capi.Gui.CreateCompo("BountyFundRetagGui", backgroundBounds)
            .AddArcanumDialogBackground(dialogBounds, true, true)
            .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:bounty-fund-retag-title"), () => TryClose())
            .BeginChildElements(dialogBounds)
                .AddRichtext("<font size=\"14\" color=\"#C9B79C\">" + itemName + "</font>",
                    CairoFont.WhiteSmallText(), nameBounds)
                .AddStaticText(LocalizationUtils.GetSafe("brinevan:bounty-rarity"),
                    CairoFont.WhiteSmallText(), rarityLabelBounds)
                .AddDropDown(_rarityValues, rarityLabels, selected, OnRarityChanged, rarityBounds, "rarityDropdown")
                .AddArcanumButton(LocalizationUtils.GetSafe("brinevan:bounty-fund-retag-apply"), OnApply, btnBounds,
                    ArcanumButtonStyle.Normal, "applyBtn")
            .EndChildElements().Compose();
    }

    private void OnRarityChanged(string code, bool selected)
    {
        if (selected) _selectedRarity = code ?? "";
    }

    private bool OnApply()
    {
        BountyClientNetwork.Send(capi, new BountyFundRetagMessage
        {
            ItemCode = _itemCode,
            CurrentTag = _currentTag,
            NewTag = _selectedRarity
        });
        // Closing right after sending runs OnGuiClosed and so fires Closed; no server reply is
        // awaited.
        TryClose();
        return true;
    }
}
