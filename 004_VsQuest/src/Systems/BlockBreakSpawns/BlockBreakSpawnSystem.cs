/*
 * Loads break-triggered spawn rules from config assets on the server, and when a player breaks a
 * matching block it may spawn an entity there. The BreakBlock handler matches the rule, checks the
 * seasonal gate, rolls the chance, can zero the drops and records the position in a pending map.
 * The DidBreakBlock handler then takes that entry, spawns the entity, plays the sound and messages
 * the player. The two handlers share only the pending map, so a spawn happens only when both fire
 * for the same position in that order.
 */
using VsQuest.Systems.SeasonalEvents;
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest.Systems.BlockBreakSpawns
{
    /// <summary>
    /// A rule loaded from config/blockbreakspawns.
    /// Breaking a designated block gives a chance to spawn an entity at its position.
    /// Optionally seasonal (eventId), with a message and a sound.
    /// </summary>
    public class BlockBreakSpawnRule
    {
        /// <summary>
        /// Used only to name the rule in the warning that is logged when entityCode resolves to no
        /// entity type.
        /// </summary>
        public string id { get; set; }
        /// <summary>Restrict to an active seasonal event (optional ties to the seasonal event system).</summary>
        public string eventId { get; set; }
        /// <summary>Block codes (wildcards allowed) that trigger this rule.</summary>
        public List<string> blockCodes { get; set; } = new List<string>();
        /// <summary>Chance 0..1 that breaking spawns the entity.</summary>
        public double chance { get; set; } = 0.05;
        /// <summary>
        /// Rules with a blank entityCode are dropped at load time; a nonblank code that names no
        /// entity type is only reported when a spawn is attempted.
        /// </summary>
        public string entityCode { get; set; }
        /// <summary>Chat message lang key sent to the breaker when the entity spawns.</summary>
        public string messageLangKey { get; set; }
        /// <summary>Sound played at the spawn point.</summary>
        public string sound { get; set; }
        /// <summary>If true (default), the block yields no drop on successful spawn.</summary>
        public bool cancelDrops { get; set; } = true;
    }

    /// <summary>
    /// Shape of one config asset; each asset adds its rules list, and a null list is treated as
    /// empty.
    /// </summary>
    public class BlockBreakSpawnFile
    {
        public List<BlockBreakSpawnRule> rules { get; set; } = new List<BlockBreakSpawnRule>();
    }

    public class BlockBreakSpawnSystem : ModSystem
    {
        /// <summary>
        /// Each accepted rule is paired with its block codes, parsed once into AssetLocations and
        /// kept in load order, so the first matching rule wins.
        /// </summary>
        private readonly List<(BlockBreakSpawnRule rule, AssetLocation[] patterns)> rules
            = new List<(BlockBreakSpawnRule, AssetLocation[])>();

        /// <summary>
        /// Positions whose break passed a rule's gates, waiting for the DidBreakBlock handler to
        /// spawn the rule's entity.
        /// </summary>
        private readonly Dictionary<BlockPos, BlockBreakSpawnRule> pending
            = new Dictionary<BlockPos, BlockBreakSpawnRule>();

        private ICoreServerAPI sapi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            foreach (var asset in ModAssetLoader.LoadAll<BlockBreakSpawnFile>(
                         api, "config/blockbreakspawns", null))
            {
                foreach (var r in asset.Value.rules ?? new List<BlockBreakSpawnRule>())
                {
                    // Rules with no entity or no block code could never fire, so they are skipped
                    // instead of being matched on every break.
                    if (string.IsNullOrWhiteSpace(r.entityCode) || r.blockCodes == null || r.blockCodes.Count == 0) continue;

                    var patterns = r.blockCodes
                        .Select(c => new AssetLocation(c)).ToArray();
                    rules.Add((r, patterns));
                }
            }

            // BreakBlock runs while the drop multiplier can still be changed; DidBreakBlock runs
            // after the break, and that is where the entity is spawned.
            api.Event.BreakBlock += OnBreakBlock;
            api.Event.DidBreakBlock += OnDidBreakBlock;
        }

        private void OnBreakBlock(IServerPlayer byPlayer, BlockSelection blockSel,
            ref float dropQuantityMultiplier, ref EnumHandling handling)
        {
            // Quick exit when no rules loaded or the event carries no player or selection.
            if (rules.Count == 0 || byPlayer == null || blockSel == null) return;

            // The block is read from the world at the selected position, because in this event it
            // has not been removed yet.
            var block = sapi.World.BlockAccessor.GetBlock(blockSel.Position);
            if (block?.Code == null) return;

            foreach (var (rule, patterns) in rules)
            {
                // One matching pattern is enough; for example, the pattern "game:rock-*" matches
                // the code "game:rock-granite".
                bool match = patterns.Any(p => WildcardUtil.Match(p, block.Code));
                if (!match) continue;

                // Seasonal gate (optional).
                if (!string.IsNullOrWhiteSpace(rule.eventId) && !SeasonalEventCalendar.IsActive(rule.eventId)) continue;

                // Chance gate.
                if (sapi.World.Rand.NextDouble() >= rule.chance) continue;

                // Drops are suppressed only on a successful roll; with chance 0.05, about one
                // break in twenty both spawns an entity and drops nothing.
                if (rule.cancelDrops)
                {
                    dropQuantityMultiplier = 0f;
                }

                // A copy of the position is stored and the loop ends, so at most one rule is
                // queued per break; a second break at the same position before the first completes
                // overwrites the entry.
                pending[blockSel.Position.Copy()] = rule;
                return;
            }
        }

        private void OnDidBreakBlock(IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel)
        {
            // Remove both tests for the pending rule and consumes it, so each queued spawn is
            // tried once, even when the entity type turns out to be unknown.
            if (blockSel == null || !pending.Remove(blockSel.Position, out var rule)) return;

            var type = sapi.World.GetEntityType(new AssetLocation(rule.entityCode));
            if (type == null)
            {
                sapi.Logger.Warning("[BlockBreakSpawns] Rule '{0}': unknown entity '{1}'", rule.id, rule.entityCode);
                return;
            }

            var ent = sapi.World.ClassRegistry.CreateEntity(type);
            var p = blockSel.Position;
            // The entity is centred horizontally in the broken block's cell, at the block's base
            // height.
            ent.Pos.SetPos(p.X + 0.5, p.Y, p.Z + 0.5);
            // The yaw turns the entity toward the breaker, using atan2 of the X and Z offsets from
            // the block centre.
            if (byPlayer?.Entity != null)
                ent.Pos.Yaw = (float)Math.Atan2(byPlayer.Entity.Pos.X - (p.X + 0.5),
                    byPlayer.Entity.Pos.Z - (p.Z + 0.5));
            sapi.World.SpawnEntity(ent);

            // The sound is played at the centre of the broken block.
            if (!string.IsNullOrWhiteSpace(rule.sound))
                sapi.World.PlaySoundAt(new AssetLocation(rule.sound), p.X + 0.5, p.Y + 0.5, p.Z + 0.5, null);

            // The message is localized in the player's own language code.
            if (byPlayer != null && !string.IsNullOrWhiteSpace(rule.messageLangKey))
                byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.GetL(byPlayer.LanguageCode, rule.messageLangKey), EnumChatType.Notification);
        }
    }
}
