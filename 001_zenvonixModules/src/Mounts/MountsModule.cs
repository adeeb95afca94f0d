/*
 * Registers the mount entity behaviour and jump patch, then wires the mount feature separately for
 * server and client, unless the config turns it off. Both sides share one catalog. The server
 * builds it at GameReady and hands it to the mount service, the chat commands and the network
 * channel, and adds each target's mount state to the pets profile packet. The client builds it at
 * LevelFinalize, draws a mounts section inside the pets tab and adds a summon/dismiss entry to the
 * quest journal radial menu. Dispose undoes the service and the radial entry using the references
 * kept in the two fields.
 */
using System;
using System.Linq;
using zenvonix.Core;
using zenvonix.Modules.Mounts.Data;
using zenvonix.Modules.Mounts.Entity;
using zenvonix.Modules.Mounts.Gui;
using zenvonix.Modules.Mounts.Network;
using zenvonix.Modules.Pets.Gui;
using Cairo;
using ArcanumLib.Gui.RadialMenu;
using HarmonyLib;
using VsQuest;
using VsQuest.Gui.PlayerProfile;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Mounts;

public class MountsModule : IModule
{
    public string Name => "Mounts";

    private Server.MountService? service;
    private Func<RadialMenuItem>? radialEntry;

    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        // Returning here leaves both fields null, so Dispose has nothing to undo.
        if (!ZenvoNix.Config.EnableMounts)
        {
            api.Logger.Notification("[Mounts] Disabled by config (EnableMounts=false)");
            return;
        }

        api.RegisterEntityBehaviorClass("cyterexmount", typeof(EntityBehaviorCyterexMount));
        MountJumpPatch.Apply(harmony);

        var catalog = new MountCatalog();

        if (api is ICoreServerAPI sapi)
        {
            // The catalog is filled only once the server reaches GameReady, after the service and
            // commands below already hold a reference to it.
            sapi.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () => catalog.Build(sapi));
            service = new Server.MountService(sapi, catalog);
            service.Start();
            new Server.MountCommands(sapi, service, catalog).Register();
            new MountNetwork(sapi, service);

            // Every pets profile packet gets a "mounts" entry holding the target's stored mount
            // state as JSON.
            PetsProfileTab.ExtraPopulate += (target, packet) =>
                packet.CustomData["mounts"] = MountStateStore.ToJson(MountStateStore.Read(target));

            sapi.Logger.Notification("[Mounts] Server initialized");
        }
        else if (api is ICoreClientAPI capi)
        {
            new MountNetwork(capi);
            MountsTabDrawing.Capi = capi;
            PetsTabDrawing.ExtraSection =
                MountsTabDrawing.DrawSection;

            // The delegate is kept in radialEntry so Dispose can remove this exact instance.
            // Returning null hides the entry when there is no player or the active mount is empty
            // or not owned.
            QuestJournalHotkeyHandler.ExtraItems.Add(radialEntry = () =>
            {
                var player = capi.World?.Player;
                if (player == null) return null;
                var mine = MountStateStore.Read(player);
                if (string.IsNullOrEmpty(mine.Active) || !mine.Owns(mine.Active)) return null;
                // The mount counts as out when any loaded, living entity carries the mount
                // behaviour with this player's UID as owner.
                bool out_ = capi.World.LoadedEntities.Values.Any(e =>
                    e.Alive && e.GetBehavior<EntityBehaviorCyterexMount>()?.OwnerUid == player.PlayerUID);
                var label = Lang.Get(out_ ? "zenvonix:mounts-dismiss" : "zenvonix:mounts-summon");
                // Remaining cooldown in whole seconds, rounded up. For example, a ready time 1500
                // ms away gives (1500 + 999) / 1000 = 2. A past or missing (0) ready time gives
                // zero or less, which means no cooldown.
                long cd = out_
                    ? 0
                    : (player.Entity.WatchedAttributes.GetLong("cyterexmount:summonReadyUnixMs", 0)
                       - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 999) / 1000;
                bool cooling = cd > 0;
                // With cd = 125 the description receives 2 minutes and "05" seconds. While
                // cooling, the entry is disabled and has no action.
                return new RadialMenuItem
                {
                    Label = label,
                    Description = cooling
                        ? Lang.Get("zenvonix:mounts-radial-cooldown", cd / 60, (cd % 60).ToString("00"))
                        : string.Empty,
                    Icon = "mount",
                    CustomIconDraw = (ctx, ix, iy, sz) => MountsTabDrawing.DrawRadialIcon(ctx, ix, iy, sz, out_),
                    Action = cooling ? null : () => MountNetwork.ClientInstance?.Toggle(""),
                    Disabled = cooling,
                };
            });

            // The client catalog and the state listener are set up here, once the local player
            // entity exists.
            capi.Event.LevelFinalize += () =>
            {
                catalog.Build(capi);
                capi.World.Player.Entity.WatchedAttributes.RegisterModifiedListener("cyterexmounts", MountsTabDrawing.OnStateChanged);
            };
            capi.Logger.Notification("[Mounts] Client initialized");
        }
    }

    public void Dispose(Harmony harmony)
    {
        service?.Dispose();
        service = null;
        // The radial entry leaves with the client it was made for.
        if (radialEntry != null) QuestJournalHotkeyHandler.ExtraItems.Remove(radialEntry);
        radialEntry = null;
    }
}
