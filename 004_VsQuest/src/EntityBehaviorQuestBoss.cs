using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>Marks a quest boss: its name is shown through the quest mob names.</summary>
    public class EntityBehaviorQuestBoss : EntityBehavior
    {
        public EntityBehaviorQuestBoss(Entity entity) : base(entity) { }
        public override string PropertyName() => "questboss";
    }
}
