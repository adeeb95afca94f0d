/*
 * Shows a one-row grid of hammer-mode skill items with a caption naming the preselected or hovered
 * mode. A click passes its index to the select callback only if valid still returns true, and the
 * dialog then closes. Each frame valid is polled, and once it fails a single close is queued on
 * the main thread. Closing queues Dispose on the main thread, and the disposed flag lets Dispose
 * run its body once and stops later frames, clicks and queued closes from acting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

internal sealed class LargeAnvilModeDialog : GuiDialog
{
    private readonly List<SkillItem> modes;
    private readonly Func<bool> valid;
    private readonly Action<int> select;
    private readonly int selected;
    private bool disposed;
    private bool closeQueued;
    internal LargeAnvilModeDialog(
        ICoreClientAPI api, SkillItem?[] modes, int selected, Func<bool> valid, Action<int> select) : base(api)
    {
        // The entries are copied into a list that the grid and both caption lookups index; the !
        // only silences nullability warnings.
        this.modes = new(modes!);
        this.selected = selected;
        this.valid = valid;
        this.select = select;
    }
    /// <summary>
    /// An empty key combination code binds no hotkey that would toggle this dialog.
    /// </summary>
    public override string ToggleKeyCombinationCode => string.Empty;
    public override bool PrefersUngrabbedMouse => true;
    public override bool UnregisterOnClose => true;
    public override void OnGuiOpened()
    {
        // Each cell is one slot plus its padding, so six modes give a row six cells wide, and the
        // caption box sits 5 units below that row.
        double size = GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding;
        ElementBounds grid = ElementBounds.Fixed(0, 0, size * modes.Count, size);
        ElementBounds text = ElementBounds.Fixed(0, size + 5, size * modes.Count, 25);
        SingleComposer = capi.Gui.CreateCompo("gcc-large-anvil-modes", ElementStdBounds.AutosizedMainDialog)
            .AddShadedDialogBG(ElementStdBounds.DialogBackground().WithFixedPadding(GuiStyle.ElementToDialogPadding / 2))
            .BeginChildElements()
            .AddSkillItemGrid(modes, modes.Count, 1, Choose, grid, "modes")
            .AddDynamicText((uint)selected < (uint)modes.Count ? modes[selected].Name : string.Empty, CairoFont.WhiteSmallishText(), text, "name")
            .EndChildElements()
            .Compose(true);
        GuiElementSkillItemGrid element = SingleComposer.GetSkillItemGrid("modes");
        element.selectedIndex = selected;
        // Hovering updates the caption, and any index outside the list, such as a negative one,
        // blanks it.
        element.OnSlotOver = index => SingleComposer.GetDynamicText("name").SetNewText(index >= 0 && index < modes.Count ? modes[index].Name : string.Empty);
        base.OnGuiOpened();
    }
    private void Choose(int index)
    {
        // The guards mean a click after disposal, or after valid turns false, selects nothing but
        // still closes the dialog.
        if (!disposed && index >= 0 && index < modes.Count && valid())
            select(index);
        TryClose();
    }
    public override void OnFinalizeFrame(float dt)
    {
        if (disposed)
            return;
        base.OnFinalizeFrame(dt);
        // closeQueued keeps this check from enqueuing another close each frame while the first one
        // is still waiting to run.
        if (!closeQueued && !valid())
        {
            closeQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                if (!disposed)
                    TryClose();
            }, "gcc-close-anvil-modes");
        }
    }
    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        // Dispose is queued, not run inline, so by the time it runs the dialog is already closed
        // and its IsOpened check skips a second TryClose.
        capi.Event.EnqueueMainThreadTask(Dispose, "gcc-dispose-anvil-modes");
    }
    public override void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        try
        {
            if (IsOpened())
                TryClose();
        }
        finally
        {
            base.Dispose();
        }
    }
}
