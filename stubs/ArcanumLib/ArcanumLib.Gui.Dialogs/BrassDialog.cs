// Stand-in of ArcanumLib's type ArcanumLib.Gui.Dialogs.BrassDialog: base of the library's brass-framed dialogs. A subclass
// builds its composer in BuildComposer; Recompose rebuilds it now, RequestRecompose on the next client tick.
using System;
using ArcanumLib.Gui.Theme;
// Stand-in of the maker's library type ArcanumLib.Gui.Dialogs.BrassDialog: the base of the maker's brass-framed dialogs: the subclass builds its composer, recomposes are coalesced to the next tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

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
        long recomposeCallback;
        protected BrassDialog(ICoreClientAPI capi) : base(capi) { }
        public override string ToggleKeyCombinationCode => null;
        /// <summary>Lang key of the text shown while an answer from the server is awaited.</summary>
        protected virtual string PendingLangKey => null;
        protected abstract void BuildComposer();

        /// <summary>Starts a dialog with its frame and title; the caller adds its elements and ends the child elements.</summary>
        protected GuiComposer BeginBrassDialog(GuiComposer composer, string title, out ElementBounds clip)
        {
            var bg = ElementBounds.Fill.WithFixedPadding(GuiElement.scaled(8));
            composer.Bounds ??= bg;
            composer.AddStaticCustomDraw(ElementBounds.Fixed(0, 0, 400, 30), (ctx, _, b) =>
            {
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(16));
                ArcanumLib.Gui.Theme.BrassTheme.Palette.TextPrimary.Apply(ctx);
                ctx.MoveTo(b.drawX, b.drawY + GuiElement.scaled(20));
                ctx.ShowText(title ?? "");
            });
            composer.BeginChildElements(bg);
            clip = bg;
            return composer;
        }

        /// <summary>Builds the composer again right away.</summary>
        public void Recompose()
        {
            if (recomposeCallback != 0) { capi.Event.UnregisterCallback(recomposeCallback); recomposeCallback = 0; }
            var old = SingleComposer;
            BuildComposer();
            if (old != null && old != SingleComposer) old.Dispose();
        }

        /// <summary>Asks for a recompose on the next tick; several requests in one tick give one recompose.</summary>
        public void RequestRecompose()
        {
            if (recomposeCallback != 0) return;
            recomposeCallback = capi.Event.RegisterCallback(_ =>
            {
                recomposeCallback = 0;
                if (IsOpened()) Recompose();
            }, 0);
        }

        public override void OnGuiClosed()
        {
            if (recomposeCallback != 0) { capi.Event.UnregisterCallback(recomposeCallback); recomposeCallback = 0; }
            base.OnGuiClosed();
        }
    }
}
