using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest.Api;
using VsQuest.Systems.Interfaces;

namespace VsQuest
{
    /// <summary>
    /// The centre of the quest framework. Loads the quests from every domain's config/quests
    /// assets, registers the quest actions and action objectives, keeps each player's active
    /// quests (saved in the world save) and completed quests (player attributes), takes quest
    /// accept / complete messages from the client, counts kill / block objectives from the game's
    /// events, runs accept, stage and reward actions, and holds the /avq command root.
    /// </summary>
    public partial class QuestSystem : ModSystem
    {
        private const string SaveKeyPrefix = "brinevan:activequests:";
        private const string PlaytimeSaveKey = "brinevan:playtime";

        private ICoreAPI api;
        private ICoreServerAPI sapi;
        private VsQuestApi questApi;
        private readonly Dictionary<string, List<ActiveQuest>> playerQuests = new Dictionary<string, List<ActiveQuest>>();
        private readonly Dictionary<string, IQuestModule> modules = new Dictionary<string, IQuestModule>(StringComparer.OrdinalIgnoreCase);
        private PlaytimeData playtime = new PlaytimeData();

        public QuestRegistryService RegistryService { get; private set; } = new QuestRegistryService();
        public Dictionary<string, Quest> QuestRegistry => RegistryService.QuestRegistry;
        public Dictionary<string, IQuestAction> ActionRegistry => RegistryService.ActionRegistry;
        public Dictionary<string, ActionObjectiveBase> ActionObjectiveRegistry => RegistryService.ActionObjectiveRegistry;
        public QuestConfig Config { get; private set; } = new QuestConfig();
        public BrineVanConfig CoreConfig { get; private set; } = new BrineVanConfig();
        public QuestChatCommandRegistry ChatCommands { get; private set; }
        /// <summary>Mirrors accepted and completed quests into the players' dialogue variables.</summary>
        private QuestDialogueVariables dialogueVariables;
        public QuestPacketHandler QuestPacketHandler => questPacketHandler ??= new QuestPacketHandler(this);
        private QuestPacketHandler questPacketHandler;

        /// <summary>Client side: the last quest state the server sent.</summary>
        public ClientQuestState ClientState { get; } = new ClientQuestState();

        public override double ExecuteOrder() => 0.01;

        public VsQuestApi GetApi() => questApi;
        public PromoCodeSystem PromoCodeSystem => api?.ModLoader.GetModSystem<PromoCodeSystem>();

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            questApi = new VsQuestApi(this, api);
            CoreConfig = TryLoadConfig<BrineVanConfig>(api, "brinevan-config.json") ?? new BrineVanConfig();
            api.RegisterEntityBehaviorClass("questgiver", typeof(EntityBehaviorQuestGiver));
            api.RegisterEntityBehaviorClass("questtarget", typeof(EntityBehaviorQuestTarget));
            api.RegisterItemClass("ItemTallPickaxe", typeof(ItemTallPickaxe));
            api.RegisterItemClass("ItemOssuaryPickaxe", typeof(ItemOssuaryPickaxe));
            api.RegisterItemClass("ItemPocketRift", typeof(ItemPocketRift));
            api.RegisterItemClass("ItemGearPouch", typeof(ItemGearPouch));
            api.RegisterBlockClass("BlockTemporalRiftProjector", typeof(BlockTemporalRiftProjector));
            api.RegisterBlockEntityClass("BlockEntityTemporalRiftProjector", typeof(BlockEntityTemporalRiftProjector));
            api.RegisterBlockBehaviorClass("FacePlayer", typeof(BlockBehaviorFacePlayer));
            api.RegisterBlockClass("BlockAltarHealing", typeof(MelneVio.Blocks.Altars.BlockAltarHealing));
            api.RegisterBlockClass("BlockAltarTemporal", typeof(MelneVio.Blocks.Altars.BlockAltarTemporal));
            api.RegisterBlockEntityClass("BlockEntityAltarHealing", typeof(MelneVio.BlockEntities.Altars.BlockEntityAltarHealing));
            api.RegisterBlockEntityClass("BlockEntityAltarTemporal", typeof(MelneVio.BlockEntities.Altars.BlockEntityAltarTemporal));
            api.RegisterBlockClass("BlockPoseSeat", typeof(BlockPoseSeat));
            api.RegisterBlockEntityClass("BlockEntityPoseSeat", typeof(BlockEntityPoseSeat));
            api.RegisterBlockClass("BlockAngledDecor", typeof(BlockAngledDecor));
            api.RegisterBlockEntityClass("BlockEntityAngledDecor", typeof(BlockEntityAngledDecor));
            api.RegisterBlockClass("BlockCooldownPlaceholder", typeof(BlockCooldownPlaceholder));
            api.RegisterBlockClass("BlockRelightable", typeof(BlockRelightable));
            api.RegisterBlockEntityClass("BlockEntityRelightable", typeof(BlockEntityRelightable));
            api.RegisterItemClass("ItemAshSling", typeof(ItemAshSling));
            api.RegisterItemClass("ItemDebugTool", typeof(ItemDebugTool));
            api.RegisterItemClass("ItemHeldDebuff", typeof(ItemHeldDebuff));
            api.RegisterItemClass("ItemHeldDebuffBow", typeof(ItemHeldDebuffBow));
            api.RegisterItemClass("ItemQuestPackWand", typeof(ItemQuestPackWand));
            api.RegisterEntity("EntityAshBolt", typeof(EntityAshBolt));
            api.RegisterEntityBehaviorClass("ambientmusicurl", typeof(EntityBehaviorAmbientMusicUrlController));
            api.RegisterEntityBehaviorClass("catchable", typeof(EntityBehaviorCatchable));
            api.RegisterEntityBehaviorClass("entitylight", typeof(EntityBehaviorEntityLight));
            api.RegisterEntityBehaviorClass("lookatplayer", typeof(EntityBehaviorLookAtPlayer));
            api.RegisterEntityBehaviorClass("nightonly", typeof(EntityBehaviorNightOnly));
            api.RegisterEntityBehaviorClass("brinevan:npcplayermodel", typeof(EntityBehaviorNpcPlayerModel));
            api.RegisterEntityBehaviorClass("ridesentity", typeof(EntityBehaviorRidesEntity));
            api.RegisterEntityBehaviorClass("spawnsrider", typeof(EntityBehaviorSpawnsRider));
            api.RegisterEntityBehaviorClass("musicplayer", typeof(EntityBehaviorMusicPlayer));
            api.RegisterEntityBehaviorClass("shapeselectionbox", typeof(EntityBehaviorShapeSelectionBox));
            api.RegisterEntityBehaviorClass("questboss", typeof(EntityBehaviorQuestBoss));
            RegisterEconomyClasses(api);
            ApplyHarmonyPatches(api);
        }

        public const string HarmonyId = "brinevan.vsquest";
        private static readonly object harmonyLock = new object();

        /// <summary>The framework's patch classes, applied once per process (server and client share it).</summary>
        private static void ApplyHarmonyPatches(ICoreAPI api)
        {
            lock (harmonyLock)
            {
                if (HarmonyLib.Harmony.HasAnyPatches(HarmonyId)) return;
                try
                {
                    var harmony = new HarmonyLib.Harmony(HarmonyId);
                    harmony.PatchAll(typeof(QuestSystem).Assembly);
                    VsQuest.Harmony.Transmog.TransmogShapePatches.TryPatchPlayerModelLib(harmony, api.Logger);
                    VsQuest.Harmony.PlayerModelLib.WearablesTesselatorBotPatch.TryPatch(harmony, api.Logger);
                }
                catch (Exception ex) { api.Logger.Error("[vsquest] Harmony patches failed: {0}", ex); }
            }
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            ClientQuestState.Current = ClientState;
            new QuestNetworkChannelRegistry(this).RegisterClient(capi);
            StartClientScreens(capi);
            StartEconomyClient(capi);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            // Server and client run in one process here: the cache serves the server's quest system.
            QuestSystemCache.Initialize(sapi);
            if (QuestLogger.Instance == null) QuestLogger.Init(sapi);
            Config = TryLoadConfig<QuestConfig>(sapi, "vsquest-config.json") ?? new QuestConfig();

            RegisterBuiltInActions();
            RegisterBuiltInObjectives();
            RegistryService.RegisterAction(QuestGiverConstants.DialogTriggerOpenServerInfo, new OpenServerInfoAction());
            RegistryService.RegisterAction("showquestfinaldialog", new ShowQuestFinalDialogQuestAction());
            RegistryService.RegisterAction("unlockaspect", new UnlockAspectQuestAction());
            RegistryService.RegisterAction("addcorelevel", new AddCoreLevelQuestAction());
            RegistryService.RegisterAction("addaspectlevel", new AddAspectLevelQuestAction());
            new QuestNetworkChannelRegistry(this).RegisterServer(sapi);

            dialogueVariables?.Dispose();
            dialogueVariables = new QuestDialogueVariables(sapi, this);
            ChatCommands = new QuestChatCommandRegistry(sapi, this);
            ChatCommands.Register();
            StartEconomyServer(sapi);
            StartDbSync(sapi);
            // Modules registered before the server side started (in StartPre) are started now.
            foreach (var m in modules.Values.ToList()) m.Start(sapi);

            // A character's data moving to another uid takes its active quests; a quest the target already has stays his.
            ArcanumLib.PlayerTransfer.PlayerDataTransfer.Register("activequests", ctx =>
            {
                var from = GetPlayerQuests(ctx.FromUid);
                if (from.Count == 0) return;
                var to = GetPlayerQuests(ctx.ToUid);
                var moved = from.Where(a => !to.Any(t => string.Equals(t.questId, a.questId, StringComparison.OrdinalIgnoreCase))).ToList();
                to.AddRange(moved);
                SavePlayerQuests(ctx.ToUid, to);
                SavePlayerQuests(ctx.FromUid, new List<ActiveQuest>());
                ctx.Note("activequests", $"{moved.Count} quests moved");
                // The two players online learn their quests at once: the source has none left (SendUpdate sends no empty list).
                foreach (var p in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
                {
                    if (p.PlayerUID == ctx.FromUid) sapi.Network.GetChannel("brinevan").SendPacket(new QuestInfoMessage { questGiverId = -1, silentUpdate = true }, p);
                    if (p.PlayerUID == ctx.ToUid) QuestActiveQuestUpdateUtil.SendUpdate(p, sapi);
                }
            });

            sapi.Event.SaveGameLoaded += LoadPlaytime;
            sapi.Event.GameWorldSave += SaveAll;
            sapi.Event.PlayerJoin += OnPlayerJoin;
            sapi.Event.PlayerDisconnect += OnPlayerLeave;
            sapi.Event.OnEntityDeath += OnEntityDeath;
            sapi.Event.DidPlaceBlock += (player, oldId, sel, stack) => OnBlockEvent(player, sel, (aq, code) => aq.OnBlockPlaced(code, player));
            sapi.Event.DidBreakBlock += (player, oldId, sel) => OnBlockEvent(player, sel, (aq, code) => aq.OnBlockBroken(code, player), sapi.World.GetBlock(oldId)?.Code?.ToString());
            sapi.Event.DidCraftItem += (player, stack) => OnItemMade<CraftItemObjective>(player, stack);
            sapi.Event.DidSmeltItem += (player, stack) => OnItemMade<SmeltItemObjective>(player, stack);
            sapi.Event.DidUseBlock += (player, sel) =>
            {
                if (sel?.Position != null) QuestInteractAtUtil.MarkInteraction(player, sel.Position.X, sel.Position.Y, sel.Position.Z);
                OnBlockEvent(player, sel, (aq, code) => aq.OnBlockUsed(code, player));
            };
            sapi.Event.RegisterGameTickListener(dt =>
            {
                WalkDistanceObjective.Track(sapi, this);
                foreach (var m in modules.Values.ToList()) m.OnTick(dt);
            }, 1000);
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            if (api.Side == EnumAppSide.Server) LoadQuestAssets(api);
        }

        private static T TryLoadConfig<T>(ICoreAPI api, string file) where T : class
        {
            try { return api.LoadModConfig<T>(file); }
            catch (Exception ex) { api.Logger.Warning("[vsquest] Could not read {0}: {1}", file, ex.Message); return null; }
        }

        // ------------------------------------------------------------------ registries

        /// <summary>Every PlayerActionBase / EntityActionBase of this assembly, under its ActionName.</summary>
        private void RegisterBuiltInActions()
        {
            foreach (var type in typeof(QuestSystem).Assembly.GetTypes())
            {
                if (type.IsAbstract || !(typeof(PlayerActionBase).IsAssignableFrom(type) || typeof(EntityActionBase).IsAssignableFrom(type))) continue;
                if (type.GetConstructor(Type.EmptyTypes) == null) continue;
                var action = (IQuestAction)Activator.CreateInstance(type);
                var name = type.GetProperty("ActionName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(action) as string;
                if (!string.IsNullOrWhiteSpace(name)) RegistryService.RegisterAction(name, action);
            }
        }

        /// <summary>Every ActionObjectiveBase of this assembly, under its class name less "Objective", in lower case.</summary>
        private void RegisterBuiltInObjectives()
        {
            foreach (var type in typeof(QuestSystem).Assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(ActionObjectiveBase).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                string id = type.Name.EndsWith("Objective") ? type.Name.Substring(0, type.Name.Length - "Objective".Length) : type.Name;
                RegistryService.RegisterObjective(id.ToLowerInvariant(), (ActionObjectiveBase)Activator.CreateInstance(type));
            }
        }

        public void RegisterModule(IQuestModule module)
        {
            if (module == null || string.IsNullOrWhiteSpace(module.ModuleId)) return;
            modules[module.ModuleId] = module;
            if (sapi != null) module.Start(sapi);
        }

        public void UnregisterModule(string moduleId)
        {
            if (moduleId != null && modules.TryGetValue(moduleId, out var module))
            {
                modules.Remove(moduleId);
                module.Stop();
            }
        }

        // ------------------------------------------------------------------ quest assets

        /// <summary>Reads config/quests/*.json, config/quests.json and config/quest.json of every domain; each file holds one quest or an array.</summary>
        private int LoadQuestAssets(ICoreAPI api)
        {
            int count = 0;
            var assets = api.Assets.GetMany("config/quests").Concat(api.Assets.GetMany("config/quest.json")).ToList();
            foreach (var asset in assets)
            {
                try
                {
                    var token = JToken.Parse(asset.ToText());
                    var list = token is JArray arr ? arr.ToList() : new List<JToken> { token };
                    foreach (var t in list)
                    {
                        var quest = t.ToObject<Quest>();
                        if (quest == null || string.IsNullOrWhiteSpace(quest.id)) continue;
                        RegistryService.RegisterQuest(quest, "asset");
                        count++;
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Error("[vsquest] Quest file {0} could not be read: {1}", asset.Location, ex.Message);
                }
            }
            api.Logger.Notification("[vsquest] Loaded {0} quest(s).", count);
            return count;
        }

        /// <summary>Drops the asset quests and reads them again; returns their count and the active quest ids that no longer exist.</summary>
        public (int, List<string>) ReloadQuestAssets(ICoreServerAPI sapi)
        {
            foreach (var id in RegistryService.QuestSources.Where(kv => kv.Value == "asset").Select(kv => kv.Key).ToList())
            {
                RegistryService.QuestRegistry.Remove(id);
                RegistryService.QuestSources.Remove(id);
            }
            int count = LoadQuestAssets(sapi);
            var orphaned = playerQuests.Values.SelectMany(l => l).Select(aq => aq.questId)
                .Where(id => id != null && !QuestRegistry.ContainsKey(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return (count, orphaned);
        }

        public string NormalizeQuestId(string questId) => questId?.Trim().ToLowerInvariant();

        // ------------------------------------------------------------------ player quest state

        public List<ActiveQuest> GetPlayerQuests(string playerUid)
        {
            if (string.IsNullOrEmpty(playerUid)) return new List<ActiveQuest>();
            if (playerQuests.TryGetValue(playerUid, out var list)) return list;
            list = new List<ActiveQuest>();
            var data = sapi?.WorldManager?.SaveGame?.GetData(SaveKeyPrefix + playerUid);
            if (data != null)
            {
                try { list = JsonConvert.DeserializeObject<List<ActiveQuest>>(Encoding.UTF8.GetString(data)) ?? new List<ActiveQuest>(); }
                catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[QuestSystem] Saved quests of {0} could not be read: {1}", playerUid, ex); }
            }
            playerQuests[playerUid] = list;
            return list;
        }

        public void SavePlayerQuests(string playerUid, List<ActiveQuest> quests)
        {
            if (string.IsNullOrEmpty(playerUid)) return;
            playerQuests[playerUid] = quests ?? new List<ActiveQuest>();
            sapi?.WorldManager?.SaveGame?.StoreData(SaveKeyPrefix + playerUid, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(playerQuests[playerUid])));
        }

        private void SaveAll()
        {
            foreach (var kv in playerQuests.ToList()) SavePlayerQuests(kv.Key, kv.Value);
            SavePlaytime();
            foreach (var m in modules.Values) m.OnWorldSave();
        }

        public string[] GetNormalizedCompletedQuestIds(IPlayer player)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (attrs == null) return new string[0];
            return (attrs.GetStringArray(QuestGiverConstants.PlayerCompletedQuestsKey, new string[0]) ?? new string[0])
                .Select(NormalizeQuestId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToArray();
        }

        private void MarkCompleted(IServerPlayer player, Quest quest)
        {
            var attrs = player.Entity.WatchedAttributes;
            var done = (attrs.GetStringArray(QuestGiverConstants.PlayerCompletedQuestsKey, new string[0]) ?? new string[0]).ToList();
            if (!done.Contains(quest.id, StringComparer.OrdinalIgnoreCase)) done.Add(quest.id);
            attrs.SetStringArray(QuestGiverConstants.PlayerCompletedQuestsKey, done.ToArray());
            attrs.MarkPathDirty(QuestGiverConstants.PlayerCompletedQuestsKey);
            attrs.SetInt(QuestGiverConstants.PlayerTotalQuestCompletionsKey, attrs.GetInt(QuestGiverConstants.PlayerTotalQuestCompletionsKey, 0) + 1);
            attrs.MarkPathDirty(QuestGiverConstants.PlayerTotalQuestCompletionsKey);
            var history = (attrs.GetStringArray(QuestGiverConstants.PlayerCompletedQuestHistoryKey, new string[0]) ?? new string[0]).ToList();
            history.Add(quest.id + "|" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            attrs.SetStringArray(QuestGiverConstants.PlayerCompletedQuestHistoryKey, history.ToArray());
            attrs.MarkPathDirty(QuestGiverConstants.PlayerCompletedQuestHistoryKey);
        }

        /// <summary>
        /// Null when the player may accept the quest now; else why not: "unknown", "active",
        /// "predecessor", "reputation" (below a required reputation), "done" (a per-player quest done before) or "cooldown:&lt;days left&gt;".
        /// </summary>
        public string GetAcceptBlocker(IServerPlayer player, Quest quest, ICollection<string> completed = null)
        {
            if (quest == null) return "unknown";
            completed ??= new HashSet<string>(GetNormalizedCompletedQuestIds(player), StringComparer.OrdinalIgnoreCase);
            if (GetPlayerQuests(player.PlayerUID).Any(a => string.Equals(a.questId, quest.id, StringComparison.OrdinalIgnoreCase))) return "active";
            var preds = new List<string>(quest.predecessors ?? new List<string>());
            if (!string.IsNullOrWhiteSpace(quest.predecessor)) preds.Add(quest.predecessor);
            if (preds.Any(p => !completed.Contains(NormalizeQuestId(p)))) return "predecessor";
            if (UnmetReputationRequirement(player, quest) != null) return "reputation";
            if (quest.perPlayer && completed.Contains(NormalizeQuestId(quest.id))) return "done";
            if (quest.cooldown > 0)
            {
                double last = player.Entity.WatchedAttributes.GetDouble(QuestGiverConstants.LastAcceptedKey(quest.id), double.NaN);
                double now = sapi.World.Calendar.TotalDays;
                if (!double.IsNaN(last) && now - last < quest.cooldown) return "cooldown:" + (int)Math.Ceiling(quest.cooldown - (now - last));
            }
            return null;
        }

        /// <summary>The first of the quest's reputation requirements the player does not meet, or null.</summary>
        public QuestReputationRequirement UnmetReputationRequirement(IServerPlayer player, Quest quest)
        {
            var rep = sapi.ModLoader.GetModSystem<ReputationSystem>();
            foreach (var req in rep == null ? new List<QuestReputationRequirement>() : quest.reputationRequirements ?? new List<QuestReputationRequirement>())
            {
                if (req == null || string.IsNullOrWhiteSpace(req.id)) continue;
                if (!rep.TryParseScope(req.scope ?? "npc", out ReputationScope scope)) scope = ReputationScope.Npc;
                if (rep.GetReputationValue(player, scope, req.id) < req.minValue) return req;
            }
            return null;
        }

        // ------------------------------------------------------------------ accept / complete

        public void OnQuestAccepted(IServerPlayer player, QuestAcceptedMessage message, ICoreServerAPI sapi)
        {
            AcceptQuest(player, message, sapi);
        }

        /// <summary>Starts the quest for the player; returns null on success, else the reason it was refused.</summary>
        public string AcceptQuest(IServerPlayer player, QuestAcceptedMessage message, ICoreServerAPI sapi)
        {
            if (player?.Entity == null || message == null) return "noplayer";
            if (!QuestRegistry.TryGetValue(message.questId ?? "", out var quest)) return "unknown";
            string blocker = GetAcceptBlocker(player, quest);
            if (blocker != null) return blocker;
            if (!questApi.RunBeforeAccept(player, quest)) return "vetoed";

            var aq = new ActiveQuest
            {
                questId = quest.id,
                questGiverId = message.questGiverId,
                currentStageIndex = 0,
                acceptedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            aq.EnsureInitialized(player);
            RandomKillQuestUtils.AssignSlots(player, quest.GetActionObjectives(0), sapi.World.Rand);
            QuestObjectiveCleanupUtil.ClearKillActionTargetProgressOnAccept(player, quest);
            var list = GetPlayerQuests(player.PlayerUID);
            list.Add(aq);
            player.Entity.WatchedAttributes.SetDouble(QuestGiverConstants.LastAcceptedKey(quest.id), sapi.World.Calendar.TotalDays);
            SavePlayerQuests(player.PlayerUID, list);

            RunActions(sapi, player, message, quest.onAcceptedActions);
            questApi.RunAfterAccept(player, quest);
            Services.QuestEvents.Publish(Events.QuestEventNames.QuestAccepted, new Events.QuestEvent { QuestId = quest.id, PlayerUid = player.PlayerUID, PlayerName = player.PlayerName });
            QuestLog.Info("quests/quest-events", "[QuestSystem] {0} accepted {1}", player.PlayerName, quest.id);
            player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("brinevan:quest-accepted", LocalizationUtils.GetSafe(quest.id + "-title")), EnumChatType.Notification);
            QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
            return null;
        }

        public void OnQuestCompleted(IServerPlayer player, QuestCompletedMessage message, ICoreServerAPI sapi)
        {
            var aq = FindActive(player, message?.questId);
            if (aq == null || !QuestRegistry.TryGetValue(aq.questId, out var quest)) return;
            if (quest.HasStages && aq.currentStageIndex < quest.stages.Count - 1)
            {
                if (aq.IsCurrentStageCompletable(player, quest)) AdvanceStage(player, aq, quest, sapi);
                return;
            }
            if (!aq.IsCompletable(player))
            {
                player.SendIngameError("questnotcompletable", Lang.Get("brinevan:quest-not-completable"));
                return;
            }
            FinishQuest(player, aq, quest, message, sapi);
        }

        /// <summary>Completes the player's active quest whatever its objectives say (admin, bounties, encounters).</summary>
        public bool ForceCompleteQuestInternal(IServerPlayer player, QuestCompletedMessage message, ICoreServerAPI sapi)
        {
            var aq = FindActive(player, message?.questId);
            if (aq == null || !QuestRegistry.TryGetValue(aq.questId, out var quest)) return false;
            if (quest.HasStages) aq.currentStageIndex = quest.stages.Count - 1;
            FinishQuest(player, aq, quest, message, sapi);
            return true;
        }

        private ActiveQuest FindActive(IServerPlayer player, string questId)
        {
            if (player == null || questId == null) return null;
            return GetPlayerQuests(player.PlayerUID).FirstOrDefault(a => string.Equals(a.questId, questId, StringComparison.OrdinalIgnoreCase));
        }

        private void AdvanceStage(IServerPlayer player, ActiveQuest aq, Quest quest, ICoreServerAPI sapi)
        {
            var stage = quest.stages[aq.currentStageIndex];
            RunActions(sapi, player, new QuestCompletedMessage { questId = quest.id, questGiverId = aq.questGiverId }, stage?.onStageCompleteActions);
            aq.currentStageIndex++;
            aq.ResetTrackers();
            aq.EnsureInitialized(player);
            RandomKillQuestUtils.AssignSlots(player, quest.GetActionObjectives(aq.currentStageIndex), sapi.World.Rand);
            SavePlayerQuests(player.PlayerUID, GetPlayerQuests(player.PlayerUID));
            player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("brinevan:quest-stage-completed", LocalizationUtils.GetSafe(quest.id + "-title"), aq.currentStageIndex), EnumChatType.Notification);
            QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
        }

        private void FinishQuest(IServerPlayer player, ActiveQuest aq, Quest quest, QuestCompletedMessage message, ICoreServerAPI sapi)
        {
            if (!questApi.RunBeforeComplete(player, quest)) return;
            var list = GetPlayerQuests(player.PlayerUID);
            list.Remove(aq);
            SavePlayerQuests(player.PlayerUID, list);

            var stage = ActiveQuest.CurrentObjectives(quest, aq.currentStageIndex);
            foreach (var gather in stage.gatherObjectives ?? new List<Objective>()) TakeItems(player, gather);

            message ??= new QuestCompletedMessage { questId = quest.id };
            if (message.questGiverId == 0) message.questGiverId = aq.questGiverId;
            if (quest.HasStages) RunActions(sapi, player, message, quest.stages[quest.stages.Count - 1]?.onStageCompleteActions);
            GiveItemRewards(player, quest, sapi);
            RunActions(sapi, player, message, quest.actionRewards);
            MarkCompleted(player, quest);

            string title = LocalizationUtils.GetSafe(quest.id + "-title");
            player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("brinevan:quest-completed", title), EnumChatType.Notification);
            if (quest.notifyOnComplete && CoreConfig.broadcastQuestCompletion)
                sapi.SendMessageToGroup(GlobalConstants.GeneralChatGroup, Lang.Get("brinevan:quest-completed-broadcast", player.PlayerName, title), EnumChatType.Notification);
            questApi.RunAfterComplete(player, quest);
            Services.QuestEvents.Publish(Events.QuestEventNames.QuestCompleted, new Events.QuestEvent { QuestId = quest.id, PlayerUid = player.PlayerUID, PlayerName = player.PlayerName });
            sapi.ModLoader.GetModSystem<SeasonPassSystem>()?.GrantXpFromQuest(player);
            sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>()?.Events?.OnQuestComplete(player, quest.id);
            QuestLog.Info("quests/quest-events", "[QuestSystem] {0} completed {1}", player.PlayerName, quest.id);
            SendQuestUpdate(player);
        }

        /// <summary>Sends the player's active quests; with none left (which the update util skips) an empty silent update, so the client drops the last one.</summary>
        private void SendQuestUpdate(IServerPlayer player)
        {
            QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
            if (GetPlayerQuests(player.PlayerUID).Count == 0)
                sapi.Network.GetChannel("brinevan").SendPacket(new QuestInfoMessage { questGiverId = -1, silentUpdate = true, activeQuests = new List<ActiveQuestDto>() }, player);
        }

        private static void TakeItems(IServerPlayer player, Objective gather)
        {
            int left = gather.demand;
            foreach (var inventory in player.InventoryManager.Inventories.Values)
            {
                if (inventory == null) continue;
                foreach (var slot in inventory)
                {
                    if (left <= 0) return;
                    var code = slot?.Itemstack?.Collectible?.Code?.ToString();
                    if (code == null || !ActiveQuest.CodeMatches(gather, code)) continue;
                    var taken = slot.TakeOut(Math.Min(left, slot.StackSize));
                    left -= taken?.StackSize ?? 0;
                    slot.MarkDirty();
                }
            }
        }

        private static void GiveItemRewards(IServerPlayer player, Quest quest, ICoreServerAPI sapi)
        {
            foreach (var reward in quest.itemRewards ?? new List<ItemReward>())
            {
                var collectible = sapi.World.GetCollectible(new AssetLocation(reward.itemCode));
                if (collectible == null)
                {
                    QuestLog.Warning("quests/quest-events", "[QuestSystem] Reward item {0} of quest {1} is unknown.", reward.itemCode, quest.id);
                    continue;
                }
                var stack = new ItemStack(collectible, Math.Max(1, reward.amount));
                if (!player.Entity.TryGiveItemStack(stack)) sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            }
        }

        /// <summary>Runs each registered action with its args; an unknown id is logged and skipped.</summary>
        public void RunActions(ICoreServerAPI sapi, IServerPlayer player, QuestMessage message, IEnumerable<ActionWithArgs> actions)
        {
            if (actions == null) return;
            foreach (var action in actions)
            {
                if (action?.id == null) continue;
                if (!ActionRegistry.TryGetValue(action.id, out var impl))
                {
                    QuestLog.Warning("quests/quest-events", "[QuestSystem] Unknown quest action '{0}' in quest {1}.", action.id, message?.questId);
                    continue;
                }
                try { impl.Execute(sapi, message, player, action.args ?? new string[0]); }
                catch (Exception ex) { QuestLog.Error("quests/quest-events", "[QuestSystem] Action '{0}' failed: {1}", action.id, ex); }
            }
        }

        /// <summary>Drops an active quest (admin "forgive") and the player attributes its actions recorded; returns true if one was removed.</summary>
        public bool AbandonQuest(IServerPlayer player, string questId)
        {
            var aq = FindActive(player, questId);
            if (aq == null) return false;
            var list = GetPlayerQuests(player.PlayerUID);
            list.Remove(aq);
            SavePlayerQuests(player.PlayerUID, list);
            QuestAttributeTracker.RemoveForQuest(player, aq.questId);
            SendQuestUpdate(player);
            return true;
        }

        /// <summary>Removes quest ids from the player's completed list; "all" removes every one.</summary>
        public int ForgetCompleted(IServerPlayer player, string questId)
        {
            var attrs = player.Entity.WatchedAttributes;
            var done = (attrs.GetStringArray(QuestGiverConstants.PlayerCompletedQuestsKey, new string[0]) ?? new string[0]).ToList();
            int before = done.Count;
            done.RemoveAll(id => questId == "all" || string.Equals(NormalizeQuestId(id), NormalizeQuestId(questId)));
            attrs.SetStringArray(QuestGiverConstants.PlayerCompletedQuestsKey, done.ToArray());
            attrs.MarkPathDirty(QuestGiverConstants.PlayerCompletedQuestsKey);
            if (questId == "all") foreach (var q in QuestRegistry.Keys) attrs.RemoveAttribute(QuestGiverConstants.LastAcceptedKey(q));
            else attrs.RemoveAttribute(QuestGiverConstants.LastAcceptedKey(questId));
            return before - done.Count;
        }

        // ------------------------------------------------------------------ objective events

        private void OnEntityDeath(Entity entity, DamageSource damageSource)
        {
            var killer = (damageSource?.GetCauseEntity() ?? damageSource?.SourceEntity) as EntityPlayer;
            if (killer?.Player is not IServerPlayer player || entity?.Code == null) return;
            VsQuest.Systems.Management.DeathHandler.HandleEntityDeath(sapi, GetPlayerQuests(player.PlayerUID), killer, entity);
            string code = entity.Code.ToString();
            bool changed = false;
            foreach (var aq in GetPlayerQuests(player.PlayerUID)) changed |= aq.OnEntityKilled(code, player);
            if (changed) AfterProgress(player); else FireCompletedObjectives(player);
        }

        private void OnBlockEvent(IServerPlayer player, BlockSelection sel, Func<ActiveQuest, string, bool> count, string code = null)
        {
            if (player == null) return;
            code ??= sel?.Position != null ? sapi.World.BlockAccessor.GetBlock(sel.Position)?.Code?.ToString() : null;
            if (code == null) return;
            bool changed = false;
            foreach (var aq in GetPlayerQuests(player.PlayerUID)) changed |= count(aq, code);
            if (changed) AfterProgress(player); else FireCompletedObjectives(player);
        }

        /// <summary>A crafted or smelted stack counts its size against the craftitem / smeltitem objectives in force.</summary>
        private void OnItemMade<T>(IServerPlayer player, ItemStack stack) where T : ActionObjectiveBase
        {
            string code = stack?.Collectible?.Code?.ToString();
            if (player == null || code == null) return;
            bool changed = false;
            foreach (var aq in GetPlayerQuests(player.PlayerUID)) changed |= aq.OnActionObjectiveEvent<T>(code, stack.StackSize, player);
            if (changed) AfterProgress(player);
        }

        /// <summary>A block interaction that the block itself reports (e.g. a relightable block lit): marks the spot and counts the interact objectives for that block's code.</summary>
        public void NotifyBlockUsed(IServerPlayer player, BlockSelection sel, string blockCode)
        {
            if (sel?.Position != null) QuestInteractAtUtil.MarkInteraction(player, sel.Position.X, sel.Position.Y, sel.Position.Z);
            OnBlockEvent(player, sel, (aq, code) => aq.OnBlockUsed(code, player), blockCode);
        }

        private void AfterProgress(IServerPlayer player)
        {
            SavePlayerQuests(player.PlayerUID, GetPlayerQuests(player.PlayerUID));
            QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
            FireCompletedObjectives(player);
        }

        /// <summary>Fires the completion (onCompleteActions, once) of each objective in force that fires its own completion and is met now.</summary>
        private void FireCompletedObjectives(IServerPlayer player)
        {
            foreach (var aq in GetPlayerQuests(player.PlayerUID).ToList())
            {
                if (aq?.questId == null || !QuestRegistry.TryGetValue(aq.questId, out var quest)) continue;
                foreach (var objective in quest.GetActionObjectives(aq.currentStageIndex) ?? new List<ActionWithArgs>())
                {
                    if (objective?.id == null || !ActionObjectiveRegistry.TryGetValue(objective.id, out var impl) || !impl.FiresOwnCompletion) continue;
                    if (impl.IsCompletable(player, objective.args ?? new string[0]))
                        QuestActionObjectiveCompletionUtil.TryFireOnComplete(sapi, player, aq, objective, objective.objectiveId, true);
                }
            }
        }

        // ------------------------------------------------------------------ client side

        public void OnQuestInfoMessage(QuestInfoMessage message, ICoreClientAPI capi)
        {
            ClientState.Apply(message);
            if (message == null || message.silentUpdate) return;
            var lines = new List<string>();
            foreach (var id in message.availableQuestIds) lines.Add(Lang.Get("brinevan:quest-offered", LocalizationUtils.GetSafe(id + "-title"), id));
            foreach (var aq in message.activeQuests) lines.Add(Lang.Get("brinevan:quest-active", LocalizationUtils.GetSafe(aq.questId + "-title"), aq.progressText));
            if (lines.Count == 0) lines.Add(Lang.Get("brinevan:quest-none-offered"));
            foreach (var line in lines) capi.ShowChatMessage(line);
            foreach (var open in capi.Gui.OpenedGuis.OfType<QuestSelectGui>().ToList()) open.TryClose();
            new QuestSelectGui(capi, message).TryOpen();
        }

        // ------------------------------------------------------------------ playtime

        private class PlaytimeData
        {
            public Dictionary<string, long> playtimeMs { get; set; } = new();
            public Dictionary<string, long> firstJoinMs { get; set; } = new();
            public Dictionary<string, long> lastOnlineMs { get; set; } = new();
            public Dictionary<string, List<string>> loginDays { get; set; } = new();
            public Dictionary<string, List<long[]>> sessions { get; set; } = new();
        }

        private readonly Dictionary<string, long> sessionStartMs = new Dictionary<string, long>();

        private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private void LoadPlaytime()
        {
            var data = sapi?.WorldManager?.SaveGame?.GetData(PlaytimeSaveKey);
            if (data == null) return;
            try { playtime = JsonConvert.DeserializeObject<PlaytimeData>(Encoding.UTF8.GetString(data)) ?? new PlaytimeData(); }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[QuestSystem] Playtime data could not be read: {0}", ex); }
        }

        private void SavePlaytime()
        {
            foreach (var uid in sessionStartMs.Keys.ToList()) CloseSession(uid, true);
            sapi?.WorldManager?.SaveGame?.StoreData(PlaytimeSaveKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(playtime)));
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            string uid = player.PlayerUID;
            if (!playtime.firstJoinMs.ContainsKey(uid)) playtime.firstJoinMs[uid] = NowMs;
            sessionStartMs[uid] = NowMs;
            if (!playtime.loginDays.TryGetValue(uid, out var days)) playtime.loginDays[uid] = days = new List<string>();
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (!days.Contains(today)) days.Add(today);
            GetPlayerQuests(uid);
            // The client learns its saved active quests as it joins.
            QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
        }

        private void OnPlayerLeave(IServerPlayer player)
        {
            CloseSession(player.PlayerUID, false);
            if (playerQuests.TryGetValue(player.PlayerUID, out var list)) SavePlayerQuests(player.PlayerUID, list);
        }

        private void CloseSession(string uid, bool reopen)
        {
            if (!sessionStartMs.TryGetValue(uid, out long start)) return;
            long now = NowMs;
            playtime.playtimeMs[uid] = playtime.playtimeMs.GetValueOrDefault(uid) + (now - start);
            playtime.lastOnlineMs[uid] = now;
            if (!playtime.sessions.TryGetValue(uid, out var sessions)) playtime.sessions[uid] = sessions = new List<long[]>();
            sessions.Add(new[] { start, now });
            if (reopen) sessionStartMs[uid] = now; else sessionStartMs.Remove(uid);
        }

        private long CurrentPlaytimeMs(string uid)
            => playtime.playtimeMs.GetValueOrDefault(uid) + (sessionStartMs.TryGetValue(uid, out long start) ? NowMs - start : 0);

        public float GetPlaytimeHours(string playerUid) => playerUid == null ? 0 : CurrentPlaytimeMs(playerUid) / 3600000f;

        private ArcanumLib.Common.PlaytimeCooldownManager cooldownManager;
        /// <summary>Per-player cooldowns, combat timer and playtime gates (runes use it).</summary>
        public ArcanumLib.Common.PlaytimeCooldownManager CooldownManager => cooldownManager ??= new ArcanumLib.Common.PlaytimeCooldownManager(GetPlaytimeHours);

        public Dictionary<string, float> GetAllPlaytimeHours()
            => playtime.playtimeMs.Keys.Union(sessionStartMs.Keys).ToDictionary(uid => uid, GetPlaytimeHours);

        /// <summary>Hours played by each player since the given unix time (ms), from the recorded sessions.</summary>
        public Dictionary<string, float> GetPlaytimeHoursSince(long sinceMs)
        {
            var result = new Dictionary<string, float>();
            foreach (var uid in playtime.sessions.Keys.Union(sessionStartMs.Keys))
            {
                long ms = 0;
                foreach (var s in playtime.sessions.GetValueOrDefault(uid) ?? new List<long[]>()) ms += Math.Max(0, s[1] - Math.Max(s[0], sinceMs));
                if (sessionStartMs.TryGetValue(uid, out long start)) ms += Math.Max(0, NowMs - Math.Max(start, sinceMs));
                result[uid] = ms / 3600000f;
            }
            return result;
        }

        public void SetPlaytimeMs(string playerUid, long ms)
        {
            if (playerUid == null) return;
            playtime.playtimeMs[playerUid] = Math.Max(0, ms);
            if (sessionStartMs.ContainsKey(playerUid)) sessionStartMs[playerUid] = NowMs;
        }

        /// <summary>Raises each listed player's playtime to the imported value (never lowers it); returns how many changed.</summary>
        public int ImportPlaytime(Dictionary<string, long> playtimeMsByUid)
        {
            int changed = 0;
            foreach (var kv in playtimeMsByUid ?? new Dictionary<string, long>())
            {
                if (kv.Value > playtime.playtimeMs.GetValueOrDefault(kv.Key)) { playtime.playtimeMs[kv.Key] = kv.Value; changed++; }
            }
            return changed;
        }

        public void SetFirstJoinMs(string playerUid, long unixMs) { if (playerUid != null) playtime.firstJoinMs[playerUid] = unixMs; }
        /// <summary>The player's first join (unix ms), null when none is known.</summary>
        public long? GetFirstJoinMs(string playerUid) => playerUid != null && playtime.firstJoinMs.TryGetValue(playerUid, out long ms) ? ms : null;
        public long? GetLastOnlineMs(string playerUid)
            => playerUid == null ? null : sessionStartMs.ContainsKey(playerUid) ? NowMs : playtime.lastOnlineMs.TryGetValue(playerUid, out long ms) ? ms : null;

        /// <summary>Consecutive days, ending today or yesterday, on which the player logged in.</summary>
        public int GetLoginStreak(string playerUid)
        {
            if (playerUid == null || !playtime.loginDays.TryGetValue(playerUid, out var days) || days.Count == 0) return 0;
            var set = new HashSet<string>(days);
            var day = DateTime.UtcNow.Date;
            if (!set.Contains(day.ToString("yyyy-MM-dd"))) day = day.AddDays(-1);
            int streak = 0;
            while (set.Contains(day.ToString("yyyy-MM-dd"))) { streak++; day = day.AddDays(-1); }
            return streak;
        }

        public override void Dispose()
        {
            QuestSystemCache.Clear();
            foreach (var m in modules.Values.ToList()) m.Stop();
            modules.Clear();
            dbSyncService?.Dispose();
            dbClient?.Dispose();
            dialogueVariables?.Dispose();
        }
    }
}
