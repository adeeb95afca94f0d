// Stand-in of ArcanumLib's type ArcanumLib.Gui.Dialogs.BrassDialog: base of the library's brass-framed dialogs. A subclass
// builds its composer in BuildComposer; Recompose rebuilds it now, RequestRecompose on the next client tick.
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace ArcanumLib.Gui.Dialogs
{
    public abstract class BrassDialog : GuiDialog
    {
        private bool recomposeQueued;

        protected BrassDialog(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;

        /// <summary>Lang key of the line shown while BuildComposer has built nothing yet.</summary>
        protected virtual string PendingLangKey => null;

        protected abstract void BuildComposer();

        public void Recompose()
        {
            recomposeQueued = false;
            var old = SingleComposer;
            BuildComposer();
            if (SingleComposer == old && PendingLangKey != null)
                SingleComposer = BeginBrassDialog(capi.Gui.CreateCompo(GetType().Name + "-pending", ArcanumGuiTheme.ArcanumConfigDialogBounds()),
                    Lang.Get(PendingLangKey), out _).EndChildElements().Compose();
            if (old != null && old != SingleComposer) old.Dispose();
        }

        public void RequestRecompose()
        {
            if (recomposeQueued) return;
            recomposeQueued = true;
            capi.Event.RegisterCallback(_ => { if (recomposeQueued && IsOpened()) Recompose(); }, 0);
        }

        /// <summary>Adds the brass frame and title, and opens the child area the caller's elements go into.</summary>
        protected GuiComposer BeginBrassDialog(GuiComposer compo, string title, out ElementBounds clip)
        {
            var frame = compo.Bounds ?? ArcanumGuiTheme.ArcanumConfigDialogBounds();
            clip = ElementBounds.Fixed(0, 0, frame.fixedWidth, frame.fixedHeight);
            return compo.AddStaticElement(new BrassFrame(capi, clip, title), "brassframe").BeginChildElements(clip);
        }

        protected T FreshBe<T>(BlockPos pos) where T : BlockEntity => capi.World.BlockAccessor.GetBlockEntity(pos) as T;

        private sealed class BrassFrame : GuiElement
        {
            public readonly string Title;
            public BrassFrame(ICoreClientAPI capi, ElementBounds bounds, string title) : base(capi, bounds) { Title = title; }

            public override void ComposeElements(Context ctx, ImageSurface surface)
            {
                Bounds.CalcWorldBounds();
                var p = ArcanumGuiTheme.Palette;
                ArcanumGuiTheme.FillRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(8), p.SurfaceDeepest);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, Bounds.bgDrawX + 1, Bounds.bgDrawY + 1, Bounds.OuterWidth - 2, Bounds.OuterHeight - 2, scaled(8), p.Accent, scaled(2));
            }
        }
    }
}
