/*
 * Module entry point for icons: on the client it calls EmojimeIntegration.TryInitialize and logs
 * that it loaded, and on a server it only logs a skip notice. The Harmony instance is stored but
 * never used to patch, and Dispose does nothing.
 */
using System.Collections.Immutable;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using zenvonix.Core;

namespace zenvonix.Modules.Icons;

public class IconsModule : IModule
{
    private Harmony? harmony;

    public string Name => "Icons";

    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        this.harmony = harmony;

        // This module is client-side only
        if (api is not ICoreClientAPI capi)
        {
            api.Logger.Notification("[Icons] Skipped on server side");
            return;
        }

        // Try to register custom symbols to emojime
        EmojimeIntegration.TryInitialize(capi);

        api.Logger.Notification("[Icons] Loaded - Unicode symbols will be replaced with icons");
    }

    public void Dispose(Harmony harmony)
    {
    }
}
