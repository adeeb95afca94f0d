using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Enrage state of a boss entity, kept in its watched attribute "brinevan:bossenraged" so the
    /// encounter and the client see it.
    /// </summary>
    public class EntityBehaviorBossEnrage : EntityBehavior
    {
        private const string EnragedKey = "brinevan:bossenraged";

        public EntityBehaviorBossEnrage(Entity entity) : base(entity) { }
        public override string PropertyName() => "bossenrage";

        public bool IsEnraged
        {
            get => entity?.WatchedAttributes?.GetBool(EnragedKey, false) == true;
            set
            {
                entity.WatchedAttributes.SetBool(EnragedKey, value);
                entity.WatchedAttributes.MarkPathDirty(EnragedKey);
            }
        }
    }
}
