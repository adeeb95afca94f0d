using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Marks an entity as the target of kill quests and encounters. Its id comes from the
    /// behavior's "targetId" attribute, else from the kill-action id the spawner wrote on it.
    /// </summary>
    public class EntityBehaviorQuestTarget : EntityBehavior
    {
        private const string SpawnerAnchorKey = "brinevan:questtarget:spawneranchor";
        private string targetId;

        public EntityBehaviorQuestTarget(Entity entity) : base(entity) { }

        public override string PropertyName() => "questtarget";

        public string TargetId => !string.IsNullOrWhiteSpace(targetId)
            ? targetId
            : entity?.WatchedAttributes?.GetString(VsQuest.Systems.EncounterEngine.EncounterAttrKeys.KillActionTargetId);

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            targetId = attributes?["targetId"].AsString(null);
        }

        /// <summary>A hit on the target is handed to the combat quest modules (boss fights and their challenges).</summary>
        public override void OnEntityReceiveDamage(Vintagestory.API.Common.DamageSource damageSource, ref float damage)
        {
            if (!(entity?.Api is Vintagestory.API.Server.ICoreServerAPI sapi)) return;
            foreach (var module in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<VsQuest.Systems.Interfaces.ICombatQuestModule>(sapi.ModLoader.Systems)))
                module.OnBossDamaged(entity, damageSource, damage);
        }

        /// <summary>Records the block the entity was spawned from, so it can be led back there.</summary>
        public static void SetSpawnerAnchor(Entity entity, BlockPos pos)
        {
            if (entity?.WatchedAttributes == null || pos == null) return;
            var tree = new TreeAttribute();
            tree.SetInt("x", pos.X);
            tree.SetInt("y", pos.Y);
            tree.SetInt("z", pos.Z);
            tree.SetInt("dim", pos.dimension);
            entity.WatchedAttributes[SpawnerAnchorKey] = tree;
            entity.WatchedAttributes.MarkPathDirty(SpawnerAnchorKey);
        }

        public static BlockPos GetSpawnerAnchor(Entity entity)
        {
            var tree = entity?.WatchedAttributes?.GetTreeAttribute(SpawnerAnchorKey);
            if (tree == null) return null;
            return new BlockPos(tree.GetInt("x"), tree.GetInt("y"), tree.GetInt("z"), tree.GetInt("dim"));
        }
    }

    public static class EntityQuestTargetExtensions
    {
        /// <summary>The quest target id of the entity, or null when it is no quest target.</summary>
        public static string GetQuestTargetId(this Entity entity)
            => entity?.GetBehavior<EntityBehaviorQuestTarget>()?.TargetId
               ?? entity?.WatchedAttributes?.GetString(VsQuest.Systems.EncounterEngine.EncounterAttrKeys.KillActionTargetId);
    }
}
