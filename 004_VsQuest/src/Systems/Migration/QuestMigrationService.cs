/*
 * Runs, once per player, lists of registered quest actions for players who have already completed
 * given quests, using entries that every loaded mod may ship in config/quest-migrations.json. On
 * server start the entries are read into one in-memory list; each PlayerJoin then checks the
 * player's completed quests against that list. Progress is stored as boolean watched attributes on
 * the player entity, one per migration and one per action, so partial runs resume on the next
 * join. Errors are logged and never propagate out of the join handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Migration
{
    public class QuestMigrationService : ModSystem
    {
        private ICoreServerAPI sapi;
        private QuestSystem questSystem;

        public override bool ShouldLoad(EnumAppSide forSide) => true;

        public override void StartClientSide(ICoreClientAPI capi)
        {
            // No client work
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // The quest system supplies both the player's completed quest ids and the action
            // registry that migration actions are resolved from.
            questSystem = api.ModLoader.GetModSystem<QuestSystem>(true);
            // Migrations are loaded once here, before the join handler is attached, so every join
            // sees the full list.
            LoadMigrations(api);
            sapi.Event.PlayerJoin += OnPlayerJoin;
        }

        public override void Dispose()
        {
            if (sapi != null)
                sapi.Event.PlayerJoin -= OnPlayerJoin;
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            try
            {
                ApplyMigrations(player);
            }
            catch (Exception ex)
            {
                // player may be null here, so the name is read with a null-conditional.
                QuestLog.Warning("quests/quest-events","[QuestMigrationService] Failed to apply migrations for {0}: {1}", player?.PlayerName, ex.Message);
            }
        }

        internal void ApplyMigrations(IServerPlayer player)
        {
            if (player?.Entity?.WatchedAttributes == null) return;
            if (questSystem == null) return;
            if (_migrations.Count == 0) return;

            var completedNormalized = new HashSet<string>(questSystem.GetNormalizedCompletedQuestIds(player), StringComparer.OrdinalIgnoreCase);
            // A player with no completed quests cannot match any entry, so the loop is skipped
            // entirely.
            if (completedNormalized.Count == 0) return;

            var registry = questSystem.ActionRegistry;
            if (registry == null) return;

            foreach (var m in _migrations)
            {
                if (string.IsNullOrWhiteSpace(m.questId)) continue;
                if (m.actions == null || m.actions.Count == 0) continue;

                // Check quest completion
                if (!completedNormalized.Contains(m.questId)) continue;

                // Flags are keyed by migration id only, so entries with the same id, from any mod,
                // share one completion flag; for example id "x" gives "brinevan:quest-migration:x"
                // and its third action "brinevan:quest-migration:x:action:2".
                string flagKey = "brinevan:quest-migration:" + m.id;
                if (player.Entity.WatchedAttributes.GetBool(flagKey, false)) continue;

                // The flag is set only when every action succeeded, so a migration with any
                // failing or unregistered action runs again on the next join; each action that
                // worked is marked by its own flag and is not run again.
                bool allOk = true;
                // The index is advanced before any skip, so it counts every action by its position
                // in the list; reordering a migration's actions changes which ones are treated as
                // already done.
                int actionIndex = -1;
                foreach (var a in m.actions)
                {
                    actionIndex++;
                    string actionFlagKey = flagKey + ":action:" + actionIndex;
                    if (player.Entity.WatchedAttributes.GetBool(actionFlagKey, false)) continue;
                    // A blank action id leaves the migration incomplete, so it is looked at again
                    // on every join.
                    if (string.IsNullOrWhiteSpace(a.id)) { allOk = false; continue; }
                    if (!registry.TryGetValue(a.id, out var action))
                    {
                        allOk = false;
                        QuestLog.Error("quests/quest-events","[QuestMigrationService] Action '{0}' is not registered for migration '{1}'", a.id, m.id);
                        continue;
                    }
                    try
                    {
                        // Missing args are replaced by an empty array so actions always receive a
                        // non-null argument list.
                        action.Execute(sapi, null, player, a.args ?? System.Array.Empty<string>());
                        player.Entity.WatchedAttributes.SetBool(actionFlagKey, true);
                        // Marking the path dirty flags the changed attribute for synchronisation;
                        // without it the set value may not be sent on.
                        player.Entity.WatchedAttributes.MarkPathDirty(actionFlagKey);
                        QuestLog.Important("players/player-rewards","[QuestMigrationService] Executed action '{0}' for {1} (migration '{2}' for quest {3})", a.id, player.PlayerName, m.id, m.questId);
                    }
                    catch (Exception ex)
                    {
                        allOk = false;
                        QuestLog.Error("quests/quest-events","[QuestMigrationService] Action '{0}' failed for {1} in migration '{2}': {3}", a.id, player.PlayerName, m.id, ex.Message);
                    }
                }

                if (allOk)
                {
                    player.Entity.WatchedAttributes.SetBool(flagKey, true);
                    player.Entity.WatchedAttributes.MarkPathDirty(flagKey);
                    QuestLog.Important("players/player-rewards","[QuestMigrationService] Applied migration '{0}' to {1} (quest: {2})", m.id, player.PlayerName, m.questId);
                }
            }
        }

        /// <summary>
        /// Filled by LoadMigrations at server start and only read afterwards, once per joining
        /// player.
        /// </summary>
        private readonly List<QuestMigrationEntry> _migrations = new List<QuestMigrationEntry>();

        private void LoadMigrations(ICoreAPI api)
        {
            _migrations.Clear();
            foreach (var mod in api.ModLoader.Mods)
            {
                if (mod?.Info == null) continue;

                // 1) Assets path
                try
                {
                    // The asset is looked up in the mod's own domain, for example
                    // "mymod:config/quest-migrations.json", and loaded if present.
                    var asset = api.Assets.TryGet(new AssetLocation(mod.Info.ModID + ":config/quest-migrations.json"), true);
                    if (asset != null)
                    {
                        var wrapper = asset.ToObject<QuestMigrationWrapper>();
                        if (wrapper?.migrations != null) _migrations.AddRange(wrapper.migrations);
                    }

                    // 2) Filesystem fallback (useful for unpacked mods)
                    if (!string.IsNullOrWhiteSpace(mod.SourcePath))
                    {
                        var fileA = Path.Combine(mod.SourcePath, "config", "quest-migrations.json");
                        if (File.Exists(fileA))
                        {
                            var content = File.ReadAllText(fileA);
                            var jobj = Vintagestory.API.Datastructures.JsonObject.FromJson(content);
                            var fileWrapper = jobj.AsObject<QuestMigrationWrapper>(null);
                            if (fileWrapper?.migrations != null) _migrations.AddRange(fileWrapper.migrations);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops loading for this mod only; entries it added before the
                    // failure remain in the list.
                    QuestLog.Warning("quests/quest-events","[QuestMigrationService] Failed to load migrations from mod '{0}': {1}", mod.Info.ModID, ex.Message);
                }
            }

            if (_migrations.Count > 0)
                QuestLog.Important("quests/quest-events","[QuestMigrationService] Loaded {0} migration entry/entries", _migrations.Count);
        }
    }

    public class QuestMigrationEntry
    {
        public string id;
        public string questId;
        public List<ActionWithArgs> actions;
    }

    /// <summary>
    /// Matches a JSON root of the form {"migrations": [ ... ]}.
    /// </summary>
    public class QuestMigrationWrapper
    {
        public List<QuestMigrationEntry> migrations { get; set; }
    }
}
