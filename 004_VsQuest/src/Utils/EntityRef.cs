using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest.Utils
{
    /// <summary>
    /// Value-type wrapper for a captured Entity reference. Use whenever a
    /// closure (e.g. deferred-work lambda) needs to hold a reference to an
    /// entity with intent to dereference it later.
    ///
    /// Why this exists:
    ///   - Holding `Entity` directly keeps the C# object graph rooted across
    ///     ticks; VS's engine already reuses Entity slots when entities
    ///     despawn, so a stale reference can mutate the *next* occupant of
    ///     that slot.
    ///   - EntityRef holds only (id, optional code). Resolve() at use time
    ///     returns null when the entity has despawned or the slot was reused.
    /// </summary>
    public readonly struct EntityRef
    {
        /// <summary>
        /// 0 or a negative value marks an empty reference; real entities are assumed to have
        /// positive ids.
        /// </summary>
        public readonly long EntityId;
        /// <summary>
        /// Optional code captured at construction. When non-null, also used
        /// as a sanity check during Resolve to defend against slot reuse.
        /// </summary>
        public readonly string Code;

        /// <summary>
        /// Accepts null and yields an empty reference instead of throwing.
        /// </summary>
        public EntityRef(Entity entity)
        {
            EntityId = entity?.EntityId ?? 0L;
            // Code stays null when the entity has no code, which disables the code check in
            // Resolve.
            Code     = entity?.Code?.ToString();
        }

        /// <summary>
        /// True when the reference is empty (entity was null at capture).
        /// </summary>
        public bool IsEmpty => EntityId <= 0L;

        /// <summary>
        /// Looks up the entity by id and verifies its Code matches the
        /// captured code (when one was captured). Returns null if the entity
        /// has despawned, the slot has been reused, or the captured reference
        /// was empty.
        /// </summary>
        /// <param name="world">IWorldAccessor — pass `companion.World` or similar.</param>
        public Entity Resolve(IWorldAccessor world)
        {
            if (EntityId <= 0L) return null;
            Entity entity = world?.GetEntityById(EntityId);
            if (entity == null) return null;
            // A matching id with a different code means another entity now holds the id, so it is
            // treated as gone.
            if (Code != null && entity.Code?.ToString() != Code) return null;
            return entity;
        }

        /// <summary>
        /// Combined lookup + Alive check. Use at the start of any deferred
        /// task that needs an alive entity to act on.
        /// </summary>
        public Entity ResolveAlive(IWorldAccessor world)
        {
            // A dead but not yet removed entity still resolves; this filters it out.
            Entity entity = Resolve(world);
            return (entity != null && entity.Alive) ? entity : null;
        }
    }
}
