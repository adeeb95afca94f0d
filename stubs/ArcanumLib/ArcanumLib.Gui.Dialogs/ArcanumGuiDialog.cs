// Stand-in of the maker's library type ArcanumLib.Gui.Dialogs.ArcanumGuiDialog: a dialog that builds its composer in BuildComposer and builds it again on Recompose, in the colours of its palette.
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Dialogs
{
    public abstract class ArcanumGuiDialog : GuiDialog
    {
        protected ArcanumGuiDialog(ICoreClientAPI capi) : base(capi) { }

        /// <summary>The colours the dialog draws with.</summary>
        protected virtual GuiThemePalette DialogPalette => GuiThemePalette.Vanilla;

        /// <summary>Builds the dialog's composer (SingleComposer).</summary>
        protected abstract void BuildComposer();

        /// <summary>Builds the composer anew and composes it; the previous one is disposed.</summary>
        public void Recompose()
        {
            var old = SingleComposer;
            BuildComposer();
            if (old != null && old != SingleComposer) old.Dispose();
            if (SingleComposer != null && !SingleComposer.Composed) SingleComposer.Compose();
        }

        /// <summary>Recomposes on the main thread (from a network or loader callback).</summary>
        public void RequestRecompose() => capi.Event.EnqueueMainThreadTask(() => { if (IsOpened()) Recompose(); }, "arcanum-recompose");
    }
}
