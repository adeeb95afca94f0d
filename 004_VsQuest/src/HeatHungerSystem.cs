using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Passive hunger drain from excess heat (heat-hunger): while any equipped gear carries the
    /// heathungerreduction attribute and the player stands in hot air, the EntityStats-only
    /// hungerrate contribution scales with local temperature.
    /// Temperature curve: no drain at/below MinTemp, full drain at MaxTemp.
    /// </summary>
    public class HeatHungerSystem : ModSystem
    {
        /// <summary>Item attribute summed over equipped gear.</summary>
        public const string AttrHeatHungerReduction = "heathungerreduction";

        /// <summary>EntityStats source id for the passive hungerrate contribution.</summary>
        public const string StatSource = "brinevan:heathunger";

        /// <summary>Below this air temperature the effect is fully inactive (cap).</summary>
        public const float MinTemp = 25f;

        /// <summary>At or above this air temperature the effect peaks at full strength.</summary>
        public const float MaxTemp = 40f;

        private const int TickMs = 5000;

        private ICoreServerAPI sapi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Runs every 5 seconds. The stat is set and removed in place, so repeated ticks do not
            // stack.
            api.Event.RegisterGameTickListener(_ => UpdateAll(), TickMs);
        }

        /// <summary>0 = cool (temp &lt;= MinTemp), linear ramp to 1 at MaxTemp.</summary>
        public static float HeatFactor(float temperature) =>
            Math.Clamp((temperature - MinTemp) / (MaxTemp - MinTemp), 0f, 1f);

        private void UpdateAll()
        {
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (p is IServerPlayer sp && sp.Entity?.Stats != null) Update(sp);
            }
        }

        private void Update(IServerPlayer player)
        {
            var stats = player.Entity.Stats;

            // Sum equipped (character inventory) pieces' heat-hunger reduction.
            float totalReduction = 0f;
            IInventory inv = player.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
            if (inv != null)
            {
                foreach (var slot in inv)
                {
                    if (slot?.Itemstack == null) continue;
                    totalReduction += ItemAttributeUtils.GetAttributeFloatScaled(slot.Itemstack, AttrHeatHungerReduction, 0f);
                }
            }

            // With no reduction gear worn, any leftover contribution is removed, for example after
            // gear is unequipped.
            if (totalReduction <= 0f) { stats.Remove("hungerrate", StatSource); return; }

            ClimateCondition cond = sapi.World.BlockAccessor.GetClimateAt(
                player.Entity.Pos.AsBlockPos, EnumGetClimateMode.NowValues);
            // The value is negated so the reduction lowers hungerrate. Missing climate data counts
            // as 0°, which means no drain.
            float drain = -totalReduction * HeatFactor(cond?.Temperature ?? 0f);

            // A zero drain removes the source instead of storing a zero entry.
            if (drain == 0f) stats.Remove("hungerrate", StatSource);
            else stats.Set("hungerrate", StatSource, drain, persistent: true);
        }
    }
}
