/*
 * Runs only on the server. At startup it loads every kill-drop file under config/killdrops and
 * turns each rule that has items into a cached entry holding pre-parsed include and exclude code
 * patterns. It subscribes to entity deaths only when at least one rule loaded. On each non-player
 * death caused by a player, every rule is tested in turn: code match, exclusion, seasonal-event
 * window, then a chance roll. Each rule that passes spawns one stack of a randomly picked item, so
 * a single kill can yield several drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using VsQuest.Systems.SeasonalEvents;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest.Systems.KillDrops
{
    /// <summary>
    /// Phase 5 sample module demonstrating <see cref="ArcanumLib.Assets.ModAssetLoader"/>
    /// and <see cref="VsQuest.Systems.SeasonalEvents.SeasonalEventCalendar"/>.
    /// Mob-kill drop rules authored in
    /// <c>config/killdrops/*.json</c> are matched against entity codes
    /// (with wildcard support) and rolled per kill. Rules can be tied to a seasonal
    /// event window so they only fire while that window is open.
    /// </summary>
    public class KillDropSystem : ModSystem
    {
        private ICoreServerAPI sapi;
        /// <summary>
        /// Patterns are parsed once at load so that deaths do not rebuild AssetLocations for every
        /// rule.
        /// </summary>
        private readonly List<(KillDropRule rule, AssetLocation[] matchers, AssetLocation[] excludes)> rules
            = new List<(KillDropRule, AssetLocation[], AssetLocation[])>();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            var all = ModAssetLoader.LoadAll<KillDropFile>(api, "config/killdrops", null);
            foreach (var asset in all)
            {
                var rs = asset.Value.rules ?? new List<KillDropRule>();
                foreach (var rule in rs)
                {
                    // Rules with no items are dropped here, which lets OnEntityDeath index
                    // rule.items without a length check.
                    if (rule.items == null || rule.items.Count == 0) continue;
                    var matchers = (rule.entityCodes ?? new List<string>())
                        .Select(c => new AssetLocation(c)).ToArray();
                    var excludes = (rule.excludeCodes ?? new List<string>())
                        .Select(c => new AssetLocation(c)).ToArray();
                    rules.Add((rule, matchers, excludes));
                }
            }
            // When no rules loaded, the death handler is never attached.
            if (rules.Count == 0) return;
            api.Event.OnEntityDeath += OnEntityDeath;
        }

        private void OnEntityDeath(Entity entity, DamageSource damageSource)
        {
            if (entity == null || entity is EntityPlayer || entity.Code == null) return;
            // Only credit kills made by a player.
            var causeEntity = damageSource?.GetCauseEntity() as EntityPlayer;
            if (causeEntity == null) return;

            foreach (var entry in rules)
            {
                var rule = entry.rule;

                // Code matching
                if (entry.matchers.Length > 0)
                {
                    bool match = entry.matchers.Any(c => WildcardUtil.Match(c, entity.Code));
                    if (!match) continue;
                }
                if (entry.excludes.Length > 0 && entry.excludes.Any(c => WildcardUtil.Match(c, entity.Code)))
                    continue;

                // Event gating
                if (!string.IsNullOrWhiteSpace(rule.eventId) && !SeasonalEventCalendar.IsActive(rule.eventId))
                    continue;

                // NextDouble returns a value in [0, 1), so a chance of 0.25 passes about a quarter
                // of the time, a chance of 1 or more always passes, and 0 never does.
                if (sapi.World.Rand.NextDouble() >= rule.chance) continue;

                var itemCode = new AssetLocation(rule.items[sapi.World.Rand.Next(rule.items.Count)]);
                // The code is looked up as an item first and as a block second, so one rule list
                // can mix both.
                var itemObj = (CollectibleObject)sapi.World.GetItem(itemCode)
                           ?? sapi.World.GetBlock(itemCode);
                if (itemObj == null)
                {
                    sapi.Logger.Warning("[KillDrops] Rule '{0}': unknown item '{1}'", rule.id, itemCode);
                    continue;
                }

                // For example, min 2 and max 4 give Next(3), which is 0 to 2, for a total of 2 to
                // 4. If max is below min, the Max(1, …) clamp makes the roll Next(1)=0, so exactly
                // min is dropped.
                int qty = rule.minQuantity + sapi.World.Rand.Next(Math.Max(1, rule.maxQuantity - rule.minQuantity + 1));
                // The stack spawns 0.3 blocks above the entity's position.
                var pos = entity.Pos.XYZ.Add(0d, 0.3d, 0d);
                sapi.World.SpawnItemEntity(new ItemStack(itemObj, qty), pos, null);
            }
        }
    }
}
