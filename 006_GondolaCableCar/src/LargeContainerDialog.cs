/*
 * Shows a mobile container's inventory in a client dialog, registering it with the player's
 * inventory manager while the dialog is open. OnGuiOpened registers the inventory, claims a
 * "smallblockgui" screen slot and composes either a plain slot grid or a two-slot layout with a
 * progress arrow. OnGuiClosed undoes these steps inside nested finally blocks, so a failure in one
 * step does not skip the later ones, and it disposes the transport last. While the dialog is open,
 * mouse input that is not over another dialog is ray-traced so right-clicks can reach an
 * EntityLargeGondolaCabin. Each frame the allowed callback is checked, and a close is queued when
 * it returns false.
 */
using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace GondolaCableCar
{
    internal sealed class LargeContainerDialog : GuiDialog
    {
        /// <summary>
        /// Accessor for ClientMain's private "pickingRayUtil" field, which PickUnderMouse uses to
        /// build a ray from the mouse coordinates.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Vintagestory.Client.NoObf.ClientMain, Vintagestory.Client.NoObf.PickingRayUtil> NativePicking
            = HarmonyLib.AccessTools.FieldRefAccess<Vintagestory.Client.NoObf.ClientMain, Vintagestory.Client.NoObf.PickingRayUtil>("pickingRayUtil");

        readonly InventoryBase inventory;
        readonly LargeWorkshopClientTransport transport;
        readonly Func<Vec3d> position;
        readonly Func<bool> allowed;
        readonly string title, openSound, closeSound;
        readonly bool showProgress;
        readonly string description;
        float progress;
        /// <summary>
        /// nativeOpened marks that registration has begun, and screenOccupied that a screen slot
        /// must be freed. closed and disposed are one-way latches, and queued stops OnFinalizeFrame
        /// from enqueuing a second close task.
        /// </summary>
        bool nativeOpened, screenOccupied, closed, disposed, queued;
        EnumPosFlag screen;
        /// <summary>
        /// Returns two new 200x90 bounds: the box that replaces the slot grid when progress is
        /// shown, and the area the arrow is drawn in.
        /// </summary>
        internal static (ElementBounds Quern, ElementBounds Grid) QuernBounds() => (ElementBounds.Fixed(0, 0, 200, 90), ElementBounds.Fixed(0, 0, 200, 90));
        /// <summary>
        /// With null, no key combination toggles this dialog.
        /// </summary>
        public override string? ToggleKeyCombinationCode => null;
        internal LargeContainerDialog(string title, InventoryBase inventory, LargeWorkshopClientTransport transport, Func<Vec3d> position, Func<bool> allowed, string? openSound = "sounds/block/chestopen", string? closeSound = "sounds/block/chestclose", bool showProgress = false, string? description = null) : base(transport.Api)
        {
            this.title = title;
            this.inventory = inventory;
            this.transport = transport;
            this.position = position;
            this.allowed = allowed;
            this.openSound = openSound;
            this.closeSound = closeSound;
            this.showProgress = showProgress;
            this.description = description;
        }
        /// <summary>
        /// Stores completed/maximum as a fraction clamped to 0..1; for example, 3 of 4 gives 0.75.
        /// The call does nothing when progress is hidden, when either value is NaN or infinite, or
        /// when maximum is zero or negative. The arrow is redrawn only when the fraction moves by
        /// at least 0.001.
        /// </summary>
        internal void Progress(float completed, float maximum)
        {
            if (!showProgress || !float.IsFinite(completed) || !float.IsFinite(maximum) || maximum <= 0) return;
            float next = Math.Clamp(completed / maximum, 0, 1);
            if (Math.Abs(next - progress) < .001f) return;
            progress = next;
            SingleComposer?.GetCustomDraw("symbolDrawer")?.Redraw();
        }
        public override bool TryOpen()
        {
            // Refuses to open after close or dispose, when allowed() is false, or when an
            // inventory with the same ID is already registered, because OnGuiOpened would throw in
            // that case.
            return !closed && !disposed && allowed() && !capi.World.Player.InventoryManager.Inventories.ContainsKey(inventory.InventoryID) && base.TryOpen();
        }
        public override void OnGuiOpened()
        {
            if (nativeOpened || closed || disposed) return;
            var manager = capi.World.Player.InventoryManager;
            if (manager.Inventories.ContainsKey(inventory.InventoryID)) throw new InvalidOperationException("Mobile inventory already registered.");
            try
            {
                // Set before OpenInventory so that, if registration throws, the OnGuiClosed call
                // in the catch still runs the unregister path.
                nativeOpened = true;
                manager.OpenInventory(inventory);
                // Confirms that the manager now holds this exact object under the ID and not some
                // other inventory.
                if (!ReferenceEquals(manager.GetInventory(inventory.InventoryID), inventory)) throw new InvalidOperationException("Mobile inventory registration failed.");
                screen = GetFreePos("smallblockgui");
                OccupyPos("smallblockgui", screen);
                screenOccupied = true;
                double pad = GuiElementItemSlotGridBase.unscaledSlotPadding;
                // With 10 slots this gives 4 columns and (10 + 3) / 4 = 3 rows; with fewer than 4
                // slots everything fits in one row.
                int columns = Math.Min(4, inventory.Count);
                int rows = (inventory.Count + columns - 1) / columns;
                ElementBounds grid = ElementStdBounds.SlotGrid(EnumDialogArea.None, pad, 40 + pad, columns, rows).FixedGrow(2 * pad, 2 * pad);
                var (quernBounds, gridBounds) = QuernBounds();
                // The progress layout swaps the computed grid for the fixed 200x90 box.
                if (showProgress) grid = quernBounds;
                // Makes room below the slots for the description text that is added further down.
                if (description != null) grid.fixedHeight += 40;
                ElementBounds bounds = grid.ForkBoundingParent(10, 40, 10, 10).WithAlignment(IsRight(screen) ? EnumDialogArea.RightMiddle : EnumDialogArea.LeftMiddle).WithFixedAlignmentOffset(IsRight(screen) ? -GuiStyle.DialogToScreenPadding : GuiStyle.DialogToScreenPadding, 0);
                // Outside immersive mouse mode the dialog is shifted by the multipliers for its
                // screen slot. In immersive mode OnRenderGUI places it instead.
                if (!capi.Settings.Bool["immersiveMouseMode"]) ApplyNativeOffsets(bounds, screen);
                // The composer key includes the transport session, so each session gets its own
                // composer name.
                GuiComposer composer = capi.Gui.CreateCompo("gcc-large-container-" + transport.Address.Session.ToString("N"), bounds).AddShadedDialogBG(ElementBounds.Fill, true, 5.0f, .75f).AddDialogTitleBar(title, (Action)delegate { TryClose(); });
                // The progress layout puts input slot 0 at x 0 and output slot 1 at x 153, with
                // the arrow drawn between them.
                if (showProgress)
                    composer.BeginChildElements(grid).AddDynamicCustomDraw(gridBounds, DrawQuernProgress, "symbolDrawer").AddItemSlotGrid(inventory, packet => transport.Api.Network.SendBlockEntityPacket(0, 0, 0, packet), 1, new[] { 0 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, 30, 1, 1), "slots").AddItemSlotGrid(inventory, packet => transport.Api.Network.SendBlockEntityPacket(0, 0, 0, packet), 1, new[] { 1 }, ElementStdBounds.SlotGrid(EnumDialogArea.None, 153, 30, 1, 1), "outputslot").EndChildElements();
                else composer.AddItemSlotGrid(inventory, packet => transport.Api.Network.SendBlockEntityPacket(0, 0, 0, packet), columns, grid, "slots");
                if (description != null) composer.AddStaticText(description, CairoFont.WhiteSmallText(), ElementBounds.Fixed(10, 140, 200, 40));
                SingleComposer = composer.Compose();
                if (openSound != null) capi.Gui.PlaySound(new AssetLocation(openSound));
            }
            catch
            {
                // Any failure runs the close path to unregister the inventory and free the screen
                // slot, which also latches closed and disposes the transport. The exception is
                // then rethrown.
                OnGuiClosed();
                throw;
            }
        }
        internal void ApplyNativeOffsets(ElementBounds bounds, EnumPosFlag position)
        {
            // Moves the bounds by their own size plus 10 units, multiplied by the factors the base
            // dialog gives for the slot.
            bounds.fixedOffsetY += (bounds.fixedHeight + 10) * YOffsetMul(position);
            bounds.fixedOffsetX += (bounds.fixedWidth + 10) * XOffsetMul(position);
        }
        /// <summary>
        /// Draws an outlined arrow, clips to a rectangle 125 * progress scaled units wide, and
        /// draws the arrow again with a green gradient. At progress 0.5 only 62.5 units are filled.
        /// Save and Restore keep the transform and clip from leaking out.
        /// </summary>
        void DrawQuernProgress(Context ctx, ImageSurface _, ElementBounds unscaled)
        {
            ctx.Save();
            try
            {
                Matrix matrix = ctx.Matrix;
                matrix.Translate(GuiElement.scaled(63), GuiElement.scaled(32));
                matrix.Scale(GuiElement.scaled(0.6), GuiElement.scaled(0.6));
                ctx.Matrix = matrix;
                capi.Gui.Icons.DrawArrowRight(ctx, 2.0, true, true);
                ctx.Rectangle(GuiElement.scaled(5), 0, GuiElement.scaled(125 * progress), GuiElement.scaled(100));
                ctx.Clip();
                using LinearGradient gradient = new(0, 0, GuiElement.scaled(200), 0);
                gradient.AddColorStop(0, new Cairo.Color(0, 0.4, 0, 1));
                gradient.AddColorStop(1, new Cairo.Color(0.2, 0.6, 0.2, 1));
                ctx.SetSource(gradient);
                capi.Gui.Icons.DrawArrowRight(ctx, 0, false, false);
            }
            finally { ctx.Restore(); }
        }
        /// <summary>
        /// Returns true only when the ray under the cursor hits an EntityLargeGondolaCabin. The
        /// check is skipped when the event is already handled, the mouse is grabbed, an item is
        /// held on the cursor, or the cursor is over another dialog.
        /// </summary>
        bool PickUnderMouse(MouseEvent args, out EntitySelection? selection)
        {
            selection = null;
            if (closed || disposed || args.Handled || capi.Input.MouseGrabbed || !capi.World.Player.InventoryManager.MouseItemSlot.Empty || capi.World is not ClientMain native) return false;
            if (OverWindow(capi.Gui.OpenedGuis, args.X, args.Y)) return false;
            EntityPlayer actor = capi.World.Player.Entity;
            Ray? ray = NativePicking(native).GetPickingRayByMouseCoordinates(native);
            if (ray == null) return false;
            BlockSelection? block = null;
            // Ignores the player's own entity and any entity that is not interactable.
            native.RayTraceForSelection(ray, ref block, ref selection, null, (Vintagestory.API.Common.Entities.Entity entity) => !ReferenceEquals(entity, actor) && entity.IsInteractable);
            // The player's entity and block selection are overwritten with the trace result even
            // when the method then returns false.
            actor.EntitySelection = selection;
            actor.BlockSelection = block;
            return selection?.Entity is EntityLargeGondolaCabin;
        }
        internal static bool OverWindow(IEnumerable<GuiDialog> guis, int x, int y)
        {
            foreach (var gui in guis)
            {
                // Only dialogs of type Dialog that accept mouse events can block picking.
                if (gui.DialogType != EnumDialogType.Dialog || !gui.ShouldReceiveMouseEvents()) continue;
                foreach (var composer in gui.Composers.Values) if (composer.Enabled && composer.Bounds.PointInside(x, y)) return true;
            }
            return false;
        }
        public override void OnMouseMove(MouseEvent args)
        {
            base.OnMouseMove(args);
            if (PickUnderMouse(args, out _)) args.Handled = true;
        }
        public override void OnMouseDown(MouseEvent args)
        {
            base.OnMouseDown(args);
            // Handles right-clicks only; the event is consumed only when the cabin's InteractMouse
            // reports success.
            if (args.Button == EnumMouseButton.Right && PickUnderMouse(args, out EntitySelection? selection) && ((EntityLargeGondolaCabin)selection!.Entity).InteractMouse(selection)) args.Handled = true;
        }
        public override void OnFinalizeFrame(float dt)
        {
            base.OnFinalizeFrame(dt);
            // The close is queued onto the main thread once instead of running mid-frame. The task
            // rechecks the flags, because the dialog may already be closed or disposed when it
            // runs.
            if (closed || disposed || queued || allowed()) return;
            queued = true;
            capi.Event.EnqueueMainThreadTask(() => { if (!disposed && !closed) TryClose(); }, "gcc-close-large-container");
        }
        public override void OnRenderGUI(float dt)
        {
            if (closed || disposed) return;
            if (capi.Settings.Bool["immersiveMouseMode"] && SingleComposer != null)
            {
                Vec3d point = position();
                if (point != null)
                {
                    Vec3d projected = MatrixToolsd.Project(point, capi.Render.PerspectiveProjectionMat, capi.Render.PerspectiveViewMat, capi.Render.FrameWidth, capi.Render.FrameHeight);
                    // A negative Z means the point is behind the camera, so nothing is drawn this
                    // frame.
                    if (projected.Z < 0) return;
                    ElementBounds bounds = SingleComposer.Bounds;
                    bounds.Alignment = EnumDialogArea.None;
                    bounds.fixedOffsetX = bounds.fixedOffsetY = 0;
                    bounds.absFixedX = projected.X - bounds.OuterWidth / 2.0;
                    // Screen Y is flipped because projected Y grows upward from the bottom of the
                    // frame.
                    bounds.absFixedY = capi.Render.FrameHeight - projected.Y - bounds.OuterHeight / 2.0;
                    bounds.absMarginX = bounds.absMarginY = 0;
                }
            }
            base.OnRenderGUI(dt);
        }
        public override void OnGuiClosed()
        {
            // The latch makes cleanup run once, whether it comes from the catch, TryClose or
            // Dispose.
            if (closed) return;
            closed = true;
            // The transport is disposed in the outer finally even if the inventory cleanup throws.
            try
            {
                if (nativeOpened)
                {
                    try
                    {
                        if (SingleComposer is { } composer)
                        {
                            // Slot grids are told to close before the inventory is unregistered.
                            composer.GetSlotGrid("slots")?.OnGuiClosed(capi);
                            composer.GetSlotGrid("outputslot")?.OnGuiClosed(capi);
                        }
                    }
                    finally
                    {
                        try
                        {
                            var manager = capi.World.Player.InventoryManager;
                            // Unregisters only if this exact object is registered, so another
                            // inventory with the same ID is left alone.
                            if (manager.Inventories.TryGetValue(inventory.InventoryID, out IInventory? registered) && ReferenceEquals(registered, inventory)) manager.CloseInventory(inventory);
                        }
                        finally
                        {
                            if (screenOccupied) { FreePos("smallblockgui", screen); screenOccupied = false; }
                            nativeOpened = false;
                        }
                    }
                    // The close sound plays only when the dialog had started opening.
                    if (closeSound != null) capi.Gui.PlaySound(new AssetLocation(closeSound));
                }
            }
            finally { transport.Dispose(); }
        }
        public override void Dispose()
        {
            if (disposed) return;
            try
            {
                // Closes through TryClose when open, then calls OnGuiClosed directly if that did
                // not latch closed. disposed and base.Dispose are set and run in finally even if
                // closing throws.
                if (IsOpened()) TryClose();
                if (!closed) OnGuiClosed();
            }
            finally { disposed = true; base.Dispose(); }
        }
    }
}
