using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest.Combat
{
    /// <summary>
    /// Finds the living creatures (players and mobs) around a caster for area abilities.
    /// </summary>
    public static class BossTargetingSystem
    {
        /// <summary>Calls action for each living EntityAgent within radius of the entity's position, the entity included.</summary>
        public static void ForEachAgentAround(Entity entity, float radius, Action<EntityAgent> action)
        {
            if (entity?.World == null || action == null || radius <= 0) return;
            var found = entity.World.GetEntitiesAround(entity.Pos.XYZ, radius, radius, e => e is EntityAgent && e.Alive);
            if (found == null) return;
            foreach (var e in found)
            {
                if (e.Pos.Dimension != entity.Pos.Dimension) continue;
                action((EntityAgent)e);
            }
        }
    }
}
