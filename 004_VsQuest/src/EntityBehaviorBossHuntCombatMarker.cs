using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>Marks a hunted (ambient) boss: its kill counts for the active-encounter kill objective.</summary>
    public class EntityBehaviorBossHuntCombatMarker : EntityBehavior
    {
        public EntityBehaviorBossHuntCombatMarker(Entity entity) : base(entity) { }
        public override string PropertyName() => "bosshuntcombatmarker";
    }
}
