using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest.Systems.BossLifecycle
{
    /// <summary>
    /// Finds the live boss entity of a bossKey among the loaded entities (the boss carries its key in
    /// "brinevan:killaction:targetid"); the last hit is kept while it stays alive.
    /// </summary>
    public class BossEntityFinder
    {
        public const string BossKeyAttribute = "brinevan:killaction:targetid";

        private readonly ICoreServerAPI sapi;
        private readonly string bossKey;
        private Entity cached;

        public BossEntityFinder(ICoreServerAPI sapi, string bossKey)
        {
            this.sapi = sapi;
            this.bossKey = bossKey;
        }

        public static bool IsBoss(Entity entity, string bossKey)
        {
            return entity != null && !string.IsNullOrWhiteSpace(bossKey)
                && string.Equals(entity.WatchedAttributes?.GetString(BossKeyAttribute), bossKey, StringComparison.OrdinalIgnoreCase);
        }

        public Entity Find()
        {
            if (cached != null && cached.Alive && IsBoss(cached, bossKey)) return cached;
            cached = null;
            var loaded = sapi?.World?.LoadedEntities;
            if (loaded == null) return null;
            foreach (var entity in loaded.Values)
            {
                if (entity != null && entity.Alive && IsBoss(entity, bossKey))
                {
                    cached = entity;
                    break;
                }
            }
            return cached;
        }
    }
}
