#nullable enable

using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest;

/// <summary>
/// Pulls every dropped item inside <c>radius</c> to the caster in a staggered sequence of
/// small, colored puffs — each a visible "gust" that meets the item and recedes carrying
/// it, then deposits it in the inventory. Staggering means dozens of nearby items don't
/// instant-vanish in one frame; each gets its own wisp on its own flight.
/// Config: "radius" (blocks), "maxItems", "stepMs" (ms between items), "particleColor"
/// (#AARRGGBB; default pale blue).
/// </summary>
public class GatherItemsEffect : ActiveAbilityEffectBase
{
    public override string Type => "GatherItems";
    // Flight time of each gust.
    private const float FlightSec = 0.55f;

    public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
    {
        if (ctx?.Source is not EntityPlayer player
            || player.Player is not IServerPlayer sp
            || ctx.Sapi == null)
            return;

        var sapi = ctx.Sapi;
        float radius = GetParam(ctx, effect, "radius", 10f);
        // The float parameter is truncated toward zero, so 3.9 becomes 3; zero or a negative value
        // empties the list before any callback is registered.
        int maxItems = (int)GetParam(ctx, effect, "maxItems", 64f);
        // Clamped to at least 10 ms so items still stagger; with the default 30 ms, the tenth item
        // (index 9) starts its gust 270 ms after the cast.
        int stepMs = Math.Max(10, (int)GetParam(ctx, effect, "stepMs", 30f));
        int color = ParseColor(effect?.GetArg("particleColor", ""));
        // ParseColor returns -1 when no usable color is given, so a value that parses to exactly
        // -1 also falls back to the default.
        if (color == -1) color = ColorUtil.ToRgba(220, 120, 196, 232);

        var items = FindItems(sapi, player, radius);
        // Items are already sorted nearest first, so trimming the tail keeps the closest maxItems
        // drops.
        if (items.Count > maxItems)
            items.RemoveRange(maxItems, items.Count - maxItems);

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Each item gets its own delayed callback at i * stepMs, so index 0 fires at once and
            // later items follow in distance order.
            sapi.Event.RegisterCallback(_ =>
            {
                // Rechecked at fire time because the item may have been picked up, merged or
                // despawned, or the player may have died, during the delay.
                if (!(player.Alive && item.Alive && item.CanCollect(player))
                    || item.Itemstack == null)
                    return;

                // The stack reference is captured before Die so the delayed hand-over still has it
                // after the entity is gone.
                var stack = item.Itemstack;
                var from = item.Pos.XYZ.Add(0, 0.2, 0);
                Gust(sapi, from, player, color, stack);
                // The entity is removed now while the stack travels with the gust; it must not
                // stay collectable or it could be picked up twice.
                item.Die(EnumDespawnReason.PickedUp, null);

                // Hand the stack over once the gust has arrived; drop it at the
                // player's feet if the inventory is full or the player died meanwhile.
                sapi.Event.RegisterCallback(__ =>
                {
                    // 550 ms matches FlightSec, so the stack arrives as the particles do; on
                    // failure it is respawned rather than lost.
                    if (!player.Alive || !sp.InventoryManager.TryGiveItemstack(stack, true))
                        sapi.World.SpawnItemEntity(stack, player.Pos.XYZ.Add(0, 0.3, 0), null);
                }, 550);
            }, i * stepMs);
        }
    }

    /// <summary>Live, withdrawable item entities within <c>radius</c>, nearest first.</summary>
    public static List<EntityItem> FindItems(ICoreServerAPI sapi, EntityPlayer by, float radius)
    {
        var found = new List<EntityItem>();

        foreach (var e in sapi.World.GetEntitiesAround(
                     by.Pos.XYZ, radius, radius, ent => ent is EntityItem))
        {
            // GetEntitiesAround searches a box, so the squared-distance test trims the corners to
            // a true sphere of radius.
            if (e is EntityItem item && item.Alive
                    && item.Itemstack != null
                    && item.CanCollect(by)
                    && item.Pos.XYZ.SquareDistanceTo(by.Pos.XYZ) <= radius * radius)
                found.Add(item);
        }

        Vec3d at = by.Pos.XYZ;
        // Squared distances keep the ordering of real distances without a square root per
        // comparison.
        found.Sort((a, b) => a.Pos.XYZ
            .SquareDistanceTo(at)
            .CompareTo(b.Pos.XYZ.SquareDistanceTo(at)));

        return found;
    }

    // Puffs at the item and flies it back toward the player.
    private static void Gust(ICoreServerAPI sapi, Vec3d from, EntityPlayer to, int color, ItemStack stack)
    {
        // Aims at about chest height; dividing the offset by FlightSec gives a velocity that
        // covers it in 0.55 s, e.g. 2.2 blocks becomes 4 blocks per second.
        var velocity = to.Pos.XYZ.Add(0, 1.1, 0).Sub(from);
        var vel = new Vec3f(
            (float)(velocity.X / FlightSec),
            (float)(velocity.Y / FlightSec),
            (float)(velocity.Z / FlightSec));

        StaffFx.Puff(sapi, from, 0.3, 0.3,
            color, 8, 0.4f, 0f, 0.15f);

        sapi.World.SpawnParticles(
            new ParticleEffectBuilder()
                .Count(8, 12)
                .Color(color)
                .Position(from.AddCopy(-0.15, -0.10, -0.15),
                          from.AddCopy( 0.15,  0.20,  0.15))
                .Velocity(vel.Clone().Mul(0.85f), vel.Clone().Mul(1.05f))
                .Life(FlightSec)
                .Gravity(0)
                .Size(0.30f, 0.12f)
                .Quad()
                .Build(),
            null);

        // Mirror the item's own texture.
        sapi.World.SpawnCubeParticles(from, stack, 0.15f, 4, 0.5f,
            null, vel.Clone().Add(0, 0.25f, 0));
    }
}
