using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;

namespace VsQuest
{
    /// <summary>
    /// Drops a configured map of currencies to the player who delivers the killing blow,
    /// via <see cref="PlayerProgressionSystem.AddCurrency"/>.
    ///
    /// JSON: <c>"behaviors": [{"code": "killcurrency"}]</c>, plus a top-level
    /// <c>"attributes": {"killCurrency": {"gp": 50, "xp": 100}}</c> (currency id -> amount).
    /// A kill by a non-player cause (NPC, mob) awards nothing.
    /// </summary>
    public class EntityBehaviorKillCurrency : EntityBehavior
    {
        public EntityBehaviorKillCurrency(Entity entity) : base(entity) { }

        public override string PropertyName() => "killcurrency";

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);

            if (entity.Api.Side != EnumAppSide.Server) return;

            // Prefers the cause entity (e.g. the shooter of a projectile) and falls back to the
            // direct source.
            Entity cause = damageSourceForDeath?.GetCauseEntity() ?? damageSourceForDeath?.SourceEntity;
            // Only players connected to this server are paid; any other killer ends the award.
            if (cause is not EntityPlayer player || player.Player is not IServerPlayer sp) return;

            var map = entity.Properties.Attributes?["killCurrency"]?
                .AsObject<Dictionary<string, int>>(null!);
            var prog = entity.Api.ModLoader.GetModSystem<PlayerProgressionSystem>();
            // A missing attribute or progression system awards nothing instead of failing.
            if (map == null || prog == null) return;

            foreach (var e in map)
            {
                // Blank currency ids and zero or negative amounts are skipped, so config cannot
                // subtract currency.
                if (string.IsNullOrWhiteSpace(e.Key) || e.Value <= 0) continue;
                prog.AddCurrency(sp.PlayerUID, e.Key, e.Value);
                RewardLog.Received(sp, "Kill", $"{e.Value} {e.Key}", entity.Code?.ToShortString());
            }
        }
    }
}
