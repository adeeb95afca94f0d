/*
 * Shows the vanilla firepit dialog for a mobile module by reusing its layout code through
 * reflection. It swaps the block-based open, close, positioning and redraw steps for ones tied to
 * the supplied inventory, transport and callbacks. OnGuiOpened registers the inventory with the
 * player, claims a screen slot and builds the layout. Slot changes and progress updates queue a
 * single redraw on the main thread, and losing interaction permission queues a single close.
 * OnGuiClosed releases the inventory, the screen slot and the transport, and Dispose routes
 * through it before detaching listeners.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Large-cabin firepit presentation hosted by mobile dialog geometry and native visuals.</summary>
internal sealed class LargeFirepitDialog : GuiDialogBlockEntityFirepit
{
    private static readonly MethodInfo? setup = typeof(GuiDialogBlockEntityFirepit).GetMethod(
        "SetupDialog",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? screenPosition = typeof(GuiDialogBlockEntityFirepit).GetField(
        "screenPos",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private readonly LargeWorkshopClientTransport transport;
    private readonly SyncedTreeAttribute attributes;
    private readonly Func<Vec3d?> modulePosition;
    private readonly Func<bool> canInteract;
    private readonly Action setupDialog;
    private bool nativeOpened, positionOccupied, closed, disposed, closeQueued, redrawQueued;

    internal LargeFirepitDialog(string title, InventoryBase inventory, SyncedTreeAttribute attributes,
        LargeWorkshopClientTransport transport, Func<Vec3d?> modulePosition, Func<bool> canInteract)
        : base(title, inventory, new BlockPos(0, 0, 0), attributes, Validate(inventory, attributes, transport, modulePosition, canInteract))
    {
        this.transport = transport;
        this.attributes = attributes;
        this.modulePosition = modulePosition;
        this.canInteract = canInteract;
        setupDialog = setup!.CreateDelegate<Action>(this);
    }

    private static ICoreClientAPI Validate(InventoryBase inventory, SyncedTreeAttribute attributes,
        LargeWorkshopClientTransport transport, Func<Vec3d?> position, Func<bool> allowed)
    {
        if (inventory is null || attributes is null || transport is null || position is null || allowed is null ||
            inventory.InventoryID != transport.InventoryId)
            throw new ArgumentException("A mobile firepit dialog must own its addressed inventory and callbacks.");
        if (setup is null || screenPosition is null) throw new NotSupportedException("Unsupported Vanilla firepit dialog implementation.");
        return transport.Api;
    }

    /// <summary>
    /// Opening is refused while another dialog already has this inventory id registered with the
    /// player.
    /// </summary>
    public override bool TryOpen() => !disposed && !closed && !IsDuplicate && canInteract() &&
        !capi.World.Player.InventoryManager.Inventories.ContainsKey(Inventory.InventoryID) && base.TryOpen();

    public override void OnGuiOpened()
    {
        // A second call after a successful open, or any call after closing, does nothing.
        if (nativeOpened || closed || disposed || IsDuplicate) return;
        try
        {
            if (capi.World.Player.InventoryManager.Inventories.ContainsKey(Inventory.InventoryID))
                throw new InvalidOperationException("Mobile firepit inventory is already registered by another dialog.");
            nativeOpened = true;
            capi.World.Player.InventoryManager.OpenInventory(Inventory);
            capi.Gui.PlaySound(OpenSound);
            Inventory.SlotModified += OnModuleSlotModified;
            var position = GetFreePos("smallblockgui");
            // The private screen position must be set before SetupDialog runs, since the layout is
            // composed from it.
            screenPosition!.SetValue(this, position);
            OccupyPos("smallblockgui", position);
            positionOccupied = true;
            setupDialog();
        }
        catch
        {
            // A failure part-way releases whatever was already claimed, then rethrows.
            OnGuiClosed();
            throw;
        }
    }

    private void OnModuleSlotModified(int slot) => RefreshLayout();

    internal void RefreshLayout()
    {
        // The redrawQueued flag merges several slot changes in one frame into a single queued
        // SetupDialog call.
        if (!nativeOpened || closed || disposed || redrawQueued) return;
        redrawQueued = true;
        capi.Event.EnqueueMainThreadTask(() =>
        {
            redrawQueued = false;
            if (nativeOpened && !closed && !disposed) setupDialog();
        }, "gcc-redraw-mobile-firepit");
    }

    public override void OnFinalizeFrame(float dt)
    {
        foreach (var composer in Composers) composer.Value.PostRender(dt);
        // Loss of interaction queues exactly one close; closeQueued is never reset, so later
        // frames do not queue more.
        if (!disposed && !closed && !closeQueued && !canInteract())
        {
            closeQueued = true;
            capi.Event.EnqueueMainThreadTask(() => { if (!disposed && !closed) TryClose(); }, "gcc-close-mobile-firepit");
        }
    }

    public override void OnRenderGUI(float dt)
    {
        if (disposed || closed) return;
        if (capi.Settings.Bool["immersiveMouseMode"] && SingleComposer is not null)
        {
            var modelPosition = modulePosition();
            if (modelPosition is null || !double.IsFinite(modelPosition.X) || !double.IsFinite(modelPosition.Y) ||
                !double.IsFinite(modelPosition.Z)) return;
            // The module's position, raised by the floating offset, is projected to screen pixels;
            // a negative Z means it lies behind the camera and nothing is rendered that frame.
            Vec3d screen = MatrixToolsd.Project(modelPosition.AddCopy(0, FloatyDialogPosition, 0),
                capi.Render.PerspectiveProjectionMat, capi.Render.PerspectiveViewMat,
                capi.Render.FrameWidth, capi.Render.FrameHeight);
            if (screen.Z < 0) return;
            ElementBounds bounds = SingleComposer.Bounds;
            bounds.Alignment = EnumDialogArea.None;
            bounds.fixedOffsetX = bounds.fixedOffsetY = 0;
            // The dialog is centred on the projected point: screen.X 960 with OuterWidth 400 gives
            // absFixedX 760. Y is flipped because projected Y counts up from the bottom.
            bounds.absFixedX = screen.X - bounds.OuterWidth / 2;
            bounds.absFixedY = capi.Render.FrameHeight - screen.Y - bounds.OuterHeight * FloatyDialogAlign;
            bounds.absMarginX = bounds.absMarginY = 0;
        }
        foreach (var composer in Composers)
        {
            composer.Value.Render(dt);
            MouseOverCursor = composer.Value.MouseOverCursor;
        }
    }

    public override void OnGuiClosed()
    {
        // Setting closed first makes this run once, even when reached from the OnGuiOpened failure
        // path or from Dispose.
        if (closed) return;
        closed = true;
        try
        {
            if (nativeOpened)
            {
                Inventory.SlotModified -= OnModuleSlotModified;
                try
                {
                    foreach (string key in new[] { "fuelslot", "oreslot", "outputslot", "ingredientSlots" })
                    {
                        if (SingleComposer is not { } composer) continue;
                        composer.GetSlotGrid(key)?.OnGuiClosed(capi);
                    }
                }
                finally
                {
                    var manager = capi.World.Player.InventoryManager;
                    // The inventory is closed only if the registered instance is this one, so
                    // another dialog's inventory with the same id is left open.
                    if (manager.Inventories.TryGetValue(Inventory.InventoryID, out var open) && ReferenceEquals(open, Inventory))
                        manager.CloseInventory(Inventory);
                }
                capi.Gui.PlaySound(CloseSound);
            }
        }
        finally
        {
            if (positionOccupied)
            {
                // The screen slot and the transport are released in a finally block, so they are
                // freed even when slot-grid cleanup throws.
                FreePos("smallblockgui", (EnumPosFlag)screenPosition!.GetValue(this)!);
                positionOccupied = false;
            }
            nativeOpened = false;
            transport.Dispose();
        }
    }

    public override void Dispose()
    {
        if (disposed) return;
        try
        {
            if (IsOpened()) TryClose();
            if (!closed) OnGuiClosed();
        }
        finally
        {
            disposed = true;
            // Change listeners whose target is this dialog are removed from the shared attribute
            // tree, so later updates stop calling into the disposed dialog.
            attributes.OnModified.RemoveAll(listener => ReferenceEquals(listener.listener?.Target, this));
            base.Dispose();
        }
    }
}
