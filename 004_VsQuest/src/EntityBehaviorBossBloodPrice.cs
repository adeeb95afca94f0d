using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>
    /// Blood Price: the boss keeps a meter of the damage it has dealt to players (fed by the
    /// ReceiveDamage patch), kept in its watched attributes so the clients see it.
    /// </summary>
    public class EntityBehaviorBossBloodPrice : EntityBehaviorBossBase
    {
        public const string MeterKey = "bossbloodprice-meter";

        public EntityBehaviorBossBloodPrice(Entity entity) : base(entity) { }

        public override string PropertyName() => "bossbloodprice";

        public float Meter => entity.WatchedAttributes.GetFloat(MeterKey);

        public void OnBossDealtDamage(float damage)
        {
            if (damage <= 0f || !entity.Alive) return;
            entity.WatchedAttributes.SetFloat(MeterKey, Meter + damage);
            entity.WatchedAttributes.MarkPathDirty(MeterKey);
        }
    }
}
