/*
 * Reuses the block-entity recipe selector to list each choice's output with its ingredient, and
 * passes the picked choice's Id to select only while valid holds. The base receives a BlockPos at
 * the origin and an empty cancel action, and placement follows the position callback. With
 * immersive mouse mode on, each render projects that position half a block up onto the screen and
 * centers the dialog over it. Frames poll valid and queue a single close once it fails, and the
 * disposed flag lets Dispose run its body once and stops later rendering.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeAnvilRecipeDialog : GuiDialogBlockEntityRecipeSelector
{
    private readonly Func<Vec3d> position;
    private readonly Func<bool> valid;
    private bool disposed;
    private bool closeQueued;
    internal LargeAnvilRecipeDialog(ICoreClientAPI api, LargeAnvilRecipeChoice[] choices,
        Action<int> select, Func<Vec3d> position, Func<bool> valid) : base(
            Lang.Get("Select smithing recipe"), choices.Select(c => c.Output).ToArray(), index =>
            {
                // Outputs are passed in choice order, so the grid index also indexes choices, and
                // an out-of-range index selects nothing.
                if (index >= 0 && index < choices.Length && valid())
                    select(choices[index].Id);
            }, () => { }, new BlockPos(0,0,0), api)
    {
        this.position = position;
        this.valid = valid;
        // Ingredient entry i lines up with output i given to the base, one ingredient stack per
        // choice.
        for (int i = 0; i < choices.Length; i++)
            SetIngredientCounts(i, [choices[i].Ingredient]);
    }
    public override void OnRenderGUI(float dt)
    {
        if (disposed)
            return;
        if (capi.Settings.Bool["immersiveMouseMode"] && SingleComposer is not null)
        {
            Vec3d screen = MatrixToolsd.Project(position().AddCopy(0, 0.5, 0), capi.Render.PerspectiveProjectionMat,
                capi.Render.PerspectiveViewMat, capi.Render.FrameWidth, capi.Render.FrameHeight);
            // A negative projected Z is treated as behind the camera, and the frame renders
            // nothing.
            if (screen.Z < 0)
                return;
            ElementBounds bounds = SingleComposer.Bounds;
            bounds.Alignment = EnumDialogArea.None;
            // Alignment, offsets and margins are zeroed so the absolute position set below is used
            // unaltered.
            bounds.fixedOffsetX = bounds.fixedOffsetY = bounds.absMarginX = bounds.absMarginY = 0;
            bounds.absFixedX = screen.X - bounds.OuterWidth / 2;
            // Screen Y is flipped into GUI coordinates: in a 1080-high frame a projected Y of 600
            // puts the top at 480 minus three quarters of the dialog height.
            bounds.absFixedY = capi.Render.FrameHeight - screen.Y - bounds.OuterHeight * 0.75;
        }
        // Each composer is rendered directly here, and the cursor of the last composer rendered is
        // the one kept.
        foreach (var pair in Composers)
        {
            pair.Value.Render(dt);
            MouseOverCursor = pair.Value.MouseOverCursor;
        }
    }
    public override void OnFinalizeFrame(float dt)
    {
        if (disposed)
            return;
        // closeQueued keeps a failing valid check from enqueuing a new close every frame while the
        // first is pending.
        base.OnFinalizeFrame(dt);
        if (!closeQueued && !valid())
        {
            closeQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                if (!disposed)
                    TryClose();
            }, "gcc-close-anvil-recipes");
        }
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
