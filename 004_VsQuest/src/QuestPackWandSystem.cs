/*
 * Lets a player build quest objectives and musician waypoints in the world and write them back
 * into quest-pack JSON files. Each player's edit state is a session object kept as a JSON string
 * in the player entity's watched attributes, and every operation reads it fresh, changes it and
 * writes it back. Blocks go into the current cluster one at a time or as a box spanned by two
 * marked corners; moving to the next cluster files the current one under an objective id made from
 * a base name and a counter. Saving finds the quest file, patches one stage's actionObjectives
 * with interactat entries, writes the file, copies the same data into the loaded quest registry
 * and then clears the session. The musician commands patch the goto and turn actions of an
 * activity, both in its config file and in loaded entities, or reset or force an activity on a
 * single entity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Runtime quest-pack editor for the Quest Wand Tool.
    /// Stores the active edit session on the player and writes quest JSON on demand.
    /// </summary>
    public class QuestPackWandSystem : ModSystem
    {
        /// <summary>
        /// Key in the player's WatchedAttributes that holds the serialized session; removing it is
        /// what ends a session.
        /// </summary>
        private const string SessionAttrKey = "brinevan:questwand:edit-session";
        /// <summary>
        /// Subfolder of the server data path, used by TryGetQuestSourceFile when no mod or
        /// dev-folder source file exists for a quest.
        /// </summary>
        private const string OutputSubDir = "questpack-wand-output";

        /// <summary>
        /// Set only in StartServerSide, so every method that touches it works only on the server
        /// side.
        /// </summary>
        private ICoreServerAPI sapi;

        /// <summary>
        /// Static handle so other code can reach the server-side instance; it stays null on a
        /// client-only start.
        /// </summary>
        public static QuestPackWandSystem Instance { get; private set; }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Published only after sapi is set, so a caller that sees a non-null Instance always
            // gets a usable server API.
            Instance = this;
        }

        public override void Dispose()
        {
            // sapi is non-null only on the server side, so a client-side Dispose leaves Instance
            // untouched.
            if (sapi != null)
            {
                Instance = null;
            }
            base.Dispose();
        }

        // =====================================================================
        // Session helpers
        // =====================================================================

        public class QuestPackWandEditSession
        {
            /// <summary>
            /// Quest id in "domain:path" form; while it is null or blank, AddBlock, NextCluster,
            /// Save and CmdStatus refuse to work.
            /// </summary>
            public string questId;
            /// <summary>
            /// Zero-based stage index; commands take the stage as 1-based, and messages show this
            /// value plus one.
            /// </summary>
            public int stageIndex = 0;
            /// <summary>
            /// Prefix of generated objective ids; with the defaults the first id is "crystal1".
            /// </summary>
            public string objectiveBase = "crystal";
            /// <summary>
            /// Counter appended to objectiveBase; only NextCluster raises it, and CmdSetQuest does
            /// not reset it.
            /// </summary>
            public int objectiveIndex = 1;
            /// <summary>
            /// Written as the second interactat argument; when it is empty, an existing second
            /// argument in the JSON is left as it is.
            /// </summary>
            public string itemCode = "";
            /// <summary>
            /// Kept as a string because it goes straight into the string args array of the
            /// objective.
            /// </summary>
            public string count = "1";
            /// <summary>
            /// Selection corners, stored as copies of the aimed positions; CaptureArea needs both
            /// of them to be set.
            /// </summary>
            public BlockPos pos1;
            public BlockPos pos2;
            /// <summary>
            /// Coordinates in "x,y,z" form for the cluster being built; the list holds each
            /// coordinate only once.
            /// </summary>
            public List<string> currentCluster = new List<string>();
            /// <summary>
            /// Clusters already filed, each frozen with the objective id that was current when it
            /// was pushed.
            /// </summary>
            public List<Cluster> clusters = new List<Cluster>();

            public class Cluster
            {
                /// <summary>
                /// Objective id taken at push time, so a later change of objectiveBase does not
                /// rename clusters that are already filed.
                /// </summary>
                public string objectiveId;
                /// <summary>
                /// Coordinate strings; on save they are joined with "|" into the first interactat
                /// argument.
                /// </summary>
                public List<string> coords;
            }

            public string GetCurrentObjectiveId()
            {
                // Example: base "crystal" with index 3 gives "crystal3".
                return $"{objectiveBase}{objectiveIndex}";
            }

            public void PushCurrentCluster()
            {
                // An empty cluster is not filed, so no objective without coordinates ever gets
                // written.
                if (currentCluster.Count == 0) return;
                clusters.Add(new Cluster
                {
                    objectiveId = GetCurrentObjectiveId(),
                    coords = new List<string>(currentCluster)
                });
                currentCluster.Clear();
            }

            public List<Cluster> GetAllClusters()
            {
                // Returns a new list with the filed clusters plus an unfiled copy of the current
                // cluster; the session itself is left unchanged.
                List<Cluster> result = new List<Cluster>(clusters);
                if (currentCluster.Count > 0)
                {
                    result.Add(new Cluster
                    {
                        objectiveId = GetCurrentObjectiveId(),
                        coords = new List<string>(currentCluster)
                    });
                }
                return result;
            }
        }

        private QuestPackWandEditSession GetOrCreateSession(IServerPlayer player)
        {
            // Every call parses the stored string again, so a change made to the returned object
            // is lost unless SaveSession is called afterwards.
            string raw = player.Entity.WatchedAttributes.GetString(SessionAttrKey, null);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // A stored "null" deserializes to null and is replaced by a fresh session.
                    return JsonConvert.DeserializeObject<QuestPackWandEditSession>(raw) ?? new QuestPackWandEditSession();
                }
                catch (Exception ex)
                {
                    // A corrupt stored session is logged and dropped; the player gets a fresh
                    // session with default values instead of an error.
                    QuestLog.Swallow(ex, "quests/quest-events", "[QuestPackWandSystem]", null);
                }
            }
            return new QuestPackWandEditSession();
        }

        private void SaveSession(IServerPlayer player, QuestPackWandEditSession session)
        {
            // Stores the whole session again on each change; the string replaces whatever was
            // stored before.
            player.Entity.WatchedAttributes.SetString(SessionAttrKey, JsonConvert.SerializeObject(session));
            // Flags the attribute as changed so the new value is sent to clients.
            player.Entity.WatchedAttributes.MarkPathDirty(SessionAttrKey);
        }

        private void ClearSession(IServerPlayer player)
        {
            // Drops all session state, including quest id, counters, clusters and selection
            // corners.
            player.Entity.WatchedAttributes.RemoveAttribute(SessionAttrKey);
            player.Entity.WatchedAttributes.MarkPathDirty(SessionAttrKey);
            // The selection markers belong to the session, so they are removed along with it.
            ClearHighlight(player);
        }

        // =====================================================================
        // Block addition / cluster management
        // =====================================================================

        public void AddBlock(IServerPlayer player, BlockPos pos)
        {
            QuestPackWandEditSession session = GetOrCreateSession(player);
            // Without a quest id there is nowhere to save the block later, so the block is refused
            // before any change is made.
            if (string.IsNullOrWhiteSpace(session.questId))
            {
                Send(player, Lang.Get("brinevan:questwand-no-quest"));
                return;
            }
            if (pos == null)
            {
                Send(player, Lang.Get("brinevan:questwand-aim-block"));
                return;
            }

            // Same "x,y,z" form that CaptureArea writes, so the duplicate check works across both
            // ways of adding blocks.
            string coord = $"{pos.X},{pos.Y},{pos.Z}";

            // Add to current cluster if not already present
            if (!session.currentCluster.Contains(coord))
            {
                // The session is saved only when something was added; a duplicate still gets the
                // message below, with an unchanged count.
                session.currentCluster.Add(coord);
                SaveSession(player, session);
            }

            // The message shows the current cluster's size and the objective id it will be saved
            // under.
            Send(player, Lang.Get("brinevan:questwand-added-quest-block", coord, session.currentCluster.Count, session.GetCurrentObjectiveId()));
        }

        // =====================================================================
        // Cluster and save commands
        // =====================================================================

        public void NextCluster(IServerPlayer player)
        {
            QuestPackWandEditSession session = GetOrCreateSession(player);
            if (string.IsNullOrWhiteSpace(session.questId))
            {
                Send(player, Lang.Get("brinevan:questwand-no-quest"));
                return;
            }
            // An empty current cluster is not filed, but the index below still goes up, so that
            // objective id is skipped (for example, crystal1 with no blocks leads straight to
            // crystal2).
            session.PushCurrentCluster();
            // Incremented after the push, so the filed cluster keeps the old id and new blocks go
            // under the next one.
            session.objectiveIndex++;
            SaveSession(player, session);
            Send(player, Lang.Get("brinevan:questwand-next-cluster", session.GetCurrentObjectiveId()));
        }

        public void Save(IServerPlayer player)
        {
            QuestPackWandEditSession session = GetOrCreateSession(player);
            if (string.IsNullOrWhiteSpace(session.questId))
            {
                Send(player, Lang.Get("brinevan:questwand-no-quest"));
                return;
            }
            // Files the current cluster first, so GetAllClusters below returns only the filed
            // clusters, with the pending one now among them.
            session.PushCurrentCluster();

            // When nothing was ever collected, the save stops here and the session is kept.
            List<QuestPackWandEditSession.Cluster> allClusters = session.GetAllClusters();
            if (allClusters.Count == 0)
            {
                Send(player, Lang.Get("brinevan:questwand-empty-cluster"));
                return;
            }

            string sourceFilePath;
            // The resolver can return the data-path fallback even when no file exists there, which
            // is why existence is checked again below.
            if (!TryGetQuestSourceFile(session.questId, out sourceFilePath))
            {
                Send(player, Lang.Get("brinevan:questwand-file-not-found", session.questId));
                return;
            }

            try
            {
                JObject root;
                // Only an existing quest file is patched; a missing file is reported and nothing
                // is created.
                if (File.Exists(sourceFilePath))
                {
                    string existingJson = File.ReadAllText(sourceFilePath);
                    root = JObject.Parse(existingJson);
                }
                else
                {
                    Send(player, Lang.Get("brinevan:questwand-file-not-found", sourceFilePath));
                    return;
                }

                // Throws for a missing stages array, a bad stage index or a stage that is not an
                // object; the catch below turns that into a chat error before anything is written.
                UpdateQuestJson(root, session, allClusters);

                // Makes sure the parent folder exists before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(sourceFilePath));
                // Overwrites the whole file with the patched tree, re-indented.
                File.WriteAllText(sourceFilePath, root.ToString(Formatting.Indented));

                // Update the in-memory registry so it takes effect immediately
                UpdateInMemoryQuest(session, allClusters);

                Send(player, Lang.Get("brinevan:questwand-saved", sourceFilePath, string.Join(", ", allClusters.Select(c => c.objectiveId))));
                // The session is cleared only after a successful write, so after an exception the
                // player can fix the problem and save again.
                ClearSession(player);
            }
            catch (Exception ex)
            {
                // A failed save leaves both the file and the stored session unchanged; the push
                // above was made only to the in-memory copy.
                Send(player, Lang.Get("brinevan:questwand-save-error", ex.Message));
            }
        }

        public void SetMusicianPoint(IServerPlayer player, BlockPos pos, float yaw, string activityCode)
        {
            // The aim-block message also covers a missing activity code.
            if (pos == null || string.IsNullOrWhiteSpace(activityCode))
            {
                Send(player, Lang.Get("brinevan:questwand-aim-block"));
                return;
            }

            string musicianConfigPath;
            if (!TryGetMusicianConfigPath(out musicianConfigPath))
            {
                Send(player, Lang.Get("brinevan:questwand-musician-config-not-found"));
                return;
            }

            try
            {
                JObject root = JObject.Parse(File.ReadAllText(musicianConfigPath));
                // The config stores arrays in Newtonsoft's typed-collection form, an object whose
                // "$values" property holds the items, so the list is read through that property.
                JArray activities = root["Activities"]?["$values"] as JArray;
                if (activities == null)
                {
                    Send(player, Lang.Get("brinevan:questwand-musician-config-invalid"));
                    return;
                }

                JObject targetActivity = null;
                // The first activity whose Code matches exactly, case-sensitive, is the one
                // edited.
                foreach (JToken activityToken in activities)
                {
                    string code = activityToken?["Code"]?.ToString();
                    if (code == activityCode)
                    {
                        targetActivity = activityToken as JObject;
                        break;
                    }
                }

                if (targetActivity == null)
                {
                    Send(player, Lang.Get("brinevan:questwand-musician-activity-not-found", activityCode));
                    return;
                }

                // The actions list uses the same "$values" wrapper as the activities.
                JArray actions = targetActivity["Actions"]?["$values"] as JArray;
                if (actions == null)
                {
                    Send(player, Lang.Get("brinevan:questwand-musician-config-invalid"));
                    return;
                }

                JObject gotoAction = null;
                JObject turnAction = null;
                // Actions are matched by their serialized "$type" name; only the first goto action
                // and the first turn action in the list are kept.
                foreach (JToken actionToken in actions)
                {
                    string type = actionToken?["$type"]?.ToString();
                    if (type == "Vintagestory.GameContent.GotoAction, VSSurvivalMod")
                    {
                        gotoAction = actionToken as JObject;
                    }
                    else if (type == "Vintagestory.GameContent.TurnAction, VSSurvivalMod")
                    {
                        turnAction = actionToken as JObject;
                    }

                    // The loop ends once both actions are found, so later actions of the same
                    // types are left unchanged.
                    if (gotoAction != null && turnAction != null)
                    {
                        break;
                    }
                }

                if (gotoAction == null || turnAction == null)
                {
                    Send(player, Lang.Get("brinevan:questwand-musician-actions-missing"));
                    return;
                }

                // X and Z get 0.5 added so the goto target is the centre of the block column; Y
                // stays at the block's integer height.
                gotoAction["targetX"] = pos.X + 0.5;
                gotoAction["targetY"] = pos.Y;
                gotoAction["targetZ"] = pos.Z + 0.5;
                // The yaw is written unchanged, in whatever unit the caller supplies.
                turnAction["yaw"] = yaw;

                // The file is written only after both actions are patched, so a missing action
                // leaves the file unchanged.
                File.WriteAllText(musicianConfigPath, root.ToString(Formatting.Indented));

                // Also update any currently loaded musician entities in memory so
                // the change takes effect immediately without requiring a world re-load.
                UpdateLoadedMusicianPoints(pos, yaw, activityCode);

                // The message includes the full config path so the player can see which file was
                // changed.
                Send(player, Lang.Get("brinevan:questwand-musician-point-set", activityCode, pos, yaw, musicianConfigPath));
            }
            catch (Exception ex)
            {
                Send(player, Lang.Get("brinevan:questwand-musician-error", ex.Message));
            }
        }

        public void ResetMusician(IServerPlayer player, EntityAgent musician)
        {
            if (musician == null)
            {
                Send(player, Lang.Get("brinevan:questwand-no-musician"));
                return;
            }

            // A musician without activity behaviour is still reset below; only the cancel step is
            // skipped.
            EntityBehaviorActivityDriven driven = musician.GetBehavior<EntityBehaviorActivityDriven>();
            // Stops whatever activity is running before the variables are cleared, so a running
            // activity cannot set them again right away.
            driven?.ActivitySystem?.CancelAll();

            // The variables are reset only when the variables mod system is loaded; otherwise the
            // call reports success without touching them.
            VariablesModSystem variablesSystem = sapi.ModLoader.GetModSystem<VariablesModSystem>(true);
            if (variablesSystem != null)
            {
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.Entity, "playedstage", "0");
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.Entity, "playedsquare", "0");
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.Entity, "tooBusyToTalk", "0");
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.EntityPersistent, "musicapplause", "0");
            }

            // Also clear visible item in hand, so it doesn't stay stuck.
            if (musician.RightHandItemSlot != null)
            {
                // The slot is marked dirty so clients stop showing the item.
                musician.RightHandItemSlot.Itemstack = null;
                musician.RightHandItemSlot.MarkDirty();
            }

            Send(player, Lang.Get("brinevan:questwand-musician-reset", musician.EntityId));
        }

        public void ForceMusicianPlay(IServerPlayer player, EntityAgent musician, string activityCode)
        {
            if (musician == null || string.IsNullOrWhiteSpace(activityCode))
            {
                Send(player, Lang.Get("brinevan:questwand-no-musician"));
                return;
            }

            // Unlike ResetMusician, a musician that cannot run activities stops the command here,
            // because the activity could not be started.
            EntityBehaviorActivityDriven driven = musician.GetBehavior<EntityBehaviorActivityDriven>();
            if (driven?.ActivitySystem == null)
            {
                Send(player, Lang.Get("brinevan:questwand-musician-no-activities", musician.EntityId));
                return;
            }

            // Everything running is cancelled first, so the forced activity starts from a clean
            // state.
            driven.ActivitySystem.CancelAll();

            // The same variable reset as ResetMusician, so state from earlier performances does
            // not block the new one.
            VariablesModSystem variablesSystem = sapi.ModLoader.GetModSystem<VariablesModSystem>(true);
            if (variablesSystem != null)
            {
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.Entity, "playedstage", "0");
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.Entity, "playedsquare", "0");
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.Entity, "tooBusyToTalk", "0");
                variablesSystem.SetVariable(musician, EnumActivityVariableScope.EntityPersistent, "musicapplause", "0");
            }

            // Force to run for long priority so it wins over idle jobs.
            driven.ActivitySystem.StartActivity(activityCode, 9999f, -1);

            Send(player, Lang.Get("brinevan:questwand-musician-forced", activityCode, musician.EntityId));
        }

        private bool TryGetMusicianConfigPath(out string filePath)
        {
            // Stays null when false is returned; on success it holds the path that was found.
            filePath = null;
            string domain = sapi.ModLoader.GetModSystem<QuestSystem>(true)?.CoreConfig?.QuestWandMusicianDomain;
            // The domain falls back to "melnevio" when it is not configured, which matches the
            // entity code checked in UpdateLoadedMusicianPoints.
            if (string.IsNullOrWhiteSpace(domain)) domain = "melnevio";

            // The installed mod is tried first, using the same layout as its asset folders.
            Mod targetMod = sapi.ModLoader.GetMod(domain);
            // Zip-packed mods are skipped because a path inside an archive cannot be read or
            // written as a plain file.
            if (targetMod != null && !string.IsNullOrWhiteSpace(targetMod.SourcePath) && !targetMod.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                filePath = Path.Combine(targetMod.SourcePath, "assets", domain, "config", "activitycollections", "musician.json");
                if (File.Exists(filePath)) return true;
            }

            // Falls back to a development checkout of the same domain.
            string devModFolder = TryFindDevModFolder(domain);
            if (!string.IsNullOrWhiteSpace(devModFolder))
            {
                filePath = Path.Combine(devModFolder, "assets", domain, "config", "activitycollections", "musician.json");
                if (File.Exists(filePath)) return true;
            }

            // Unlike the quest lookup, there is no data-path fallback here, so a missing file
            // fails the command before anything is written.
            return false;
        }

        private void UpdateLoadedMusicianPoints(BlockPos pos, float yaw, string activityCode)
        {
            // Returns without doing anything when the world or its entity list is not available.
            if (sapi?.World?.LoadedEntities == null) return;

            foreach (KeyValuePair<long, Entity> kvp in sapi.World.LoadedEntities)
            {
                Entity ent = kvp.Value;
                // Entities are matched by a fixed code, not by the configured domain.
                if (ent?.Code?.ToString() != "melnevio:musician") continue;

                EntityBehaviorActivityDriven driven = ent.GetBehavior<EntityBehaviorActivityDriven>();
                // Entities whose activity system has no available activities are skipped.
                if (driven?.ActivitySystem?.AvailableActivities == null) continue;

                foreach (IEntityActivity activity in driven.ActivitySystem.AvailableActivities)
                {
                    EntityActivity entityActivity = activity as EntityActivity;
                    if (entityActivity == null || entityActivity.Code != activityCode) continue;
                    if (entityActivity.Actions == null) continue;

                    foreach (IEntityAction action in entityActivity.Actions)
                    {
                        // Each goto action in the matching activity gets the new target, centred
                        // on the block the same way as in the file.
                        GotoAction gotoAction = action as GotoAction;
                        if (gotoAction != null)
                        {
                            gotoAction.Target.X = pos.X + 0.5;
                            gotoAction.Target.Y = pos.Y;
                            gotoAction.Target.Z = pos.Z + 0.5;
                        }
                        else
                        {
                            // Turn actions are checked only when the action is not a goto action.
                            TurnAction turnAction = action as TurnAction;
                            if (turnAction != null)
                            {
                                // The yaw is set through reflection on a non-public field; if the
                                // field cannot be found, the lookup returns null and the loaded
                                // yaw stays unchanged.
                                System.Reflection.FieldInfo field = typeof(TurnAction).GetField("yaw", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                field?.SetValue(turnAction, yaw);
                            }
                        }
                    }
                }
            }
        }

        // =====================================================================
        // Block selection (//1 and //2)
        // =====================================================================

        public void SetPos1(IServerPlayer player, BlockPos pos)
        {
            // Checked before the session is loaded, so a failed aim changes nothing.
            if (pos == null)
            {
                Send(player, Lang.Get("brinevan:questwand-aim-block"));
                return;
            }
            QuestPackWandEditSession session = GetOrCreateSession(player);
            // A copy is stored so later changes to the caller's position object do not move the
            // corner.
            session.pos1 = pos.Copy();
            SaveSession(player, session);
            // The highlight is redrawn after every corner change, so it always matches the stored
            // selection.
            HighlightSelection(player, session);
            Send(player, Lang.Get("brinevan:questwand-pos1-set", session.pos1));
        }

        public void SetPos2(IServerPlayer player, BlockPos pos)
        {
            if (pos == null)
            {
                Send(player, Lang.Get("brinevan:questwand-aim-block"));
                return;
            }
            QuestPackWandEditSession session = GetOrCreateSession(player);
            session.pos2 = pos.Copy();
            SaveSession(player, session);
            HighlightSelection(player, session);
            Send(player, Lang.Get("brinevan:questwand-pos2-set", session.pos2));
        }

        public void CaptureArea(IServerPlayer player)
        {
            QuestPackWandEditSession session = GetOrCreateSession(player);
            if (session.pos1 == null || session.pos2 == null)
            {
                Send(player, Lang.Get("brinevan:questwand-no-selection"));
                return;
            }

            // The corners are normalised to min and max, so the order in which they were set does
            // not matter. Example: pos1 (5,64,2) and pos2 (3,62,2) give x 3..5, y 62..64 and z
            // 2..2, which is 9 positions.
            int minX = Math.Min(session.pos1.X, session.pos2.X);
            int maxX = Math.Max(session.pos1.X, session.pos2.X);
            int minY = Math.Min(session.pos1.Y, session.pos2.Y);
            int maxY = Math.Max(session.pos1.Y, session.pos2.Y);
            int minZ = Math.Min(session.pos1.Z, session.pos2.Z);
            int maxZ = Math.Max(session.pos1.Z, session.pos2.Z);

            // Counts only coordinates that are new to the cluster; the message below reports this
            // number, not the size of the box.
            int added = 0;
            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        // The loop visits every position in the inclusive box, so its cost grows
                        // with width times height times depth.
                        BlockPos bp = new BlockPos(x, y, z);
                        Block block = sapi.World.BlockAccessor.GetBlock(bp);
                        // Block id 0 counts as empty, so only occupied positions are captured.
                        if (block == null || block.BlockId == 0) continue;

                        string coord = $"{x},{y},{z}";
                        // Uses the same duplicate check as AddBlock, so capturing overlapping
                        // boxes adds nothing twice.
                        if (!session.currentCluster.Contains(coord))
                        {
                            session.currentCluster.Add(coord);
                            added++;
                        }
                    }
                }
            }

            // Saved even when nothing was added; the selection corners stay set for further
            // captures.
            SaveSession(player, session);
            Send(player, Lang.Get("brinevan:questwand-captured", added, session.GetCurrentObjectiveId()));
        }

        private void HighlightSelection(IServerPlayer player, QuestPackWandEditSession session)
        {
            // With no corner set, any old highlight is removed instead of drawing an empty one.
            if (session.pos1 == null && session.pos2 == null)
            {
                ClearHighlight(player);
                return;
            }

            // Copies are handed to the highlight call so the session's corners are not shared with
            // it.
            List<BlockPos> highlightPositions = new List<BlockPos>();
            if (session.pos1 != null) highlightPositions.Add(session.pos1.Copy());
            if (session.pos2 != null) highlightPositions.Add(session.pos2.Copy());

            // Use cuboid shape when both markers are present so the player
            // can see the actual selection volume between //1 and //2.
            EnumHighlightShape shape = (session.pos1 != null && session.pos2 != null)
                ? EnumHighlightShape.Cube
                : EnumHighlightShape.Arbitrary;

            // Slot 0 is the same slot that ClearHighlight empties; the positions are world
            // coordinates because of the Absolute mode.
            sapi.World.HighlightBlocks(player, 0, highlightPositions, EnumHighlightBlocksMode.Absolute, shape);
        }

        public void ClearHighlight(IServerPlayer player)
        {
            // Sending an empty list to slot 0 replaces the selection highlight with nothing.
            sapi.World.HighlightBlocks(player, 0, new List<BlockPos>(), EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);
        }

        // =====================================================================
        // JSON patching
        // =====================================================================

        private void UpdateQuestJson(JObject root, QuestPackWandEditSession session, List<QuestPackWandEditSession.Cluster> allClusters)
        {
            // Errors here are thrown rather than sent as messages, so Save reports them and writes
            // nothing.
            JArray stages = root["stages"] as JArray;
            if (stages == null) throw new Exception("Quest has no 'stages' array.");
            // The message shows the 1-based stage number that the player typed.
            if (session.stageIndex < 0 || session.stageIndex >= stages.Count)
                throw new Exception($"Stage index {session.stageIndex + 1} is out of range.");

            JObject stage = stages[session.stageIndex] as JObject;
            if (stage == null) throw new Exception("Stage is not an object.");

            // A stage without objectives gets a new array, attached to the tree before it is
            // filled.
            JArray actionObjectives = stage["actionObjectives"] as JArray;
            if (actionObjectives == null)
            {
                actionObjectives = new JArray();
                stage["actionObjectives"] = actionObjectives;
            }

            // Each cluster either updates the objective with the same id or adds a new one; other
            // objectives in the stage are left unchanged.
            for (int i = 0; i < allClusters.Count; i++)
            {
                string objectiveId = allClusters[i].objectiveId;
                // Example: coordinates "1,64,2" and "1,65,2" become "1,64,2|1,65,2".
                string coords = string.Join("|", allClusters[i].coords);
                string itemCode = session.itemCode;
                string count = session.count;

                // Objective ids are compared without regard to case, so "Crystal1" in the file
                // matches the cluster "crystal1".
                JObject existing = actionObjectives.FirstOrDefault(t =>
                {
                    JObject obj = t as JObject;
                    return obj != null && string.Equals((string)obj["objectiveId"], objectiveId, StringComparison.OrdinalIgnoreCase);
                }) as JObject;

                // An existing entry keeps its position in the array and any other properties it
                // has.
                if (existing != null)
                {
                    // For an existing interactat entry, the coordinates are replaced in place and
                    // any arguments after the third are kept.
                    if (string.Equals((string)existing["id"], "interactat", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing or non-array args value is replaced with a new array.
                        JArray args = (existing["args"] as JArray) ?? new JArray();
                        // The first argument is always the joined coordinates.
                        if (args.Count == 0) args.Add(coords); else args[0] = coords;
                        // Example: args ["old"] with item "game:x" and count "2" become [coords,
                        // "game:x", "2"]; with an empty item, an existing second argument stays
                        // unchanged.
                        if (args.Count >= 2 && !string.IsNullOrWhiteSpace(itemCode)) args[1] = itemCode;
                        else if (!string.IsNullOrWhiteSpace(itemCode)) args.Add(itemCode);
                        if (args.Count >= 3 && !string.IsNullOrWhiteSpace(count)) args[2] = count;
                        else if (!string.IsNullOrWhiteSpace(count)) args.Add(count);
                        existing["args"] = args;
                    }
                    else
                    {
                        // An entry with another action id is turned into interactat, and its old
                        // arguments are replaced entirely.
                        existing["id"] = "interactat";
                        existing["args"] = new JArray(coords, itemCode, count);
                    }
                }
                else
                {
                    // New objectives are added at the end of the stage's list.
                    JObject newObj = new JObject
                    {
                        ["id"] = "interactat",
                        ["objectiveId"] = objectiveId,
                        ["args"] = new JArray(coords, itemCode, count)
                    };
                    actionObjectives.Add(newObj);
                }
            }
        }

        private void UpdateInMemoryQuest(QuestPackWandEditSession session, List<QuestPackWandEditSession.Cluster> allClusters)
        {
            // Without a loaded registry or quest, only the file changes, and it takes effect on
            // the next load.
            QuestSystem sys = QuestSystemCache.Get(sapi);
            if (sys?.QuestRegistry == null) return;
            // Looks up the quest by its full "domain:path" id as stored in the session.
            if (!sys.QuestRegistry.TryGetValue(session.questId, out Quest quest) || quest == null) return;
            // A stage index out of range is skipped without an error, because the file has already
            // been written by this point.
            if (quest.stages == null || session.stageIndex < 0 || session.stageIndex >= quest.stages.Count) return;

            QuestStage stage = quest.stages[session.stageIndex];
            // Matches the file side, which also creates a missing objectives list.
            if (stage.actionObjectives == null) stage.actionObjectives = new List<ActionWithArgs>();

            for (int i = 0; i < allClusters.Count; i++)
            {
                string objectiveId = allClusters[i].objectiveId;
                string coords = string.Join("|", allClusters[i].coords);

                // The same case-insensitive id match as the JSON patch, so file and memory update
                // the same objectives.
                ActionWithArgs existing = stage.actionObjectives.FirstOrDefault(a =>
                    string.Equals(a?.objectiveId, objectiveId, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    // Unlike the file patch, the id is set to interactat no matter what it was
                    // before.
                    existing.id = "interactat";
                    // The args are replaced with exactly three values, so any extra arguments that
                    // the file keeps are not kept in memory.
                    existing.args = new string[] { coords, session.itemCode, session.count };
                }
                else
                {
                    stage.actionObjectives.Add(new ActionWithArgs
                    {
                        id = "interactat",
                        objectiveId = objectiveId,
                        args = new string[] { coords, session.itemCode, session.count }
                    });
                }
            }
        }

        public bool TryGetQuestSourceFile(string questId, out string filePath)
        {
            // Cleared first so a false return never leaves a path set.
            filePath = null;
            if (string.IsNullOrWhiteSpace(questId)) return false;

            string domain;
            string relativePath;

            // A quest id without a colon has no domain and cannot be resolved.
            if (questId.Contains(":"))
            {
                // Only the first two parts are used: "mymod:intro" gives domain "mymod" and path
                // "intro", and for "a:b:c" the "c" part is ignored.
                string[] split = questId.Split(':');
                domain = split[0];
                relativePath = split[1];
            }
            else
            {
                return false;
            }

            // The domain is looked up as a mod id; an unknown domain falls through to the dev
            // folder and then to the output folder.
            Mod targetMod = sapi.ModLoader.GetMod(domain);
            string modFolder = targetMod?.SourcePath;

            // Prefer the live source file so the next world load sees the exact same JSON we wrote.
            if (!string.IsNullOrWhiteSpace(modFolder) && !modFolder.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The relative path may contain subfolders, which become directories under the
                // quests folder.
                filePath = Path.Combine(modFolder, "assets", domain, "config", "quests", relativePath + ".json");
                if (File.Exists(filePath)) return true;
            }

            // Reached when the mod is zip-packed, unknown, or has no file at that path.
            string devModFolder = TryFindDevModFolder(domain);
            if (!string.IsNullOrWhiteSpace(devModFolder))
            {
                filePath = Path.Combine(devModFolder, "assets", domain, "config", "quests", relativePath + ".json");
                if (File.Exists(filePath)) return true;
            }

            // Fallback output folder if no source file was found.
            string outputFolder = sapi.GetOrCreateDataPath(OutputSubDir);
            // This path is returned even if no file exists there, and Save checks for that before
            // patching.
            string fallbackPath = Path.Combine(outputFolder, domain, "config", "quests", relativePath + ".json");
            filePath = fallbackPath;
            return true;
        }

        private string TryFindDevModFolder(string domain)
        {
            // The roots are tried in order, and the first matching folder wins.
            string[] candidateRoots = new string[]
            {
                Path.Combine(sapi.GetOrCreateDataPath(".."), "..", "cyterex quest framework", "quests"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "quests"),
                @"C:\Users\devuser\Desktop\QuestProject\cyterex quest framework\quests"
            };

            // Roots that do not exist are skipped, so only existing folders are searched.
            foreach (string root in candidateRoots)
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                // Only the direct subfolders of each root are checked, not deeper levels.
                string[] modFolders = Directory.GetDirectories(root);

                foreach (string modFolder in modFolders)
                {
                    string folderName = Path.GetFileName(modFolder);
                    // A folder whose name equals the domain, ignoring case, is taken as that mod.
                    if (string.Equals(folderName, domain, StringComparison.OrdinalIgnoreCase))
                    {
                        return modFolder;
                    }

                    // Otherwise, a folder that holds assets for the domain under any folder name
                    // counts as well.
                    string assetsFolder = Path.Combine(modFolder, "assets", domain);
                    if (Directory.Exists(assetsFolder))
                    {
                        return modFolder;
                    }
                }
            }

            // Null means no dev folder was found; both callers check for this.
            return null;
        }

        // =====================================================================
        // Command handlers
        // =====================================================================

        public TextCommandResult CmdSetQuest(TextCommandCallingArgs args)
        {
            // Console callers have no player and get an error, because the session lives on a
            // player entity.
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));

            // The quest id is stored as given and is only checked when saving.
            string questId = (string)args.Parsers[0].GetValue();
            // A missing stage argument counts as stage 1.
            int stage = (int)(args.Parsers[1].GetValue() ?? 1);

            QuestPackWandEditSession session = GetOrCreateSession(player);
            session.questId = questId;
            // Turns the 1-based stage into an index and clamps it at 0: stage 3 gives 2, and stage
            // 0 or -5 gives 0.
            session.stageIndex = Math.Max(0, stage - 1);
            SaveSession(player, session);

            // Changing the quest keeps the objective counter and any collected clusters, which
            // shows in the id reported here.
            return TextCommandResult.Success(Lang.Get("brinevan:questwand-set-quest", questId, session.stageIndex + 1, session.GetCurrentObjectiveId()));
        }

        public TextCommandResult CmdSetBase(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));

            // Changing the base renames the current, still unfiled cluster, but not the clusters
            // already filed.
            string objectiveBase = (string)args.Parsers[0].GetValue();
            QuestPackWandEditSession session = GetOrCreateSession(player);
            session.objectiveBase = objectiveBase;
            SaveSession(player, session);
            return TextCommandResult.Success(Lang.Get("brinevan:questwand-set-base", objectiveBase, session.GetCurrentObjectiveId()));
        }

        public TextCommandResult CmdSetItem(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));

            // An empty value makes the save leave the item argument of existing objectives
            // unchanged.
            string itemCode = (string)args.Parsers[0].GetValue();
            QuestPackWandEditSession session = GetOrCreateSession(player);
            session.itemCode = itemCode;
            SaveSession(player, session);
            return TextCommandResult.Success(Lang.Get("brinevan:questwand-set-item", itemCode));
        }

        public TextCommandResult CmdSetCount(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));

            // Taken as a string, without a numeric check.
            string count = (string)args.Parsers[0].GetValue();
            QuestPackWandEditSession session = GetOrCreateSession(player);
            session.count = count;
            SaveSession(player, session);
            return TextCommandResult.Success(Lang.Get("brinevan:questwand-set-count", count));
        }

        public TextCommandResult CmdNextCluster(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));
            // NextCluster reports to the player in chat, so the command itself returns an empty
            // success.
            NextCluster(player);
            // Always a success, even when NextCluster refused because no quest was set.
            return TextCommandResult.Success("");
        }

        public TextCommandResult CmdSave(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));
            // Save reports both success and failure in chat, so the command result carries no
            // text.
            Save(player);
            return TextCommandResult.Success("");
        }

        public TextCommandResult CmdReset(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));
            // Clears the session and the highlight even when no session exists.
            ClearSession(player);
            return TextCommandResult.Success(Lang.Get("brinevan:questwand-cleared"));
        }

        public TextCommandResult CmdStatus(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller?.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error(Lang.Get("brinevan:questwand-no-player"));
            // Status only reads the session; it does not save it.
            QuestPackWandEditSession session = GetOrCreateSession(player);
            if (string.IsNullOrWhiteSpace(session.questId))
                return TextCommandResult.Success(Lang.Get("brinevan:questwand-no-quest"));
            // The counts are the size of the unfiled cluster and the number of clusters already
            // filed.
            return TextCommandResult.Success(Lang.Get("brinevan:questwand-status",
                session.questId,
                session.stageIndex + 1,
                session.GetCurrentObjectiveId(),
                session.currentCluster.Count,
                session.clusters.Count));
        }

        /// <summary>
        /// All feedback goes to the info log group as notifications, outside the command result.
        /// </summary>
        private void Send(IServerPlayer player, string message)
        {
            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, message, EnumChatType.Notification);
        }
    }
}
