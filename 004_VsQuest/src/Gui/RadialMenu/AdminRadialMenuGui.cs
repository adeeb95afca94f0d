/*
 * Builds the admin radial menu's entries each time the menu opens, so toggle highlights match the
 * current state. Each entry's action does one of two things. Some send an AdminRadialActionPacket
 * with a short action keyword on the "brinevan:adminradial" network channel. Others type an "/avq"
 * slash command into chat through SendCmd. The godmode highlight is read from the player's watched
 * attributes when the items are built. The debug-damage highlight comes from a flag that only this
 * instance keeps.
 */
using ArcanumLib.Gui.RadialMenu;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace VsQuest.Gui.RadialMenu
{
    public class AdminRadialMenuGui : RadialMenuGui
    {
        private readonly ICoreClientAPI _capi;
        /// <summary>
        /// Flipped by the debug-damage item's click and read only when the items are rebuilt. The
        /// manager creates a new instance on every open, so this starts false each time the menu
        /// appears.
        /// </summary>
        private bool _debugDamageActive;

        /// <summary>
        /// The base receives an empty item list. RebuildItems fills it on every open, so nothing
        /// needs to be built here.
        /// </summary>
        public AdminRadialMenuGui(ICoreClientAPI capi)
            : base(capi, "Admin", new System.Collections.Generic.List<RadialMenuItem>(), 220f, 48f)
        {
            _capi = capi;
        }

        public override void OnGuiOpened()
        {
            // Items are rebuilt before the base open runs, so the base works with the fresh list
            // and the current toggle states.
            RebuildItems();
            base.OnGuiOpened();
        }

        private void RebuildItems()
        {
            // Clearing first keeps repeated opens of the same instance from adding every entry a
            // second time.
            Items.Clear();

            var capi = _capi;
            // Read once per rebuild, so the shield highlight shows the attribute as it was when
            // the menu opened. It does not follow later changes while the menu is shown.
            var godmodeEnabled = capi.World.Player.Entity.WatchedAttributes.GetBool("brinevan:godmode", false);

            Items.Add(new RadialMenuItem
            {
                Icon = "heart",
                Label = Lang.Get("brinevan:adminradial-heal"),
                Description = Lang.Get("brinevan:adminradial-heal-desc"),
                Action = () =>
                {
                    // The null-conditional means a click sends nothing if the channel lookup
                    // yields null. No error is shown in that case.
                    capi.Network.GetChannel("brinevan:adminradial")
                       ?.SendPacket(new AdminRadialActionPacket { Action = "heal" });
                }
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "reset",
                Label = Lang.Get("brinevan:adminradial-resettemp"),
                Description = Lang.Get("brinevan:adminradial-resettemp-desc"),
                Action = () =>
                {
                    capi.Network.GetChannel("brinevan:adminradial")
                       ?.SendPacket(new AdminRadialActionPacket { Action = "resettemp" });
                }
            });

            // This entry and the other SendCmd entries send chat text rather than a packet. The
            // command string is the whole payload.
            Items.Add(new RadialMenuItem
            {
                Icon = "clear",
                Label = Lang.Get("brinevan:adminradial-clearcorpse"),
                Description = Lang.Get("brinevan:adminradial-clearcorpse-desc"),
                Action = () => SendCmd(capi, "/avq clearcorpse")
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "bug",
                Label = Lang.Get("brinevan:adminradial-debugba"),
                Description = Lang.Get("brinevan:adminradial-debugba-desc"),
                Action = () => SendCmd(capi, "/avq debugba")
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "clock",
                Label = Lang.Get("brinevan:adminradial-resetcd"),
                Description = Lang.Get("brinevan:adminradial-resetcd-desc"),
                Action = () => SendCmd(capi, "/avq debugba resetcd")
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "fire",
                Label = Lang.Get("brinevan:adminradial-enrage"),
                Description = Lang.Get("brinevan:adminradial-enrage-desc"),
                Action = () => SendCmd(capi, "/avq debugba enrage")
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "dice",
                Label = Lang.Get("brinevan:adminradial-rerollquality"),
                Description = Lang.Get("brinevan:adminradial-rerollquality-desc"),
                Action = () => SendCmd(capi, "/avq rerollquality")
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "food",
                Label = Lang.Get("brinevan:adminradial-fulldiet"),
                Description = Lang.Get("brinevan:adminradial-fulldiet-desc"),
                Action = () =>
                {
                    capi.Network.GetChannel("brinevan:adminradial")
                       ?.SendPacket(new AdminRadialActionPacket { Action = "fulldiet" });
                }
            });
            

            Items.Add(new RadialMenuItem
            {
                Icon = "explosion",
                Label = Lang.Get("brinevan:adminradial-debugdamage"),
                Description = Lang.Get("brinevan:adminradial-debugdamage-desc"),
                IsActive = this._debugDamageActive,
                Action = () =>
                {
                    // The local flag flips before the packet goes out and never waits for a reply.
                    // The item's IsActive was fixed at build time, so the highlight changes only
                    // on a later rebuild.
                    _debugDamageActive = !_debugDamageActive;
                    capi.Network.GetChannel("brinevan:adminradial")
                       ?.SendPacket(new AdminRadialActionPacket { Action = "debugdamage" });
                }
            });
            // The highlight comes from godmodeEnabled captured above. Clicking only sends the
            // packet and changes no local state.
            Items.Add(new RadialMenuItem
            {
                Icon = "shield",
                Label = Lang.Get("brinevan:adminradial-godmode"),
                Description = Lang.Get("brinevan:adminradial-godmode-desc"),
                IsActive = godmodeEnabled,
                Action = () =>
                {
                    capi.Network.GetChannel("brinevan:adminradial")
                       ?.SendPacket(new AdminRadialActionPacket { Action = "godmode" });
                }
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "skip",
                Label = Lang.Get("brinevan:adminradial-trials-skip"),
                Description = Lang.Get("brinevan:adminradial-trials-skip-desc"),
                Action = () => SendCmd(capi, "/avq trials skip")
            });

            Items.Add(new RadialMenuItem
            {
                Icon = "gear",
                Label = Lang.Get("brinevan:adminradial-reload"),
                Description = Lang.Get("brinevan:adminradial-reload-desc"),
                Action = () => SendCmd(capi, "/avq reload")
            });
        }

        /// <summary>
        /// Sends the command as an ordinary chat message from the local player. The client then
        /// handles it like typed chat.
        /// </summary>
        private static void SendCmd(ICoreClientAPI capi, string cmd)
        {
            capi.SendChatMessage(cmd);
        }
    }
}
