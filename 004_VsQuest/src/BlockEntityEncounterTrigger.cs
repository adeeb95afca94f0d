/*
 * Server-side block entity that reads an encounter trigger definition from its block's attributes
 * and fires it through the encounter runner's trigger handler. Interaction triggers fire from
 * OnInteract. Proximity triggers fire from a one-second tick that checks a sphere around the block
 * centre. TryFire is the shared gate for both paths: it checks the handler's CanTrigger, then the
 * quest requirement, then calls Trigger. For one-shot triggers it sets a persisted fired flag that
 * stops every later attempt. wasPlayerNear carries state between ticks, so entering the radius is
 * told apart from staying inside it.
 */
using System;
using System.Text;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Block entity for encounter trigger blocks.
    /// Manages proximity detection and fires encounters when conditions are met.
    /// </summary>
    public class BlockEntityEncounterTrigger : BlockEntity
    {
        private const string AttrTriggerId = "vsquest:encountertrigger:triggerId";
        /// <summary>
        /// Tree attribute key for the fired flag, so a spent one-shot trigger stays spent after the
        /// block entity is saved and reloaded.
        /// </summary>
        private const string AttrFired = "vsquest:encountertrigger:fired";
        
        /// <summary>
        /// Null when the block has no attributes, when parsing throws or when IsValid fails; every
        /// entry point returns early in that case.
        /// </summary>
        private EncounterTriggerDefinition triggerDef;
        /// <summary>
        /// Set only by TryFire after a successful one-shot fire; restored in FromTreeAttributes.
        /// </summary>
        private bool fired = false;
        /// <summary>
        /// Zero means no tick listener is registered; OnBlockRemoved relies on this to skip
        /// unregistering.
        /// </summary>
        private long proximityTickId = 0;
        private const int ProximityCheckIntervalMs = 1000; // Check every 1 second
        /// <summary>
        /// Whether a qualifying player was inside the radius on the previous tick; lets the tick
        /// fire on entry instead of on every tick.
        /// </summary>
        private bool wasPlayerNear = false;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            
            // Clients return here without loading the definition or registering the tick.
            if (Api is not { } || !Api.IsServer()) return;

            LoadTriggerDefinition();
            
            // Register proximity check if needed
            if (triggerDef != null && triggerDef.triggerType == "proximity")
            {
                // Only proximity triggers poll; interaction triggers are driven entirely by
                // OnInteract.
                proximityTickId = RegisterGameTickListener(OnProximityTick, ProximityCheckIntervalMs);
            }
        }

        public override void OnBlockRemoved()
        {
            if (proximityTickId != 0 && Api != null)
            {
                Api.Event.UnregisterGameTickListener(proximityTickId);
                // Reset so a repeated removal call does not unregister the same id twice.
                proximityTickId = 0;
            }
            base.OnBlockRemoved();
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            LoadTriggerDefinition();
            MarkDirty();
        }

        private void LoadTriggerDefinition()
        {
            var attrs = Block?.Attributes;
            if (attrs == null || !attrs.Exists)
            {
                triggerDef = null;
                return;
            }

            try
            {
                // Any exception from reading or converting the object is caught below and leaves
                // the trigger disabled.
                triggerDef = attrs["encounterTrigger"].AsObject<EncounterTriggerDefinition>();
                
                if (triggerDef != null && !triggerDef.IsValid())
                {
                    QuestLog.Warning("encounter/challenges", "[BlockEntityEncounterTrigger] Invalid trigger definition at {0}: {1}", Pos, triggerDef.triggerId);
                    triggerDef = null;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[BlockEntityEncounterTrigger] Failed to parse trigger config at {0}: {1}", Pos, ex);
                triggerDef = null;
            }
        }

        internal void OnInteract(IPlayer byPlayer)
        {
            if (Api is not { } || !Api.IsServer()) return;
            if (triggerDef == null) return;
            // Proximity triggers cannot be fired by interacting with the block.
            if (triggerDef.triggerType != "interaction") return;

            TryFire(byPlayer);
        }

        private void OnProximityTick(float dt)
        {
            if (triggerDef == null || fired) return;
            if (Api is not { } || !Api.IsServer()) return;
            if (Api is not ICoreServerAPI sapi) return;

            // Check for players with the configured radius.
            // Use squared distance to avoid sqrt and allow edge-inclusive comparison.
            bool actualPlayer = false;
            float r = triggerDef.radius;
            // The coarse query uses r both horizontally and vertically, and the exact sphere test
            // follows. Example: r = 4 gives rSq = 16. A player at offset (3,2,1) has distSq 14 and
            // counts; one at (3,3,1) has 19 and does not.
            float rSq = r * r;
            Vec3d center = new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, center, r, r))
            {
                if (player?.Entity?.Pos == null) continue;
                // Players in another dimension never count, even at matching coordinates.
                if (player.Entity.Pos.Dimension != Pos.dimension) continue;
                
                // Check player alive status if required
                if (triggerDef.requireAllPlayersAlive && !player.Entity.Alive)
                    continue;

                double dx = player.Entity.Pos.X - (Pos.X + 0.5);
                double dy = player.Entity.Pos.Y - (Pos.Y + 0.5);
                double dz = player.Entity.Pos.Z - (Pos.Z + 0.5);
                double distSq = dx * dx + dy * dy + dz * dz;

                if (distSq <= rSq)
                {
                    // Players lacking the required quest cannot fire it and do not count as an entry.
                    if (!CheckQuestRequirement(sapi, player)) continue;

                    actualPlayer = true;

                    // On entry (transition), fire immediately
                    if (!wasPlayerNear)
                    {
                        TryFire(player);
                        break;
                    }

                    // Otherwise, while in the region, respect maxPlayers threshold
                    if (triggerDef.maxPlayers > 0)
                    {
                        int playerCount = CountPlayersNear(sapi, triggerDef.radius);
                        if (playerCount >= triggerDef.maxPlayers)
                        {
                            TryFire(player);
                            break;
                        }
                    }
                }
            }
            // Becomes false when no qualifying player remains, so the next entry fires again.
            wasPlayerNear = actualPlayer;
        }

        private void TryFire(IPlayer player)
        {
            if (triggerDef == null || fired) return;
            if (Api is not { } || !Api.IsServer()) return;
            if (Api is not ICoreServerAPI sapi) return;

            // Get the trigger handler
            EncounterTriggerHandler handler = GetHandler(sapi);
            if (handler == null) return;

            // Check if trigger can fire
            if (!handler.CanTrigger(triggerDef)) return;

            // Check quest requirement
            if (!CheckQuestRequirement(sapi, player)) return;

            // Fire the trigger
            bool success = handler.Trigger(triggerDef, Pos, player?.PlayerUID);

            // Mark as fired if successful and one-shot
            if (success && triggerDef.oneShot)
            {
                fired = true;
                MarkDirty();
            }
        }

        private bool CheckQuestRequirement(ICoreServerAPI sapi, IPlayer player)
        {
            // Without a required quest id everyone passes, including a null player.
            if (string.IsNullOrWhiteSpace(triggerDef.requiredQuestId)) return true;
            if (player == null) return false;

            try
            {
                var qs = QuestSystemCache.Get(sapi);
                if (qs == null) return true; // Fail open

                var playerQuests = qs.GetPlayerQuests(player.PlayerUID);
                if (playerQuests == null) return false;

                foreach (var quest in playerQuests)
                {
                    // Passes if any quest returned for the player matches the required id,
                    // ignoring case.
                    if (string.Equals(quest?.questId, triggerDef.requiredQuestId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                QuestLog.Debug("encounter/challenges", "[BlockEntityEncounterTrigger] Quest check failed for player '{0}': {1}", player.PlayerUID, ex);
                // A failing lookup allows the trigger, logging only at debug level.
                return true; // Fail open
            }
        }

        /// <summary>
        /// Uses the same sphere test as the tick, with no alive or quest filter.
        /// </summary>
        private int CountPlayersNear(ICoreServerAPI sapi, float radius)
        {
            int count = 0;
            float r = radius;
            float rSq = r * r;
            Vec3d center = new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, center, r, r))
            {
                if (player?.Entity?.Pos == null) continue;
                if (player.Entity.Pos.Dimension != Pos.dimension) continue;

                double dx = player.Entity.Pos.X - (Pos.X + 0.5);
                double dy = player.Entity.Pos.Y - (Pos.Y + 0.5);
                double dz = player.Entity.Pos.Z - (Pos.Z + 0.5);
                if (dx * dx + dy * dy + dz * dz <= rSq)
                    count++;
            }

            return count;
        }

        private EncounterTriggerHandler GetHandler(ICoreServerAPI sapi)
        {
            var runner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            // A missing runner system yields null, and TryFire then does nothing.
            return runner?.GetTriggerHandler();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Keeps the current value when the key is absent from the tree.
            fired = tree.GetBool(AttrFired, fired);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool(AttrFired, fired);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            // Nothing extra is listed while the definition is unloaded.
            if (triggerDef == null) return;

            dsc.AppendLine($"Trigger: {triggerDef.triggerId}");
            dsc.AppendLine($"Action: {triggerDef.action}");
            if (!string.IsNullOrWhiteSpace(triggerDef.encounterId))
                dsc.AppendLine($"Encounter: {triggerDef.encounterId}");
            
            if (triggerDef.oneShot)
                dsc.AppendLine(fired ? "Status: Fired (one-shot)" : "Status: Ready");
            else if (triggerDef.cooldownSeconds > 0)
            {
                string unitSec = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
                dsc.AppendLine($"Cooldown: {triggerDef.cooldownSeconds}{unitSec}");
            }
        }
    }
}
