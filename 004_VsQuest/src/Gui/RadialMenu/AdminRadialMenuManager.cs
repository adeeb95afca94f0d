/*
 * Registers the admin menu hotkey on the client and toggles an AdminRadialMenuGui with it. The
 * menu opens only for creative-mode players whose role passes the admin check. Each open creates a
 * new GUI, and the instance is dropped when the menu is closed through the hotkey.
 */
using ArcanumLib.Gui.RadialMenu;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest.Gui.RadialMenu
{
    public class AdminRadialMenuManager : ModSystem
    {
        private ICoreClientAPI capi;
        private AdminRadialMenuGui gui;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;

            // Tab is the default key. The last three flags are the modifier settings passed to the
            // hotkey registration.
            capi.Input.RegisterHotKey(
                "brinevan:adminradial",
                "Cyterex Quest Framework: Admin Radial Menu",
                GlKeys.Tab,
                HotkeyType.CharacterControls,
                false,
                false,
                true);

            capi.Input.SetHotKeyHandler("brinevan:adminradial", OnToggle);
        }

        private bool OnToggle(KeyCombination comb)
        {
            // A second press while the menu is open closes it and drops the instance, so the next
            // open starts fresh.
            if (gui?.IsOpened() == true)
            {
                gui.TryClose();
                gui = null;
                return true;
            }

            var player = capi.World.Player;
            // Returning false reports the key as unhandled for players who are not in creative
            // mode.
            if (player == null || player.WorldData.CurrentGameMode != EnumGameMode.Creative)
                return false;

            var role = player.Role;
            // A player whose role is null is not rejected by this check. Only a non-null role with
            // a code other than "admin" or "serveradmin" is turned away.
            if (role != null && role.Code != "admin" && role.Code != "serveradmin")
                return false;

            gui = new AdminRadialMenuGui(capi);
            gui.TryOpen();
            return true;
        }

        public override void Dispose()
        {
            // Closes any open menu when the mod system shuts down.
            gui?.TryClose();
            gui = null;
            base.Dispose();
        }
    }
}
