using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// The planner's construction menu: a ring of the construction profiles the planner offers, held
/// open by the tool-mode key. Pointing at a sector selects its profile; releasing the key, or a click on
/// the sector, chooses it.
/// Closing without a selection reports null.
/// </summary>
internal sealed class GuiDialogConstructionRadial : GuiDialog
{
    private readonly ItemSlot slot;
    private readonly int keyCode;
    private readonly Action<string?> chosen;
    private readonly List<string> codes;
    private int selected = -1;
    private bool reported;

    internal GuiDialogConstructionRadial(ICoreClientAPI api, ItemSlot slot, int keyCode, Action<string?> chosen,
        bool mediumLoops, bool largeSingles) : base(api)
    {
        this.slot = slot;
        this.keyCode = keyCode;
        this.chosen = chosen;
        IEnumerable<string> offered = ConstructionProfiles.Planner.Keys.Concat(ConstructionUtilities.Profiles.Keys);
        if (mediumLoops) offered = offered.Concat(MediumLoopConstructionProfiles.ByCode.Keys);
        if (largeSingles) offered = offered.Concat(LargeSingleConstructionAssembly.Profiles.Values.Select(p => p.Code)).Append("large-single-control");
        offered = offered.Concat(CabinConstructionProfiles.ByCode.Keys);
        codes = offered.Distinct(StringComparer.Ordinal).Where(code => ConstructionProfiles.TryPlanner(code, out _)).ToList();
    }

    public override string ToggleKeyCombinationCode => string.Empty;
    public override bool PrefersUngrabbedMouse => true;
    public override bool UnregisterOnClose => true;

    internal IReadOnlyList<string> Codes => codes;
    internal string? Selected => selected >= 0 && selected < codes.Count ? codes[selected] : null;

    public override bool TryOpen()
    {
        // An empty menu has nothing to offer and does not open.
        return codes.Count > 0 && slot.Itemstack is not null && base.TryOpen();
    }

    public override void OnMouseMove(MouseEvent args)
    {
        // The sector under the pointer, counted clockwise from straight up around the screen's
        // centre; the pointer near the centre selects nothing.
        double dx = args.X - capi.Render.FrameWidth / 2.0, dy = args.Y - capi.Render.FrameHeight / 2.0;
        if (dx * dx + dy * dy < 30 * 30) { selected = -1; return; }
        double angle = Math.Atan2(dx, -dy);
        if (angle < 0) angle += GameMath.TWOPI;
        selected = Math.Min(codes.Count - 1, (int)(angle / (GameMath.TWOPI / codes.Count)));
    }

    public override void OnMouseWheel(MouseWheelEventArgs args)
    {
        if (codes.Count == 0) return;
        selected = ((selected < 0 ? 0 : selected) + (args.delta > 0 ? codes.Count - 1 : 1)) % codes.Count;
        args.SetHandled(true);
    }

    /// <summary>A click chooses the sector under the pointer and closes the menu, as releasing the key does.</summary>
    public override void OnMouseUp(MouseEvent args)
    {
        OnMouseMove(args);
        if (Selected is null) return;
        args.Handled = true;
        Report(Selected);
        TryClose();
    }

    /// <summary>Releasing the menu's key chooses the selected profile and closes the menu.</summary>
    internal bool Release(int releasedKey)
    {
        if (releasedKey != keyCode || !IsOpened()) return false;
        Report(Selected);
        TryClose();
        return true;
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        Report(null);
    }

    private void Report(string? code)
    {
        if (reported) return;
        reported = true;
        chosen(code);
    }
}
