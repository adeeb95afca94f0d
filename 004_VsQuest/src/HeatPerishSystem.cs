/*
 * Lowers food perish speed in hot air for players whose equipped gear carries heat-perish
 * reduction. Every five seconds the server sums that reduction over each player's character
 * inventory, turns it into a factor with SpeedFactor and stores it on the player's watched
 * attributes. Each player inventory gets a transition speed handler that reads that attribute
 * back. The server hooks inventories on every update and the client polls once a second, and a
 * weak table keeps any inventory from being hooked twice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Slows food spoilage in hot air while gear carries heatperishreduction.
    /// The server publishes the current perish factor on its player's watched attributes; the
    /// player's inventories read that value through a transition speed hook on both sides.
    /// </summary>
    public class HeatPerishSystem : ModSystem
    {
        public const string AttrHeatPerishReduction = "heatperishreduction";
        public const string FactorAttribute = "brinevan:heatperish";

        private const int TickMs = 5000;

        private ICoreAPI api;
        /// <summary>
        /// Weak keys let unloaded inventories be collected while still recording which ones already
        /// carry the handler.
        /// </summary>
        private readonly ConditionalWeakTable<InventoryBase, object> hooked = new();

        public override void Start(ICoreAPI api) => this.api = api;

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            sapi.Event.RegisterGameTickListener(_ =>
            {
                foreach (var p in sapi.World.AllOnlinePlayers)
                    if (p is IServerPlayer sp && sp.Entity != null) Update(sapi, sp);
            }, TickMs);
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            // Hooks the local player's inventories as they become available.
            capi.Event.RegisterGameTickListener(_ =>
            {
                if (capi.World.Player != null) Hook(capi.World.Player);
            }, 1000);
        }

        /// <summary>
        /// Reduction is capped at 0.95, so the factor never drops below 0.05. Example: reduction
        /// 0.5 at temperature 32.5 gives HeatFactor (32.5 - 25) / 15 = 0.5 and a factor of 1 - 0.25
        /// = 0.75.
        /// </summary>
        public static float SpeedFactor(float reduction, float temperature) =>
            1f - Math.Clamp(reduction, 0f, 0.95f) * HeatHungerSystem.HeatFactor(temperature);

        private void Update(ICoreServerAPI sapi, IServerPlayer player)
        {
            Hook(player);

            float reduction = 0f;
            IInventory inv = player.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
            if (inv != null)
                foreach (var slot in inv)
                    if (slot?.Itemstack != null)
                        reduction += ItemAttributeUtils.GetAttributeFloatScaled(slot.Itemstack, AttrHeatPerishReduction, 0f);

            float factor = 1f;
            // Without any gear reduction the climate lookup is skipped and the factor stays 1.
            if (reduction > 0f)
            {
                ClimateCondition cond = sapi.World.BlockAccessor.GetClimateAt(
                    player.Entity.Pos.AsBlockPos, EnumGetClimateMode.NowValues);
                factor = SpeedFactor(reduction, cond?.Temperature ?? 0f);
            }

            SyncedTreeAttribute attr = player.Entity.WatchedAttributes;
            // Changes under 0.005 are not written, which avoids resyncing the attribute on every
            // tick for tiny temperature drifts.
            if (Math.Abs(attr.GetFloat(FactorAttribute, 1f) - factor) < 0.005f) return;
            attr.SetFloat(FactorAttribute, factor);
            attr.MarkPathDirty(FactorAttribute);
        }

        private void Hook(IPlayer player)
        {
            Dictionary<string, IInventory> by = player?.InventoryManager?.Inventories;
            if (by == null) return;
            foreach (IInventory inv in by.Values)
            {
                if (inv is not InventoryBasePlayer pinv || hooked.TryGetValue(pinv, out _)) continue;
                hooked.Add(pinv, null);
                // Non-perish transitions get 1. For perishing, the factor is read from the
                // player's synced attribute on each call, so later updates take effect without
                // rehooking.
                pinv.OnAcquireTransitionSpeed += (type, stack, mul) => type != EnumTransitionType.Perish ? 1f :
                    (player.Entity?.WatchedAttributes?.GetFloat(FactorAttribute, 1f) ?? 1f);
            }
        }
    }
}
