using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>Marks an encounter boss: its kill counts for the active-encounter kill objective.</summary>
    public class EntityBehaviorBossCombatMarker : EntityBehavior
    {
        public EntityBehaviorBossCombatMarker(Entity entity) : base(entity) { }
        public override string PropertyName() => "bosscombatmarker";
    }
}
