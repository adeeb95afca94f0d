/*
 * Registers the cosmetic pet feature with the game when the config flag allows it, and does
 * nothing at all otherwise. The entity class, behavior classes, perch mountable and AI tasks are
 * registered on both sides. The server then shares one PetCatalog among PetManager, PetService,
 * the chat commands and the network handler, and hooks quest and promo actions into later run
 * phases. The client gets a network channel, a heart renderer, a hotkey that opens the command
 * wheel for the nearest owned pet, and its own catalog built at level finalize. Dispose releases
 * whichever of the manager or renderer was created on this side.
 */
using System;
using zenvonix.Core;
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Entity;
using zenvonix.Modules.Pets.Gui;
using zenvonix.Modules.Pets.Network;
using zenvonix.Modules.Pets.Server;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Pets;

/// <summary>
/// Cosmetic pets: entity, behaviors, AI tasks, commands, network and GUI.
/// </summary>
public class PetsModule : IModule
{
    public string Name => "Pets";

    /// <summary>
    /// Set only on the server side. It stays null on the client and whenever pets are disabled,
    /// which is why Dispose uses null-conditional calls.
    /// </summary>
    private PetManager? petManager;
    /// <summary>
    /// Set only on the client side. It stays null on the server and when the module is disabled.
    /// </summary>
    private PetHeartRenderer? heartRenderer;

    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        // Returning here skips every registration below, so no pet entity, behavior, command or
        // hotkey exists and both fields stay null.
        if (!ZenvoNix.Config.EnablePets)
        {
            api.Logger.Notification("[Pets] Disabled by config (EnablePets=false)");
            return;
        }

        // Common-side: registered on both sides.
        api.RegisterEntity("EntityCosmeticPet", typeof(EntityCosmeticPet));
        // These codes are the names looked up when entity definitions are loaded. Renaming one
        // means any definition still using the old code no longer resolves.
        api.RegisterEntityBehaviorClass("cyterexcosmeticpet", typeof(EntityBehaviorCosmeticPet));
        api.RegisterEntityBehaviorClass("cyterexpetflight", typeof(EntityBehaviorPetFlight));
        api.RegisterMountable("cyterexpetperch", PetPerchSeat.Resolve);
        AiTaskRegistry.Register<AiTaskPetFollow>("cyterexpetfollow");
        AiTaskRegistry.Register<AiTaskPetRest>("cyterexpetrest");
        AiTaskRegistry.Register<AiTaskPetRareIdle>("cyterexpetrareidle");
        AiTaskRegistry.Register<AiTaskPetWander>("cyterexpetwander");
        AiTaskRegistry.Register<AiTaskPetLook>("cyterexpetlook");

        if (api is ICoreServerAPI sapi)
        {
            var catalog = new PetCatalog();
            // The manager, service, commands and network all receive this same instance, but it is
            // filled only when RunGame fires. Anything reading it before then sees it unbuilt.
            sapi.Event.ServerRunPhase(EnumServerRunPhase.RunGame, () => catalog.Build(sapi));

            petManager = new PetManager(sapi, catalog);
            var service = new PetService(sapi, catalog, petManager);
            petManager.Register();
            new PetCommands(sapi, service, catalog).Register();
            new PetNetwork(sapi, service);

            // QuestActions must exist before RegisterAction; fall back to GameReady when this loads first.
            try
            {
                // If this throws, the whole registration is queued again for GameReady instead of
                // failing module start-up.
                PetActionRegistrar.RegisterPetActions(sapi, service);
            }
            catch (Exception e)
            {
                sapi.Logger.Warning("[Pets] QuestSystem not ready at Initialize, retrying at GameReady: {0}", e.Message);
                sapi.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () => PetActionRegistrar.RegisterPetActions(sapi, service));
            }

            // Promo reward registration always waits for GameReady and is not tried earlier.
            sapi.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () => PetActionRegistrar.RegisterPromoRewardType(sapi, service));

            // Own profile tab.
            PetsProfileTab.RegisterTabProvider(api);
            sapi.Logger.Notification("[Pets] Server initialized");
        }
        else if (api is ICoreClientAPI capi)
        {
            new PetNetwork(capi);
            heartRenderer = new PetHeartRenderer(capi);
            // P opens the command wheel for your active pet.
            capi.Input.RegisterHotKey("cyterexpetcommands", Lang.Get("zenvonix:pets-hotkey-commands"), GlKeys.P);
            capi.Input.SetHotKeyHandler("cyterexpetcommands", _ =>
            {
                var player = capi.World.Player;
                if (player == null) return false;
                // There can be several; pick the nearest one that's actually ours.
                Vintagestory.API.Common.Entities.Entity? pet = null;
                // Starts as the squared limit, so only pets closer than 64 blocks count. For
                // example, a pet 10 blocks away gives 100, which is below 4096, and is picked; one
                // 70 blocks away gives 4900 and is ignored.
                double best = 64d * 64d;
                foreach (var e in capi.World.LoadedEntities.Values)
                {
                    var b = e.GetBehavior<EntityBehaviorCosmeticPet>();
                    // Skips entities without the pet behavior and pets owned by any other player
                    // UID.
                    if (b == null || b.OwnerUid != player.PlayerUID) continue;
                    double d = e.Pos.SquareDistanceTo(player.Entity.Pos.XYZ);
                    if (d < best) { best = d; pet = e; }
                }
                // Returning false reports the key as unhandled when no owned pet is in range.
                if (pet == null) return false;
                PetCommandWheel.TryOpen(capi, pet);
                return true;
            });
            capi.Event.LevelFinalize += () =>
            {
                // The client builds a separate catalog that is not kept in a field. Nothing here
                // shares it with the server-side instance.
                new PetCatalog().Build(capi);
                PetsProfileTab.ClientLevelFinalize(capi);
            };
            // The Harmony patches are applied on the client only.
            PetPerchScalePatch.ApplyManualPatches(harmony, capi.Logger);
            capi.Logger.Notification("[Pets] Client initialized");
        }
    }

    public void Dispose(Harmony harmony)
    {
        // Each reference is cleared after disposal, so a second Dispose call does nothing.
        petManager?.Dispose();
        petManager = null;
        heartRenderer?.Dispose();
        heartRenderer = null;
    }
}
