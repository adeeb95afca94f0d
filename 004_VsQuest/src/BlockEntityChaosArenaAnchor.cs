/*
 * Describes one chaos arena to ChaosArenaSystem and keeps its players inside it, all on the
 * server. Radius, match mode, arena key and optional bot settings come from the block's JSON
 * attributes at placement and from the saved tree afterwards. TryRegisterArena hands these to the
 * system, keyed by this block's position, after they are applied and before every join. A 2-second
 * tick listener asks the system for the arena at this position and, while it is active, teleports
 * back any living participant outside its horizontal radius. Removal unregisters both the listener
 * and the arena.
 */
using System;
using ArcanumLib.Common;
using VsQuest.Systems.ArenaBots;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class BlockEntityChaosArenaAnchor : BlockEntity
    {
        private const string AttrRadius = "brinevan:chaosarenaanchor:radius";
        private const string AttrMode = "brinevan:chaosarenaanchor:mode";
        private const string AttrArenaKey = "brinevan:chaosarenaanchor:arenaKey";
        private const string AttrBotEntityCode = "brinevan:chaosarenaanchor:botEntityCode";
        private const string AttrBotCount = "brinevan:chaosarenaanchor:botCount";
        private const string AttrBotRespawnDelay = "brinevan:chaosarenaanchor:botRespawnDelay";
        private float radius;
        private ChaosArenaMatchMode mode;
        /// <summary>
        /// Decides whether TryRegisterArena passes mode or null. It is set only in OnBlockPlaced
        /// when the block attributes contain a mode key, and it is not written to the tree, so it
        /// starts false on a loaded block.
        /// </summary>
        private bool modeFromAttributes;
        private string? arenaKey;
        /// <summary>
        /// Null means no bot settings were given; it stays null unless a bot count, entity code or
        /// respawn delay is found in the attributes or the saved tree.
        /// </summary>
        private ArenaBotConfig? botConfig;
        private long tickListenerId;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            if (api?.IsServer() == true)
            {
                // At placement this runs before OnBlockPlaced reads the block's attributes, so the
                // arena key is taken from them here; a saved key was already read.
                arenaKey ??= Block?.Attributes?["arenaKey"].AsString(null);
                TryRegisterArena();
                // This listener is registered through Api.Event rather than the block entity
                // helper, so it has to be unregistered by hand in OnRemovedServerSide and OnBlockUnloaded.
                tickListenerId = api.Event.RegisterGameTickListener(OnBoundaryTick, 2000);
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();

            if (tickListenerId != 0)
            {
                Api?.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
        }

        public override void OnBlockPlaced(ItemStack? byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);

            if (Api is null || !Api.IsServer())
            {
                return;
            }

            JsonObject? attrs = Block?.Attributes;
            if (attrs != null)
            {
                radius = attrs["radius"].AsFloat(radius);

                if (attrs.KeyExists("mode"))
                {
                    string rawMode = attrs["mode"].AsString("FreeForAll");
                    // Parsing ignores case; an unknown name falls back to FreeForAll but still
                    // counts as a mode from attributes.
                    if (!Enum.TryParse(rawMode, true, out mode))
                    {
                        mode = ChaosArenaMatchMode.FreeForAll;
                    }

                    modeFromAttributes = true;
                }

                // Overwrites the key read in Initialize, and a block without arenaKey clears it to
                // null.
                arenaKey = attrs["arenaKey"].AsString(null);

                string? botEntityCode = attrs["botEntityCode"].AsString(null);
                int botCount = attrs["botCount"].AsInt(-1);
                int botRespawnDelay = attrs["botRespawnDelayMs"].AsInt(-1);

                // Any one of the three bot attributes creates a config with defaults for the rest.
                // For example, botCount 3 alone gives EntityCode game:drifter, Count 3 and
                // RespawnDelayMs 10000, while botRespawnDelayMs 5000 alone gives Count 0.
                if (botCount >= 0 || !string.IsNullOrWhiteSpace(botEntityCode) || botRespawnDelay >= 0)
                {
                    botConfig = new ArenaBotConfig
                    {
                        EntityCode = botEntityCode ?? "game:drifter",
                        Count = Math.Max(0, botCount),
                        RespawnDelayMs = botRespawnDelay >= 0 ? botRespawnDelay : 10000
                    };
                }
            }

            // Registers again now that the attributes are applied; MarkDirty(true) then saves the
            // new state and syncs it, asking clients to redraw.
            TryRegisterArena();
            MarkDirty(true);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Each missing key falls back to the field's current value, so a tree without it
            // leaves the field unchanged.
            radius = tree.GetFloat(AttrRadius, radius);

            string? rawMode = tree.GetString(AttrMode, mode.ToString());
            if (!Enum.TryParse(rawMode, true, out mode))
            {
                mode = ChaosArenaMatchMode.FreeForAll;
            }

            arenaKey = tree.GetString(AttrArenaKey, arenaKey);

            string? botEntityCode = tree.GetString(AttrBotEntityCode, null);
            int botCount = tree.GetInt(AttrBotCount, -1);
            int botRespawnDelay = tree.GetInt(AttrBotRespawnDelay, -1);

            // Same rule and defaults as in OnBlockPlaced; when none of the three keys is saved,
            // the existing botConfig is kept rather than cleared.
            if (botCount >= 0 || !string.IsNullOrWhiteSpace(botEntityCode) || botRespawnDelay >= 0)
            {
                botConfig = new ArenaBotConfig
                {
                    EntityCode = botEntityCode ?? "game:drifter",
                    Count = Math.Max(0, botCount),
                    RespawnDelayMs = botRespawnDelay >= 0 ? botRespawnDelay : 10000
                };
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat(AttrRadius, radius);
            tree.SetString(AttrMode, mode.ToString());

            // Blank keys are not written, so on loading arenaKey keeps its fallback instead of an
            // empty string.
            if (!string.IsNullOrWhiteSpace(arenaKey))
            {
                tree.SetString(AttrArenaKey, arenaKey);
            }

            if (botConfig != null)
            {
                tree.SetString(AttrBotEntityCode, botConfig.EntityCode);
                tree.SetInt(AttrBotCount, botConfig.Count);
                tree.SetInt(AttrBotRespawnDelay, botConfig.RespawnDelayMs);
            }
        }

        internal void OnInteract(IPlayer byPlayer)
        {
            if (byPlayer is null)
            {
                return;
            }

            // Client calls do nothing here; the block class still reports the interaction as
            // handled.
            if (Api?.IsServer() == true && byPlayer is IServerPlayer serverPlayer)
            {
                var system = Api.ModLoader.GetModSystem<ChaosArenaSystem>();
                if (system == null)
                {
                    return;
                }

                // Registration is repeated with this anchor's current settings before every join.
                TryRegisterArena();

                bool joined = system.TryJoinArena(serverPlayer, Pos);
                if (!joined)
                {
                    serverPlayer.SendMessage(0, "<font color=\"#FF6347\">[Chaos Arena] Could not join arena.</font>", EnumChatType.OwnMessage);
                }
            }
        }

        internal void OnRemovedServerSide()
        {
            if (Api is null || !Api.IsServer())
            {
                return;
            }

            if (tickListenerId != 0)
            {
                Api.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            // Errors from the system are logged so the block removal that called this still
            // completes.
            try
            {
                var system = Api.ModLoader.GetModSystem<ChaosArenaSystem>();
                system?.UnregisterArena(Pos);
            }
            catch (Exception ex)
            {
                QuestLog.Error("bosses/boss-combat",
                    $"[vsquest] Exception in ChaosArenaAnchor OnRemovedServerSide: {ex}");
            }
        }

        private void TryRegisterArena()
        {
            if (Api is null || !Api.IsServer())
            {
                return;
            }

            var system = Api.ModLoader.GetModSystem<ChaosArenaSystem>();
            // The system is looked up on each call, and nothing is registered if it is absent. The
            // mode is passed only when it came from block attributes; otherwise null is passed.
            system?.RegisterArena(Pos, radius, arenaKey, botConfig, modeFromAttributes ? mode : null);
        }

        private void OnBoundaryTick(float dt)
        {
            if (Api is null || !Api.IsServer())
            {
                return;
            }

            var system = Api.ModLoader.GetModSystem<ChaosArenaSystem>();
            if (system == null)
            {
                return;
            }

            // Uses the system's arena record, so its Radius and Center, not this entity's fields,
            // define the boundary.
            var arena = system.GetArenaAt(Pos);
            if (arena == null)
            {
                return;
            }

            if (!arena.IsActive)
            {
                return;
            }

            // Squared distances avoid a square root, and only X and Z are compared, so height
            // never counts. Example: Radius 10 gives 100, and a player 8 blocks off in X and 7 in
            // Z gives 64 + 49 = 113, which is outside.
            double radiusSq = arena.Radius * arena.Radius;
            var center = arena.Center;

            foreach (string playerUid in arena.PlayerUids)
            {
                // Players that cannot be resolved, have no entity or are dead are skipped for this
                // tick.
                var player = Api.World.PlayerByUid(playerUid) as IServerPlayer;
                if (player?.Entity == null)
                {
                    continue;
                }

                if (!player.Entity.Alive)
                {
                    continue;
                }

                double dx = player.Entity.Pos.X - center.X;
                double dz = player.Entity.Pos.Z - center.Z;
                double distSq = dx * dx + dz * dz;

                if (distSq > radiusSq)
                {
                    // Sends the player to the centre of the block directly above the anchor, which
                    // need not be arena.Center.
                    player.Entity.TeleportTo(new Vec3d(Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5));
                    player.SendMessage(0, "<font color=\"#FF6347\">[Chaos Arena] You cannot leave the arena!</font>", EnumChatType.OwnMessage);
                }
            }
        }
    }
}
