/*
 * Drives hand-turned querns in the cabin house. While the right mouse button is held on a quern,
 * the client sends a grind packet at most every 200 ms, and it sends a stop packet when the button
 * is released or the aim changes. The server records each grinding player in quernHands with a 700
 * ms expiry that each grind packet renews. AdvanceQuernInteraction then ticks querns that have
 * live hands and winds down querns left without any. The forge display is republished when a quern
 * starts or stops turning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin
{
    void HandleQuern(IServerPlayer player, byte[] data)
    {
        if (house is null || player is null || !LargeWorkshopWire.TryClose(data, out var request) ||
            request.Cabin != CabinIdentity || player.Entity.Controls.ShiftKey ||
            !CanInteractWithWorkplace(player, request.Module) ||
            !house.Furnishings.TryGetPlacement(request.Module, out var placement) ||
            placement.Kind != LargeHouseModuleKind.Quern ||
            !house.Workplaces.TryLoad(request.Module, out var loaded, false)) return;
        // A player turns only one quern at a time. Switching modules drops the old hand, and if
        // nobody else is on the old quern, it advances that quern by a tiny step with grinding
        // off.
        if (quernHands.TryGetValue(player.PlayerUID, out var previous) &&
            previous.Module != request.Module)
        {
            quernHands.Remove(player.PlayerUID);
            if (!quernHands.Values.Any(h => h.Module == previous.Module))
                house.Workplaces.AdvanceHandQuern(previous.Module, 0.001f, false);
        }
        // The 700 ms expiry outlasts the client's 200 ms resend interval, so a steady stream of
        // grind packets keeps the hand alive.
        quernHands[player.PlayerUID] = (player, request.Module,
            Api.World.ElapsedMilliseconds + 700L);
        // The display is republished only when SetGrinding returns true.
        if (LargeQuernFurniture.SetGrinding(loaded.Owner, true)) PublishForgeDisplay();
    }

    void StopQuern(IServerPlayer player, byte[] data)
    {
        if (house is null || player is null || !LargeWorkshopWire.TryClose(data, out var request) ||
            request.Cabin != CabinIdentity ||
            !quernHands.TryGetValue(player.PlayerUID, out var hand) ||
            hand.Module != request.Module) return;
        quernHands.Remove(player.PlayerUID);
        // Another player still on this quern keeps it turning, so only the last hand to leave
        // stops it.
        if (quernHands.Values.Any(h => h.Module == request.Module)) return;
        house.Workplaces.AdvanceHandQuern(request.Module, 0.001f, false);
        PublishForgeDisplay();
    }

    void AdvanceQuernInteraction(float dt)
    {
        if (Api is ICoreClientAPI client)
        {
            // The client-side mold interaction runs on this same tick.
            AdvanceMoldInteraction();
            if (clientQuern == Guid.Empty) return;
            var player = client.World.Player;
            var selection = player.Entity.EntitySelection;
            if (!client.Input.MouseButton.Right)
            {
                SendQuern(client, LargeQuernWire.Stop, clientQuern);
                clientQuern = Guid.Empty;
                return;
            }
            // Holding shift, aiming away from this cabin, or aiming at a different module ends the
            // grind, the same as releasing the button.
            if (player.Entity.Controls.ShiftKey || selection?.Entity != this ||
                !Picking.TryTarget(selection.SelectionBoxIndex, out var module, out _, out _) ||
                module != clientQuern)
            {
                SendQuern(client, LargeQuernWire.Stop, clientQuern);
                clientQuern = Guid.Empty;
                return;
            }
            // Throttles grind packets to one per 200 ms of world time.
            if (client.World.ElapsedMilliseconds < nextQuernRequest) return;
            nextQuernRequest = client.World.ElapsedMilliseconds + 200L;
            clientQuernAt = client.World.ElapsedMilliseconds;
            SendQuern(client, LargeQuernWire.Grind, clientQuern);
            return;
        }
        // A non-finite or non-positive dt is rejected, so a bad frame time cannot advance querns.
        if (house is null || Api is not ICoreServerAPI || !float.IsFinite(dt) || dt <= 0f ||
            quernHands.Count == 0) return;
        // Each frame adds at most 0.5 s, and work runs once 0.1 s has built up. For example, two
        // frames of 0.06 s fire on the second frame with elapsed 0.12.
        quernSeconds += Math.Min(dt, 0.5f);
        if (quernSeconds < 0.1f) return;
        float elapsed = Math.Min(quernSeconds, 0.5f);
        quernSeconds = 0f;
        var active = new HashSet<Guid>();
        var stale = new HashSet<Guid>();
        // Iterates a copy so expired hands can be removed from quernHands inside the loop.
        foreach (var entry in new List<KeyValuePair<string, (IServerPlayer Player, Guid Module, long Expires)>>(quernHands))
        {
            var hand = entry.Value;
            // A hand is dropped when it has expired, its uid now maps to a different player
            // object, shift is held, or the player may no longer use the quern.
            if (hand.Expires < Api.World.ElapsedMilliseconds ||
                Api.World.PlayerByUid(entry.Key) != hand.Player ||
                hand.Player.Entity.Controls.ShiftKey ||
                !CanInteractWithWorkplace(hand.Player, hand.Module))
            {
                quernHands.Remove(entry.Key);
                stale.Add(hand.Module);
                continue;
            }
            active.Add(hand.Module);
        }
        bool changed = false;
        // Checks whether GrindSpeed is positive before and after advancing, so changed is set only
        // when a quern starts or stops turning.
        void Advance(Guid id, bool grind)
        {
            bool was = house.Workplaces.TryReadLoaded(id, out var loaded) &&
                loaded.Native is BlockEntityQuern { GrindSpeed: > 0 };
            house.Workplaces.AdvanceHandQuern(id, elapsed, grind);
            bool now = house.Workplaces.TryReadLoaded(id, out loaded) &&
                loaded.Native is BlockEntityQuern { GrindSpeed: > 0 };
            changed |= was != now;
        }
        // A module with both a stale and a live hand is advanced only once, as active.
        foreach (var id in stale) if (!active.Contains(id)) Advance(id, false);
        foreach (var id in active) Advance(id, true);
        if (changed) PublishForgeDisplay();
    }
}
