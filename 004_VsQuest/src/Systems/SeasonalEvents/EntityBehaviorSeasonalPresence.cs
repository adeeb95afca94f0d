using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.SeasonalEvents
{
    /// <summary>
    /// Shared behavior for every seasonal-event mob: automatic retirement outside the event
    /// window. Attributes:
    ///
    /// - eventId (required): the SeasonalEventCalendar id; the mob is stashed as soon as
    ///   the event is no longer active.
    /// - unique (default false): whether only one instance per eventId is meant to exist.
    /// </summary>
    public class EntityBehaviorSeasonalPresence : EntityBehavior
    {
        private string eventId;
        private float sinceCheck;

        public string EventId => eventId;

        /// <summary>True = one alive instance per eventId.</summary>
        public bool Unique { get; private set; }

        public EntityBehaviorSeasonalPresence(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "seasonalpresence";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            eventId = attributes["eventId"].AsString(null);
            Unique = attributes["unique"].AsBool(false);
        }

        public override void OnGameTick(float deltaTime)
        {
            // Retirement runs only on the server, only for living mobs, and only when an eventId
            // is set.
            if (entity.Api.Side != EnumAppSide.Server || !entity.Alive || string.IsNullOrWhiteSpace(eventId)) return;

            // Accumulated tick time limits the calendar check to once every 5 seconds.
            sinceCheck += deltaTime;
            if (sinceCheck < 5f) return;
            sinceCheck = 0f;

            if (SeasonalEventCalendar.IsActive(eventId)) return;
            // An admin override that forces the event off also stashes the mob. Nothing happens if
            // the mod system is absent.
            entity.Api.ModLoader.GetModSystem<SeasonalEventSystem>(true)?.Stash(entity, eventId);
        }
    }
}
