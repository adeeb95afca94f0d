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

        /// <summary>The block entity at the position as it is now (null once it is gone).</summary>
        protected T FreshBe<T>(BlockPos pos) where T : BlockEntity => capi.World.BlockAccessor.GetBlockEntity(pos) as T;

        public override void OnGuiClosed()
        {
            if (recomposeCallback != 0) { capi.Event.UnregisterCallback(recomposeCallback); recomposeCallback = 0; }
            base.OnGuiClosed();
        }
    }
}
