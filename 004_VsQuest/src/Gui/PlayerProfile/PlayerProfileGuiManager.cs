/*
 * Client-only mod system that builds a single profile dialog when the client starts, registers it
 * with the game GUI, and offers open and close calls to the rest of the mod.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Gui.PlayerProfile {
    public class PlayerProfileGuiManager : ModSystem {
        private ICoreClientAPI capi;
        private PlayerProfileGui gui;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api) {
            capi = api;
            gui = new PlayerProfileGui(capi);
            capi.Gui.RegisterDialog(gui);
        }

        public void Open() { Open(0); }

        /// <summary>
        /// Requires StartClientSide to have run, because gui is null before then and after Dispose.
        /// </summary>
        public void Open(int tabIndex) {
            gui.OpenToTab(tabIndex);
        }

        public void Close() {
            gui?.TryClose();
        }

        public PlayerProfileGui GetGui() => gui;

        public override void Dispose() {
            gui?.TryClose();
            gui = null;
            base.Dispose();
        }
    }
}
