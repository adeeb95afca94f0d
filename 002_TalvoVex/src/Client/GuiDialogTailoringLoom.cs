/*
 * Opens the loom's inventory on the client, tells the block entity the screen is open, and builds
 * a layout from the block entity's recipe, mode, garment choices and slot contents. A 150 ms tick
 * re-reads the block entity by position and pushes its progress into the existing bar. It asks for
 * a full rebuild only when the layout key differs from the one stored at the end of the last
 * build. The buttons and the garment picker send block entity packets, and the changed state shows
 * up through the next tick. Closing unregisters the tick, closes the inventory and sends the close
 * packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Dialogs;
using ArcanumLib.Gui.Theme;
using TalvoVex.BlockEntities;
using TalvoVex.Tailoring;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace TalvoVex.Client;

/// <summary>
///     The tailoring loom's screen. Draws from the block entity's synced state
///     and only rebuilds the composer when the layout key changes.
/// </summary>
public class GuiDialogTailoringLoom : BrassDialog
{
    /// <summary>
    /// The position is kept instead of the block entity, so every read goes through Be() and sees
    /// the current instance.
    /// </summary>
    private readonly BlockPos _pos;
    /// <summary>
    /// Every slot id used below (pattern, output, material slots) indexes into this inventory,
    /// which is opened in OnGuiOpened and closed in OnGuiClosed.
    /// </summary>
    private readonly InventoryBase _sessionInv;
    /// <summary>
    /// Zero means no listener is registered, which lets OnGuiClosed unregister at most once.
    /// </summary>
    private long _refreshId;
    /// <summary>The progress bar is rebuilt by every recompose — the tick
    /// re-finds it and updates its value.</summary>
    private const string KeyProgress = "progress";
    protected override string PendingLangKey => "talvovex:gui-pending";
    /// <summary>
    /// Set at the end of each BuildComposer, so RefreshTick compares the live state against what
    /// the current layout was built from.
    /// </summary>
    private string _lastKey = "";

    public GuiDialogTailoringLoom(BETailoringLoom be, ICoreClientAPI capi) : base(capi)
    {
        // BlockPos.Copy gives the dialog its own position object, so it does not share the block
        // entity's instance.
        _pos = be.Pos.Copy();
        _sessionInv = be.Inventory;
    }

    /// <summary>
    /// Looked up afresh on each call; callers handle a null result, and RefreshTick closes the
    /// dialog on it.
    /// </summary>
    private BETailoringLoom Be() => FreshBe<BETailoringLoom>(_pos);

    /// <summary>
    /// T reads the gui- keys and Tip reads the tip- keys of the talvovex domain, so call sites pass
    /// only the suffix.
    /// </summary>
    private static string T(string key) => Lang.Get("talvovex:gui-" + key);
    private static string Tip(string key) => Lang.Get("talvovex:tip-" + key);

    public override void OnGuiOpened()
    {
        // The open packet is sent only when the inventory manager returns one; the block entity
        // Open packet follows, and the first layout is built before the tick starts.
        var pkt = capi.World.Player.InventoryManager.OpenInventory(_sessionInv);
        if (pkt != null) capi.Network.SendPacketClient(pkt);
        capi.Network.SendBlockEntityPacket(_pos, (int)EnumBlockEntityPacketId.Open);
        Recompose();
        // The tick discards its argument and runs every 150 ms until OnGuiClosed removes it.
        _refreshId = capi.Event.RegisterGameTickListener(_ => RefreshTick(), 150);
    }

    public override void OnGuiClosed()
    {
        if (_refreshId != 0)
        {
            capi.Event.UnregisterGameTickListener(_refreshId);
            _refreshId = 0;
        }
        // Mirrors OnGuiOpened in reverse order: inventory close and sync first, then the block
        // entity Close packet.
        capi.World.Player.InventoryManager.CloseInventoryAndSync(_sessionInv);
        capi.Network.SendBlockEntityPacket(_pos, (int)EnumBlockEntityPacketId.Close);
        base.OnGuiClosed();
    }

    /// <summary>What decides the layout. Progress is left out; the bar moves
    /// by SetValue inside the tick.</summary>
    private string LayoutKey(BETailoringLoom be) =>
        string.Concat(be?.CurrentRecipe?.Code ?? "-", "|", be?.PatternUsesLeft ?? 0, "|",
            be?.Sewing ?? false, "|", string.Join(",", be?.MissingParts().Select(m => m.count) ?? Enumerable.Empty<int>()), "|", be?.LastDeny,
            "|", be?.Mode ?? 0, "|", _sessionInv[BETailoringLoom.PatternSlotId]?.Itemstack?.Collectible?.Code?.ToString() ?? "-");

    /// <summary>
    /// For example, progress moving from 0.4 to 0.5 only moves the bar, while a changed missing
    /// count or a mode flip changes the key and triggers a rebuild.
    /// </summary>
    private void RefreshTick()
    {
        var be = Be();
        if (be == null) { TryClose(); return; }

        // Null-conditionals cover a composer that is not built yet or a bar that is not found
        // under the key.
        SingleComposer?.GetArcanumProgressBar(KeyProgress)?.SetValue(be.ProgressRatio);

        if (LayoutKey(be) == _lastKey) return;
        RequestRecompose();
    }

    /// <summary>
    /// Everything is placed in fixed coordinates inside a 560-wide content area; bodyY moves the
    /// buttons, bar and status line down when the garment picker is present.
    /// </summary>
    protected override void BuildComposer()
    {
        var be = Be();
        var recipe = be?.CurrentRecipe;
        var compo = capi.Gui.CreateCompo("talvovex-tailoringloom",
            ArcanumGuiTheme.ArcanumConfigDialogBounds());
        ElementBounds content = ElementBounds.Fixed(0, 26, 560, 26);
        ElementBounds slotPattern = ElementBounds.Fixed(24, 74, 56, 58);
        ElementBounds labelPattern = ElementBounds.Fixed(12, 134, 80, 13);
        ElementBounds slotOut = ElementBounds.Fixed(480, 74, 56, 58);
        ElementBounds labelOut = ElementBounds.Fixed(468, 134, 80, 13);
        ElementBounds componentRow = ElementBounds.Fixed(24, 164, 512, 18);
        ElementBounds statsLine = ElementBounds.Fixed(24, 186, 512, 16);
        ElementBounds autoBtn = null, sewBtn = null, progressBar = null, statusText = null, modeBtn = null;
        // Repair mode swaps the labels and button texts, and it suppresses both the chance line
        // and the garment choices.
        bool repairing = be?.Mode == BETailoringLoom.ModeRepair;
        CairoFont outlineLabel = CairoFont.WhiteDetailText().WithFontSize(8).WithOrientation(EnumTextOrientation.Center);

        var c = BeginBrassDialog(compo, T("tailoringloom-title"), out _)
            .AddPlaque(content)
            .AddStaticText(T("tailoringloom-sub"), CairoFont.WhiteDetailText().WithFontSize(9),
                content.FlatCopy().WithFixedOffset(16, 7))
            .AddStaticElement(new GuiElementSlotWell(capi, slotPattern))
            .AddInteractiveElement(new GuiElementFittedSlot(capi, slotPattern, _sessionInv,
                    BETailoringLoom.PatternSlotId, DoSendSlotPacket, null, 0.62), "slotpat")
            .AddTooltip(slotPattern, Tip("tailoringloom-slot-pattern"))
            .AddStaticText(T(repairing ? "tailoringloom-garment" : "tailoringloom-pattern"), outlineLabel, labelPattern)
            .AddStaticElement(new GuiElementSlotWell(capi, slotOut))
            .AddInteractiveElement(new GuiElementFittedSlot(capi, slotOut, _sessionInv,
                    BETailoringLoom.OutputSlotId, DoSendSlotPacket, null, 0.62), "slotout")
            .AddTooltip(slotOut, Tip("tailoringloom-slot-out"))
            .AddStaticText(T("tailoringloom-out"), outlineLabel, labelOut)
            .AddStaticText(InfoLine(be, recipe, repairing), CairoFont.WhiteSmallText(), componentRow)
            ;

        if (recipe != null && !repairing)
        {
            // The chance is the loom's own for the player (his count for this recipe's count key and
            // a tailor's bonus), scaled to a percentage. The uses-left note is added only while the
            // pattern has uses remaining.
            double pct = be.ChanceFor(capi.World.Player) * 100.0;
            string stats = Lang.Get("talvovex:gui-tailoringloom-chance", pct.ToString("0"));
            if (be != null && be.PatternUsesLeft > 0)
                stats += "   ·   " + Lang.Get("talvovex:gui-tailoringloom-uses", be.PatternUsesLeft);
            c.AddStaticText(stats, CairoFont.WhiteDetailText().WithFontSize(9), statsLine);
        }

        // In repair mode the list is empty, so the picker is never added and bodyY stays 258.
        List<TailoringRecipe> choices = repairing ? new() : be?.Choices ?? new();
        double bodyY = 258;   // the row the next section starts at
        if (choices.Count > 0)
        {
            c.AddStaticText(T("tailoringloom-choose"), CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(24, 208, 200, 18))
                .AddTooltip(ElementBounds.Fixed(24, 208, 200, 18), Tip("tailoringloom-choose"));

            const double PickerWidth = 512;
            // The picker's height comes from the number of choices and the fixed width, and the
            // rows below are then placed from that height.
            int pickerH = GuiElementGarmentPicker.HeightFor(choices.Count, PickerWidth);
            // Code, not Output.Code: several garments can share one output.
            var garments = choices
                .Where(ch => ch.OutputStack != null)
                .Select(ch => new GarmentChoice(ch.Code, ch.OutputStack, SlotLabel(ch, choices)))
                .ToList();
            var pickerBounds = ElementBounds.Fixed(24, 228, PickerWidth, pickerH);
            c.AddInteractiveElement(
                new GuiElementGarmentPicker(capi, pickerBounds, garments, recipe?.Code, code => OnSelect(code)),
                "garments");
            // With a picker height of 120 the body starts at 228 + 120 + 16 = 364, leaving a
            // 16-pixel gap under the picker.
            bodyY = 228 + pickerH + 16;
        }

        modeBtn     = ElementBounds.Fixed(170, bodyY, 220, 30);
        autoBtn     = ElementBounds.Fixed(24, bodyY + 50, 160, 34);
        sewBtn      = ElementBounds.Fixed(346, bodyY + 46, 190, 44);
        progressBar = ElementBounds.Fixed(24, bodyY + 106, 512, 16);
        statusText  = ElementBounds.Fixed(24, bodyY + 128, 512, 14);

        // The material row is centred: with 3 components, rowWidth is 186 and rowStartX is (560 -
        // 186) / 2 = 187. Slots are 56 wide on a 62 step. Components beyond MaterialSlotCount get
        // no slot.
        int n         = recipe?.Components.Length ?? 0;
        int rowWidth  = n * 62;
        int rowStartX = (560 - rowWidth) / 2;
        for (int i = 0; i < n && i < BETailoringLoom.MaterialSlotCount; i++)
        {
            var comp = recipe!.Components[i];
            var bound = ElementBounds.Fixed(rowStartX + i * 62, 74, 56, 58);
            c.AddStaticElement(new GuiElementSlotWell(capi, bound))
                .AddInteractiveElement(new GuiElementFittedSlot(capi, bound, _sessionInv,
                        BETailoringLoom.FirstMaterialSlot + i, DoSendSlotPacket,
                        comp.Ingredient.ResolvedItemStack, 0.62),
                    $"slot{i}");
            // A tooltip with the name and required quantity is added only when the ingredient
            // resolved to a stack.
            if (comp.Ingredient.ResolvedItemStack != null)
                c.AddTooltip(bound, $"{comp.Ingredient.ResolvedItemStack.GetName()} ×{comp.Quantity}");
        }

        string status = StatusLine(be, recipe);
        c.AddArcanumButton(T(repairing ? "tailoringloom-mode-repair" : "tailoringloom-mode-sew"),
                OnToggleMode, modeBtn, key: "mode")
            .AddTooltip(modeBtn, Tip("tailoringloom-mode"))
            .AddArcanumButton(T("tailoringloom-autofill"), OnAutoFill, autoBtn, key: "autofill")
            .AddTooltip(autoBtn, Tip("tailoringloom-autofill"))
            .AddArcanumButton(T(repairing ? "tailoringloom-repair" : "tailoringloom-sew"),
                () => OnSew(), sewBtn, ArcanumButtonStyle.Sacred, "sew")
            .AddArcanumProgressBar(progressBar, be?.ProgressRatio ?? 0, KeyProgress)
            .AddStaticText(status, CairoFont.WhiteDetailText().WithFontSize(9), statusText);

        SingleComposer = c.EndChildElements().Compose(true);
        // The key is stored after composing, so the next tick measures changes against this exact
        // build.
        _lastKey = LayoutKey(be);
    }

    /// <summary>
    /// In sew mode this shows the output name or a prompt to pick a pattern. In repair mode it
    /// shows the garment in the pattern slot and its wear as a truncated percentage, so a damage of
    /// 0.375 shows 37.
    /// </summary>
    private string InfoLine(BETailoringLoom be, TailoringRecipe recipe, bool repair)
    {
        if (!repair) return recipe?.OutputStack?.GetName() ?? T("tailoringloom-pickpattern");
        ItemStack worn = _sessionInv[BETailoringLoom.PatternSlotId]?.Itemstack;
        if (worn == null) return T("tailoringloom-pickgarment");
        return Lang.Get("talvovex:gui-tailoringloom-wear",
            worn.GetName(), (int)(TailoringRepair.Damage(worn) * 100f));
    }

    /// <summary>
    /// Checked in priority order: a denial reason, then work in progress, then no recipe, then
    /// missing materials, then ready. A denial hides every other state.
    /// </summary>
    private string StatusLine(BETailoringLoom be, TailoringRecipe recipe)
    {
        if (be == null) return "";
        if (be.LastDeny.Length > 0) return T("tailoring-deny-" + be.LastDeny);
        if (be.Sewing) return T(be.Mode == BETailoringLoom.ModeRepair ? "tailoringloom-working-repair" : "tailoringloom-working");
        // In repair mode with no recipe, an empty slot asks for a garment, while an occupied slot
        // shows the nowear denial text.
        if (recipe == null) return be.Mode == BETailoringLoom.ModeRepair
            ? (_sessionInv[BETailoringLoom.PatternSlotId]?.Itemstack == null ? T("tailoringloom-pickgarment") : T("tailoring-deny-nowear"))
            : T("tailoringloom-pickpattern");
        var missing = be.MissingParts();
        if (missing.Count > 0)
        {
            // At most three missing entries are listed; with five missing, three are shown
            // followed by " …".
            string list = string.Join(", ", missing.Take(3)
                .Select(m => $"{m.Item1.GetName()} ×{m.Item2}"));
            if (missing.Count > 3) list += " …";
            return Lang.Get("talvovex:gui-tailoringloom-missing", list);
        }
        return T(be.Mode == BETailoringLoom.ModeRepair ? "tailoringloom-ready-repair" : "tailoringloom-ready");
    }

    /// <summary>"Body 2", "Sleeves 2" — only when the category offers a choice.</summary>
    private static string SlotLabel(TailoringRecipe r, List<TailoringRecipe> all)
    {
        // A recipe's number is its position among the choices of the same category plus one. For
        // choices [body A, sleeves, body B], body B gets "2" and sleeves gets no number.
        string cat = Cat(r);
        string label = Lang.Get("talvovex:gui-tailoring-slot-" + cat);
        int same = all.Count(x => Cat(x) == cat);
        if (same > 1) label += " " + (all.Where(x => Cat(x) == cat).ToList().IndexOf(r) + 1);
        return label;
    }

    private bool OnSelect(string code)
    {
        // The recipe code is serialized as the packet payload; the picker's highlight follows once
        // the block entity's CurrentRecipe changes and the key triggers a rebuild.
        capi.Network.SendBlockEntityPacket(_pos, BETailoringLoom.PacketSelect, SerializerUtil.Serialize(code));
        return true;
    }

    private bool OnAutoFill()
    {
        capi.Network.SendBlockEntityPacket(_pos, BETailoringLoom.PacketAutoFill);
        return true;
    }

    /// <summary>
    /// Ignored while sewing or when the block entity is gone; otherwise it requests the opposite of
    /// the current mode, and the layout switches when the tick sees the new Mode.
    /// </summary>
    private bool OnToggleMode()
    {
        var be = Be();
        if (be == null || be.Sewing) return true;
        capi.Network.SendBlockEntityPacket(_pos, BETailoringLoom.PacketSetMode,
            SerializerUtil.Serialize(be.Mode == BETailoringLoom.ModeRepair ? BETailoringLoom.ModeSew : BETailoringLoom.ModeRepair));
        return true;
    }

    private bool OnSew()
    {
        // The click sends only the request; the resulting Sewing state, progress or denial reaches
        // the screen through RefreshTick.
        capi.Network.SendBlockEntityPacket(_pos, BETailoringLoom.PacketSew);
        return true;
    }

    /// <summary>Internal-Y coordinates, to match what the server side (the container) sees.</summary>
    private void DoSendSlotPacket(object packet) =>
        capi.Network.SendBlockEntityPacket(_pos.X, _pos.InternalY, _pos.Z, packet);

    /// <summary>The clothescategory the equip slots file it under.</summary>
    internal static string Cat(TailoringRecipe x) =>
        x.OutputStack?.Collectible?.Attributes?["clothescategory"].AsString() ?? "";
}
