/*
 * Client dialog for an Ashen Teleporter at a block position, titled and described from language
 * keys built from the teleport target. When opened, it lays out a destination plaque, an ember
 * gauge, flavor text, a one-slot fuel display and a teleport button. It also polls the player's
 * distance every 200 ms until closed. Pressing the button sends a teleport packet to the block
 * entity and closes the dialog.
 */
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.Teleporter;

public class AshenTeleporterGui : GuiDialogGeneric
{
    private readonly BlockPos bePos;
    private readonly string teleportTarget;
    /// <summary>
    /// Zero means no tick listener is registered; OnGuiClosed relies on this to avoid unregistering
    /// twice.
    /// </summary>
    private long distanceListenerId;

    /// <summary>
    /// This item is only shown in a dummy slot as the fuel icon; nothing is taken from the player
    /// here.
    /// </summary>
    private static readonly AssetLocation TemporalGearCode = new("game", "gear-temporal");

    private const string LangPrefix = "zenvonix:";
    private const double DialogWidth = 380;
    private const double SidePad = 24;
    // dark ember-orange
    private const int EmberButtonBg = unchecked((int)0xF0783A16);

    public AshenTeleporterGui(BlockPos bePos, ICoreClientAPI capi, string teleportTarget)
        : base(Lang.Get("zenvonix:teleporter-" + teleportTarget + "-title"), capi)
    {
        this.bePos = bePos;
        this.teleportTarget = teleportTarget;
    }

    public override void OnGuiOpened()
    {
        // A fresh composer is built each time the dialog opens, before the distance polling
        // starts.
        Compose();
        // close if the player walks too far from the teleporter
        distanceListenerId = capi.Event.RegisterGameTickListener(CheckDistance, 200);
    }

    public override void OnGuiClosed()
    {
        if (distanceListenerId != 0)
        {
            capi.Event.UnregisterGameTickListener(distanceListenerId);
            distanceListenerId = 0;
        }
    }

    private void CheckDistance(float dt)
    {
        var player = capi.World.Player;
        if (player?.Entity == null) return;
        var pos = player.Entity.Pos.XYZ;
        // The offset of 0.5 on each axis measures distance to the middle of the teleporter block
        // rather than its corner; past 8 blocks, the dialog closes.
        var tpPos = bePos.ToVec3d().Add(0.5, 0.5, 0.5);
        if (pos.DistanceTo(tpPos) > 8f)
        {
            TryClose();
        }
    }

    // -------------------- layout --------------------

    private void Compose()
    {
        // Clearing first keeps a reopened dialog from stacking a second set of composers.
        ClearComposers();

        var title = Lang.Get(LangPrefix + "teleporter-" + teleportTarget + "-title");
        var flavor = Lang.Get(LangPrefix + "teleporter-" + teleportTarget + "-description");
        var dest = Lang.Get(LangPrefix + "teleporter-" + teleportTarget + "-dest");

        // lay out children top-down: destination → ember gauge → flavor → slot → button
        double y = GuiStyle.TitleBarHeight + 14;

        var destBounds = ElementBounds.Fixed(SidePad, y, DialogWidth - SidePad * 2, 28);
        // A 16-high text band 6 below the plaque top sits roughly centered in the 28-high plaque.
        var destByBounds = ElementBounds.Fixed(SidePad, y + 6, DialogWidth - SidePad * 2, 16);
        y += 42;

        // With a width of 380, the 96-wide gauge starts at x=142.
        var gaugeBounds = ElementBounds.Fixed((DialogWidth - 96) / 2, y, 96, 96);
        y += 96 + 12;

        var flavorBounds = ElementBounds.Fixed(SidePad, y, DialogWidth - SidePad * 2, 46);
        y += 46 + 16;

        // fuel slot centered
        var slotWidth = 48.0;
        var dividerWidth = 212.0;
        // The slot and label are centered as a 212-wide group. The slot starts at x=84, and the
        // label starts at 84+48+14=146, running to 296.
        double dividerX = (DialogWidth - dividerWidth) / 2;
        var slotBounds = ElementBounds.Fixed(dividerX, y, slotWidth, 48);
        var fuelLabelBounds = ElementBounds.Fixed(dividerX + slotWidth + 14, y + 13, 150, 22);
        y += 48 + 18;

        var buttonBounds = ElementBounds.Fixed(SidePad, y, DialogWidth - SidePad * 2, 42);
        y += 42 + 18;

        // The dialog height is the running y, which equals TitleBarHeight plus 352 after all rows
        // are added.
        var dialogBounds = ElementBounds.Fixed(0, 0, DialogWidth, y)
            .WithAlignment(EnumDialogArea.CenterMiddle);
        var bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, y);
        // Child bounds are positioned relative to bgBounds, which is why each starts from a local
        // y.
        bgBounds.WithChildren(destBounds, destByBounds, gaugeBounds, flavorBounds, slotBounds, fuelLabelBounds, buttonBounds);

        // fuel slot
        var inv = new DummyInventory(capi, 1);
        // If the temporal gear item cannot be found, the slot is left empty instead of failing.
        if (capi.World.GetItem(TemporalGearCode) is { } gear)
            inv[0].Itemstack = new ItemStack(gear, 1);

        var captionFont = ArcanumFont.Caption.WithOrientation(EnumTextOrientation.Center);
        var flavorFont = ArcanumFont.Body.WithOrientation(EnumTextOrientation.Center).WithLineHeightMultiplier(1.15);
        var statusFont = ArcanumFont.BodyBold.WithOrientation(EnumTextOrientation.Left);

        SingleComposer = capi.Gui
            .CreateCompo("cyterex-ashen-teleporter", dialogBounds)
            .AddArcanumDialogBackground(bgBounds, true, true)
            .AddDialogTitleBar(title, OnTitleBarClose)
            .AddRivetFrame(bgBounds, 8, true)
            .BeginChildElements(bgBounds)
            .AddPlaque(destBounds)
            .AddStaticText(dest.ToUpper(), captionFont, destByBounds)
            .AddInteractiveElement(new GuiElementEmberGauge(capi, gaugeBounds, Lang.Get("zenvonix:teleporter-gauge-caption")))
            .AddStaticText(flavor, flavorFont, flavorBounds)
            .AddInteractiveElement(new GuiElementEmberSlot(capi, slotBounds, inv, inv[0]))
            .AddStaticText(Lang.Get("zenvonix:teleporter-fuel"), statusFont, fuelLabelBounds)
            .AddArcanumButton(Lang.Get("zenvonix:teleporter-button"), OnButtonTeleportClick, buttonBounds, ArcanumFont.BodyBold, EmberButtonBg)
            .EndChildElements()
            .Compose(requireFocus: true);
    }

    private void OnTitleBarClose() => TryClose();

    // -------------------- actions --------------------

    private void OnButtonTeleportClick()
    {
        // Only a packet id goes to the server; the block entity at bePos decides whether the
        // teleport happens.
        capi.Network.SendBlockEntityPacket(bePos, BlockEntityAshenTeleporter.PacketTeleport);
        TryClose();
    }
}
