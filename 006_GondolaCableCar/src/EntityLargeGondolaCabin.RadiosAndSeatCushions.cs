/*
 * Publishes radio furniture settings and handles seat cushion changes for the cabin house. The
 * server copies each valid radio's settings into a versioned tree under PublicRadiosKey in the
 * watched attributes, and RadioSettings reads one module back, rejecting data that fails
 * validation. The client sends a cushion change along with the layout and visual revisions it saw.
 * The server applies it through a lazily created LargeSeatCushionTransfer and republishes the
 * layout when something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin
{
    internal IReadOnlyList<LargeHouseModulePlacement> RadioPlacements
    {
        get
        {
            var layout = PublicHouseLayout;
            // The filtered radio list is rebuilt only when PublicHouseLayout returns a different
            // list instance.
            if (!ReferenceEquals(layout, radioLayout))
            {
                radioLayout = layout;
                radioPlacements = Array.AsReadOnly(layout
                    .Where(m => m.Kind == LargeHouseModuleKind.Radio).ToArray());
            }
            return radioPlacements;
        }
    }

    internal void PublishLargeRadios()
    {
        if (house is null) return;
        var attribute = new TreeAttribute();
        attribute.SetInt("version", 1);
        var modules = new TreeAttribute();
        // Only radios whose furnishing item resolves and whose settings pass ValidState are
        // published; the rest are left out of the tree.
        foreach (var placement in house.Furnishings.Placements)
        {
            if (placement.Kind != LargeHouseModuleKind.Radio ||
                !house.Furnishings.TryGet(placement.Id, out var item)) continue;
            var settings = LargeRadioFurniture.Settings(item);
            if (!LargeRadioFurniture.ValidState(settings)) continue;
            var module = new TreeAttribute();
            module.SetString("token", settings.GetString("token"));
            module.SetString("frequency", settings.GetString("frequency"));
            module.SetBool("enabled", settings.GetBool("enabled"));
            module.SetInt("range", settings.GetInt("range"));
            module.SetInt("volume", settings.GetInt("volume"));
            module.SetString("station", settings.GetString("station", ""));
            // Modules are keyed by the id in N format, 32 hex digits without hyphens, which is the
            // same key RadioSettings looks up.
            modules[placement.Id.ToString("N")] = module;
        }
        attribute["modules"] = modules;
        WatchedAttributes[PublicRadiosKey] = attribute;
        WatchedAttributes.MarkPathDirty(PublicRadiosKey);
    }

    internal ITreeAttribute? RadioSettings(Guid module)
    {
        var attribute = WatchedAttributes.GetTreeAttribute(PublicRadiosKey);
        var modules = attribute?.GetTreeAttribute("modules");
        var settings = modules?.GetTreeAttribute(module.ToString("N"));
        // Returns null unless the version is 1, the tree holds at most 512 modules, and this
        // module's settings are valid.
        return attribute?.GetInt("version") != 1 ||
            modules is null || modules.Count > 512 ||
            !LargeRadioFurniture.ValidState(settings) ? null : settings;
    }

    internal void RequestSeatCushion(Guid module)
    {
        if (Api is not ICoreClientAPI client || CabinIdentity == Guid.Empty ||
            !IsCurrentHouseSeat(module)) return;
        var layout = WatchedAttributes.GetTreeAttribute(PublicLayoutKey);
        long revision = layout?.GetLong("revision", -1) ?? -1;
        // The visual revision defaults to 0, while the layout revision defaults to -1; only the
        // layout revision decides whether the request is sent.
        long visual = layout?.GetLong("visualRevision", 0) ?? 0;
        if (revision >= 0)
            client.Network.SendEntityPacket(EntityId, LargeSeatCushionWire.Change,
                LargeSeatCushionWire.Encode(new LargeSeatCushionRequest(
                    CabinIdentity, module, revision, visual)));
    }

    void HandleSeatCushion(IServerPlayer player, byte[] data)
    {
        // Unlike seat use, a cushion change requires shift to be held.
        if (Api is not ICoreServerAPI || house is null || player?.Entity is null ||
            !player.Entity.Controls.ShiftKey ||
            !LargeSeatCushionWire.TryRead(data, out var request) ||
            request.Cabin != CabinIdentity ||
            !CanInteractWithWorkplace(player, request.Module)) return;
        bool changed = false;
        try
        {
            // Created once and reused, with IsHouseSeatOccupied passed in as a callback.
            seatCushions ??= new LargeSeatCushionTransfer(Api, house.Furnishings,
                IsHouseSeatOccupied);
            // Because publishing happens in finally, a change that was reported still reaches
            // clients even if a later step throws.
            seatCushions.TryChange(request.Module, request.LayoutRevision,
                request.VisualRevision,
                player.InventoryManager.ActiveHotbarSlot,
                player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                out changed, SmallSpoolPayment.PlayerSlots(player));
        }
        finally { if (changed) PublishHouseLayout(); }
    }
}
