/*
 * Starts the shop feature on each side. The client loads the GUI text overrides and registers a
 * client-side network handler. The server creates a ShopSystem, loads its configs, binds a server
 * network handler to it, registers one context provider per configured shop, and hooks world saves
 * through an event scope. Dispose undoes the server-side setup and clears the shared shop context
 * registry.
 */
using System.Runtime.CompilerServices;
using ArcanumLib.Common;
using ArcanumLib.Services;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Configuration;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.Shop;

/// <summary>
/// Main mod system that integrates the entire shop system
/// </summary>
public class ShopModSystem : ModSystem
{
    private ICoreServerAPI sapi;
    private ShopSystem shopSystem;
    private ShopNetworkHandler shopNetworkHandler;
    private EventScope _events;

    /// <summary>
    /// Returning true for every side is what lets both StartClientSide and StartServerSide run.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => true; // Load on both client and server

    public override void StartClientSide(ICoreClientAPI capi)
    {
        ShopGuiConfigLoader.LoadFromMods(capi);
        var clientNetworkHandler = new ShopNetworkHandler();
        clientNetworkHandler.RegisterClient(capi);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;

        shopSystem = new ShopSystem(sapi);
        // Configs must be loaded before RegisterShopProviders, because that method builds
        // providers from the IDs returned by GetShopIds.
        shopSystem.LoadConfigs();

        shopNetworkHandler = new ShopNetworkHandler();
        shopNetworkHandler.RegisterServer(sapi, shopSystem);

        RegisterShopProviders();

        // The scope pairs the subscribe action with its unsubscribe action, so disposing it in
        // Dispose removes the save handler.
        _events = sapi.CreateEventScope()
            .Add(() => sapi.Event.GameWorldSave += OnWorldSave,
                 () => sapi.Event.GameWorldSave -= OnWorldSave);
    }
    
    public override void Dispose()
    {
        _events?.Dispose();
        shopNetworkHandler?.Unregister();
        shopNetworkHandler = null;
        shopSystem = null;
        // The registry is cleared here, so providers from this instance do not stay after it is
        // disposed.
        ShopContextRegistry.Clear();
        base.Dispose();
    }

    /// <summary>Constructs per-shop context providers and registers them with ShopContextRegistry.</summary>
    private void RegisterShopProviders()
    {
        foreach (string shopId in shopSystem.GetShopIds())
        {
            var config = shopSystem.GetShop(shopId);
            if (config == null) continue;

            // encounterId can be null or blank. The log line below picks its message text based on
            // that value.
            var provider = new GenericShopContextProvider(sapi, config, config.encounterId);
            ShopContextRegistry.Register(shopId, provider, shopNetworkHandler);

            QuestLog.Important("system/loading",
                !string.IsNullOrWhiteSpace(config.encounterId)
                    ? "[ShopModSystem] Registered shop '{0}' (encounter '{1}')."
                    : "[ShopModSystem] Registered shop '{0}'.",
                shopId, config.encounterId);
        }
    }

    private void OnWorldSave()
    {
    }

    /// <summary>
    /// Returns null on the client, and before StartServerSide has run, because shopSystem is only
    /// assigned on the server.
    /// </summary>
    public ShopConfig GetShopConfig(string shopId)
    {
        return shopSystem?.GetShop(shopId);
    }

    /// <summary>
    /// Reset all purchase data for a specific player (admin function).
    /// </summary>
    public void ResetPlayerData(string playerUid)
    {
        // Does nothing when shopSystem is null, which is the case on the client or after Dispose.
        shopSystem?.ResetPlayerPurchases(playerUid);
    }
}
