/*
 * Lets boss behaviors read the entity's health from its watched "health" tree, and reach the
 * server API through Sapi.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Base of the boss behaviors: gives the server API of the boss's world (null on the client).
    /// </summary>
    public abstract class EntityBehaviorBossBase : EntityBehavior
    {
        protected EntityBehaviorBossBase(Entity entity) : base(entity) { }

        protected ICoreServerAPI Sapi => entity?.Api as ICoreServerAPI;

        protected float GetEntityHealth()
        {
            // Returns 0 when the entity, its watched attributes or the health tree is missing.
            var health = entity?.WatchedAttributes?.GetTreeAttribute("health");
            return health?.GetFloat("currenthealth", 0f) ?? 0f;
        }

        protected bool TryGetHealthFraction(out float fraction)
        {
            // The fraction stays 1 and the method returns false when there is no health tree, or
            // when maxhealth is 0 or less. A missing currenthealth counts as full, so 250 of 1000
            // gives 0.25.
            fraction = 1f;
            var health = entity?.WatchedAttributes?.GetTreeAttribute("health");
            if (health == null) return false;
            float max = health.GetFloat("maxhealth", 0f);
            if (max <= 0f) return false;
            fraction = health.GetFloat("currenthealth", max) / max;
            return true;
        }
    }
}
