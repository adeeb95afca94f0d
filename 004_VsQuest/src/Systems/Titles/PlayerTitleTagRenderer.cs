/*
 * Client-side polling loop that keeps nearby players' nametags in step with their equipped titles.
 * StartClientSide loads the config, resolves TitleSystem and registers the 500 ms tick, and it
 * returns early without a listener if the config is disabled or TitleSystem is missing. Each tick
 * asks GetPlayerEntitiesInRange for candidates, compares each player's title id with lastTitleIds,
 * and afterwards prunes every entry not seen in that tick. TitleDef is a plain data holder with
 * defaults for category and sort order.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest.Systems.Titles
{
    /// <summary>
    /// Client-side system: a 500ms tick reads the equipped title of nearby players
    /// through TitleSystem and marks their "nametag" watched attribute dirty
    /// whenever the title changes.
    /// </summary>
    public class PlayerTitleTagRenderer : ModSystem, IDisposable
    {
        private ICoreClientAPI capi;
        private TitleSystem titleSystem;
        private PlayerTitleTagCoreConfig config;
        /// <summary>
        /// Keyed by player UID, ignoring case. A value is null when the player had no title
        /// equipped at the last check.
        /// </summary>
        private readonly Dictionary<string, string> lastTitleIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Zero means no listener was registered, and Dispose relies on that.
        /// </summary>
        private long tickListenerId;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;

            // Load config with fallback to defaults if it fails.
            try
            {
                var quest = QuestSystemCache.Get(api);
                config = quest?.CoreConfig?.Client?.PlayerTitleTag ?? new PlayerTitleTagCoreConfig();
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[PlayerTitleTagRenderer] Failed to load config: {0}", ex);
                config = new PlayerTitleTagCoreConfig();
            }

            if (!config.Enabled)
            {
                QuestLog.Important("quests/quest-events", "[PlayerTitleTagRenderer] Disabled by config, skipping registration.");
                return;
            }

            titleSystem = api.ModLoader.GetModSystem<TitleSystem>(true);
            if (titleSystem == null)
            {
                QuestLog.Warning("system/errors", "[PlayerTitleTagRenderer] TitleSystem not found, titles will not render.");
                return;
            }

            tickListenerId = api.Event.RegisterGameTickListener(OnTick, 500, 0);
        }

        private void OnTick(float dt)
        {
            if (capi == null || titleSystem == null || !config.Enabled) return;

            var seenPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var player in GetPlayerEntitiesInRange())
            {
                if (player == null || !player.Alive) continue;

                var uid = player.PlayerUID;
                if (string.IsNullOrWhiteSpace(uid)) continue;

                // The local player is skipped before being added to seenPlayers, so any stored
                // entry for it is pruned at the end of the tick.
                if (!config.ShowOwnTag && player == capi.World.Player.Entity)
                {
                    continue;
                }

                seenPlayers.Add(uid);

                var titleId = titleSystem.GetEquippedTitleIdFromEntity(player);

                lastTitleIds.TryGetValue(uid, out var prevTitle);
                // Null matches null, so a player with no title never triggers a redraw. A change
                // from "knight" to null counts as changed. A player who left range and returns
                // with a title counts as changed, because their entry was pruned.
                bool changed = !string.Equals(prevTitle, titleId, StringComparison.OrdinalIgnoreCase);

                if (changed)
                {
                    lastTitleIds[uid] = titleId;
                    // Mark dirty to force nametag re-render.
                    player.WatchedAttributes.MarkPathDirty("nametag");
                }
            }

            // Remove title state for players no longer in range
            foreach (var uid in new List<string>(lastTitleIds.Keys))
            {
                // The keys are copied into a list first, because removing entries while
                // enumerating the dictionary itself would throw.
                if (!seenPlayers.Contains(uid))
                {
                    lastTitleIds.Remove(uid);
                }
            }
        }

        private List<EntityPlayer> GetPlayerEntitiesInRange()
        {
            var players = new List<EntityPlayer>();
            if (capi?.World?.Player?.Entity == null) return players;

            var self = capi.World.Player.Entity;
            var range = config.RenderRange;
            // The horizontal and vertical ranges select a box, and the filter keeps only player
            // entities.
            var entities = capi.World.GetEntitiesAround(
                self.Pos.XYZ,
                range,
                range,
                e => e is EntityPlayer);

            foreach (var e in entities)
            {
                // Trims the box to a sphere. With range 20, a player at offset (15, 0, 15) is
                // inside the box, but its squared distance is 450, which is more than 400, so it
                // is dropped.
                if (e is EntityPlayer p && p.Pos.SquareDistanceTo(self.Pos) <= range * range)
                {
                    players.Add(p);
                }
            }

            return players;
        }

        public override void Dispose()
        {
            // Skips unregistering when StartClientSide returned before registering the listener.
            if (tickListenerId != 0 && capi != null)
            {
                capi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
            lastTitleIds.Clear();
            base.Dispose();
        }
    }

    /// <summary>
    /// A title definition.
    /// </summary>
    public class TitleDef
    {
        public string Id { get; set; }
        public string TitleKey { get; set; }
        public string DescriptionKey { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Defaults apply when a definition omits these fields.
        /// </summary>
        public string Category { get; set; } = "general";
        public int SortOrder { get; set; } = 100;
        public string UnlockSource { get; set; }
        public string ColorHex { get; set; }
    }
}
