/*
 * Keeps each player's rune progress in a tree under the player's watched attributes: unlocked
 * runes with level and currency, one equipped core, up to five equipped shards and a saved shard
 * layout per core. It turns the equipped loadout into entity stat bonuses, auras and resolved
 * active abilities. Rune definitions are read from every loaded mod at startup into one
 * case-insensitive registry that all later lookups use. Most server methods read state with
 * GetPlayerState, change it, write it back with SetPlayerState, then recalculate stats, refresh
 * auras, invalidate the ability build cache and push a sync message. The client only sends equip,
 * unequip and case-open requests and mirrors the synced state, while equip changes are gated by
 * playtime slot unlocks and an equip/combat cooldown from the quest system's cooldown manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Constants;
using VsQuest.Harmony.Items;
using ArcanumLib.Assets;
using ArcanumLib.Common;
using ArcanumLib.Gui.Icons;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Achievements;

namespace VsQuest
{
    /// <summary>
    /// Loads on both sides because ShouldLoad returns true for either. The server half owns
    /// persistence and every rule check. The client half keeps a mirrored RuneState and offers
    /// request methods and events for the GUI. The registry is filled on both sides, so client
    /// previews resolve against the same definitions.
    /// </summary>
    public class RuneSystem : ModSystem
    {
        /// <summary>
        /// Serves three roles: the network channel name on both sides, the watched-attribute tree
        /// key for persisted rune state, and the source name passed to entity Stats.Set and
        /// Stats.Remove. Changing it would leave existing saves unread.
        /// </summary>
        private const string StorageKey = "vsquest:runes";
        /// <summary>
        /// Prefix for the flat per-stat float attributes that RecalculateStats writes at the top
        /// level of the player's watched attributes. For example, stat "maxhealthflat" becomes
        /// "vsquest:rune-bonus-maxhealthflat". The same prefix is how stale bonus keys are found
        /// and removed.
        /// </summary>
        private const string BonusKeyPrefix = "vsquest:rune-bonus-";

        /// <summary>
        /// Number of shard slots, indexed 0 to 4; the core uses slot index -1. Persistence, sync
        /// and stat loops iterate exactly this many entries, and fixed slot counts from definitions
        /// are clamped to it.
        /// </summary>
        public const int MaxShardSlots = 5;

        // --- Rune tracker events ---

        private void FireRuneUnlocked(IServerPlayer player, RuneDef def)
        {
            // The Extra string lets trackers filter by attunement and type, for example
            // "fire:core".
            if (player == null || def == null || achievementSystem == null) return;
            achievementSystem.FireEvent(player, new VsQuest.Achievements.TrackerEvent
            {
                Type = "rune",
                Code = def.Id,
                Extra = FormatRuneExtra(def)
            });
        }

        /// <summary>
        /// Called only after a level was added to a rune the player already owned. In this class a
        /// first acquisition goes through FireRuneUnlocked instead, so one gain never produces both
        /// events.
        /// </summary>
        private void FireRuneLeveled(IServerPlayer player, RuneDef def, int newLevel)
        {
            if (player == null || def == null || achievementSystem == null) return;
            // Code is the runeId; Quantity is 1-step delta.
            // The event fires on every level-up; trackers filter by predicate.
            achievementSystem.FireEvent(player, new VsQuest.Achievements.TrackerEvent
            {
                Type = "runelevel",
                Code = def.Id,
                Extra = FormatRuneExtra(def),
                Quantity = 1
            });
        }

        /// <summary>
        /// Builds a lower-cased "attunement:type" string, with blanks defaulting to neutral and
        /// shard. Attunement "Frost" with Type "Core" yields "frost:core"; a def with neither set
        /// yields "neutral:shard".
        /// </summary>
        private static string FormatRuneExtra(RuneDef def)
        {
            string att = string.IsNullOrWhiteSpace(def.Attunement) ? "neutral" : def.Attunement.ToLowerInvariant();
            string typ = string.IsNullOrWhiteSpace(def.Type) ? "shard" : def.Type.ToLowerInvariant();
            return att + ":" + typ;
        }

        /// <summary>
        /// All rune definitions keyed by Id, ignoring case, so "Ember_Core" and "ember_core" are
        /// one entry. A later registration with the same id replaces the earlier one. It is filled
        /// only during asset loading, on both sides.
        /// </summary>
        private readonly Dictionary<string, RuneDef> _registry = new(StringComparer.OrdinalIgnoreCase);

        // Server references
        private ICoreServerAPI sapi;
        /// <summary>
        /// Set only in StartClientSide, so it stays null on the server side.
        /// </summary>
        private ICoreClientAPI capi;
        /// <summary>
        /// Each side sets only its own channel and the other stays null. That makes the request
        /// methods no-ops on the server and SyncToClient a no-op on the client.
        /// </summary>
        private IServerNetworkChannel serverCh;
        private IClientNetworkChannel clientCh;
        /// <summary>
        /// Looks the quest system up on every call instead of caching it. On the client sapi is
        /// null, so this returns null. Callers treat a null manager as no cooldown and no playtime
        /// gate.
        /// </summary>
        private ArcanumLib.Common.PlaytimeCooldownManager GetCooldownManager()
        {
            var qs = ((ICoreAPI)sapi)?.ModLoader.GetModSystem<QuestSystem>(true);
            return qs?.CooldownManager;
        }
        /// <summary>
        /// Null when no achievement mod system was found at server start; both tracker event
        /// helpers then return without doing anything.
        /// </summary>
        private AchievementSystem achievementSystem;

        // Client-side cache
        private RuneState _clientState;
        /// <summary>
        /// Seconds of equip cooldown reported by the last sync. It pairs with _clientSyncMs, the
        /// client's elapsed-milliseconds clock at that moment, so the GUI can count down between
        /// syncs.
        /// </summary>
        private int _clientEquipCooldownRemaining = 0;
        private long _clientSyncMs = 0;

        // Config
        private RunesConfig _config;
        /// <summary>
        /// Until SetConfig is called, every gate that reads _config passes. That means no equip
        /// cooldown, no combat check, all slots unlocked, a zero cooldown report and no boss-kill
        /// currency.
        /// </summary>
        public void SetConfig(RunesConfig cfg) => _config = cfg;

        public override bool ShouldLoad(EnumAppSide side) => true;

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            // The message types must be registered in the same list and order as in
            // StartClientSide. Keep both in step when adding a message. The server sets handlers
            // only for the two request messages.
            serverCh = sapi.Network
                .RegisterChannel(StorageKey)
                .RegisterMessageType<RuneSyncMessage>()
                .RegisterMessageType<RuneEquipMessage>()
                .RegisterMessageType<RuneCaseOpenMessage>()
                .RegisterMessageType<RuneCaseResult>()
                .RegisterMessageType<ShowRuneAwakeningGuiMessage>()
                .SetMessageHandler<RuneEquipMessage>(OnEquipRequest)
                .SetMessageHandler<RuneCaseOpenMessage>(OnCaseOpenRequest);

            // Join only cleans and syncs state. Applying stats and auras waits until the player is
            // playing and is repeated on each respawn.
            sapi.Event.PlayerJoin += OnPlayerJoin;
            sapi.Event.PlayerNowPlaying += OnEntityReady;
            sapi.Event.PlayerRespawn += OnEntityReady;
        }

        /// <summary>Drops equipped runes the player no longer owns and syncs state to the client.</summary>
        private void OnPlayerJoin(IServerPlayer player)
        {
            // A player without rune data gets an empty RuneState here.
            var state = GetPlayerState(player);

            // If auto-unequip cleared a core that isn't owned, persist + tell the client.
            if (UnequipNotOwned(state))
                SetPlayerState(player, state);

            // Sent even when nothing changed, so a freshly joined client has a ClientState before
            // the rune GUI needs it.
            SyncToClient(player, state);
        }

        /// <summary>Ensures stats and auras are active once the player entity is in the world.</summary>
        private void OnEntityReady(IServerPlayer player)
        {
            // Rebuilds bonuses from the saved loadout against the current definitions, so a
            // changed rune definition takes effect on the next login or respawn.
            var state = GetPlayerState(player);
            RecalculateStats(player, state);
            RefreshAuras(player);
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            this.capi = capi;
            ImageIconCache.Init(capi);
            // The client handles sync, case results and the awakening trigger; the last one simply
            // opens RuneAwakeningMenuGui.
            clientCh = capi.Network
                .RegisterChannel(StorageKey)
                .RegisterMessageType<RuneSyncMessage>()
                .RegisterMessageType<RuneEquipMessage>()
                .RegisterMessageType<RuneCaseOpenMessage>()
                .RegisterMessageType<RuneCaseResult>()
                .RegisterMessageType<ShowRuneAwakeningGuiMessage>()
                .SetMessageHandler<RuneSyncMessage>(OnClientSync)
                .SetMessageHandler<RuneCaseResult>(OnCaseResult)
                .SetMessageHandler<ShowRuneAwakeningGuiMessage>((msg) =>
                {
                    VsQuest.Gui.Runes.RuneAwakeningMenuGui.Show(capi);
                });
        }

        /// <summary>Client GUI calls this to request equipping a rune.</summary>
        public void RequestEquipRune(string runeId, int slotIndex)
        {
            // Fire-and-forget. A refused equip is answered with a full resync and a successful one
            // with the sync EquipRune sends, so the GUI should wait for ClientStateUpdated rather
            // than assume success.
            clientCh?.SendPacket(new RuneEquipMessage { RuneId = runeId, SlotIndex = slotIndex });
        }

        /// <summary>Client GUI calls this to request unequipping a slot.</summary>
        public void RequestUnequipRune(int slotIndex)
        {
            // Slot -99 tells OnEquipRequest to read RuneId as the slot to clear. Slot -1 clears
            // the core and 0 to 4 clear shards.
            clientCh?.SendPacket(new RuneEquipMessage { RuneId = slotIndex.ToString(), SlotIndex = -99 }); // -99 = unequip sentinel
        }

        // --- Asset loading ---

        public override void AssetsLoaded(ICoreAPI api)
        {
            // Runs on client and server alike, so both sides resolve the same registry.
            base.AssetsLoaded(api);
            LoadDefinitions(api);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);
            // Core icons are registered only on the client, after all assets are loaded, from the
            // already-filled registry.
            if (api.IsClient()) RuneCoreIconRenderer.RegisterCoreIcons(_registry);
        }

        /// <summary>
        /// Gathers definitions from every loaded mod from four places, in order: each wrapper file
        /// under config/runes through the asset loader, the single config/runes.json asset, and
        /// then the same two locations read straight from the mod's SourcePath. RegisterWrapper
        /// overwrites by id, so a rune found in several places keeps the last version read. A later
        /// mod in ModLoader.Mods can replace an earlier mod's rune with the same id.
        /// </summary>
        private void LoadDefinitions(ICoreAPI api)
        {
            foreach (var mod in api.ModLoader.Mods)
            {
                if (mod?.Info == null) continue;
                // There is one try per mod. An exception in any source aborts that mod's remaining
                // sources but keeps what it already registered, and the loop moves on to the next
                // mod.
                try
                {
                    // Load all per-rune JSON files from assets/{modid}/config/runes/*.json
                    // Each file holds a wrapper with a "runes" list.
                    foreach (var asset in ModAssetLoader.LoadAll<RuneDefinitionWrapper>(api, "config/runes", mod.Info.ModID))
                    {
                        if (asset.Value?.Runes == null) continue;
                        RegisterWrapper(asset.Value, mod.Info.ModID);
                    }

                    // Single-file config/runes.json is still loaded.
                    var asset_ = api.Assets.TryGet(new AssetLocation(mod.Info.ModID + ":config/runes.json"), loadAsset: true);
                    // TryGet returns null when the mod has no runes.json, and this step is
                    // skipped.
                    if (asset_ != null)
                    {
                        var wrapper = asset_.ToObject<RuneDefinitionWrapper>();
                        if (wrapper?.Runes != null) RegisterWrapper(wrapper, mod.Info.ModID);
                    }

                    // Fallback: read the rune files straight from the mod's source path.
                    // On failure we log and continue. The mod just won't contribute runes.
                    if (!string.IsNullOrWhiteSpace(mod.SourcePath))
                    {
                        // Reads with plain file IO and the game's JsonObject parser instead of the
                        // asset system. Runes also found through the assets above are registered
                        // again under the same id, and the version read last is kept.
                        var runesDir = System.IO.Path.Combine(mod.SourcePath, "config", "runes");
                        if (System.IO.Directory.Exists(runesDir))
                        {
                            foreach (var file in System.IO.Directory.EnumerateFiles(runesDir, "*.json"))
                            {
                                var text = System.IO.File.ReadAllText(file);
                                var json = Vintagestory.API.Datastructures.JsonObject.FromJson(text);
                                var wrapper = json.AsObject<RuneDefinitionWrapper>();
                                if (wrapper?.Runes != null) RegisterWrapper(wrapper, mod.Info.ModID);
                            }
                        }

                        var srcRunesFile = System.IO.Path.Combine(mod.SourcePath, "config", "runes.json");
                        if (System.IO.File.Exists(srcRunesFile))
                        {
                            var text = System.IO.File.ReadAllText(srcRunesFile);
                            var json = Vintagestory.API.Datastructures.JsonObject.FromJson(text);
                            var wrapper = json.AsObject<RuneDefinitionWrapper>();
                            if (wrapper?.Runes != null) RegisterWrapper(wrapper, mod.Info.ModID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the stack trace.
                    QuestLog.Warning("system/errors", "[RuneSystem] Failed to load runes from mod '{0}': {1}", mod.Info.ModID, ex.Message);
                }
            }
            // Nothing is logged when no mod provided runes.
            if (_registry.Count > 0)
                QuestLog.Important("system/loading","[RuneSystem] Loaded {0} rune definition(s)", _registry.Count);

            // Validation needs the server's AbilitySystem, so it is skipped while sapi is null,
            // which is the case on the client.
            if (sapi != null)
                ValidateDefinitions();
        }

        /// <summary>
        /// Skips null entries and entries with a blank Id. Every other entry is stored under its Id
        /// and replaces any earlier definition with the same id, regardless of case.
        /// </summary>
        private void RegisterWrapper(RuneDefinitionWrapper wrapper, string modId)
        {
            foreach (var def in wrapper.Runes)
            {
                if (string.IsNullOrWhiteSpace(def?.Id)) continue;

                QuestLog.Debug("system/loading","[RuneSystem] Loaded rune '{0}' (type={1}) coreParticleColor='{2}' abilities={3} from {4}",
                    def.Id, def.Type, def.ParticleColor ?? "null", def.ActiveAbilities?.Count ?? 0, modId);
                foreach (var ability in def.ActiveAbilities ?? new List<RuneActiveAbilityDef>())
                    QuestLog.Debug("system/loading","[RuneSystem]   Ability '{0}' particleColor='{1}'", ability.Id, ability.ParticleColor ?? "null");

                _registry[def.Id] = def;
            }
        }

        // -------------------------------------------------------------------------
        // Ability validation
        // -------------------------------------------------------------------------

        private void ValidateDefinitions()
        {
            // Only writes warnings; no definition is removed or changed, so runes that fail a
            // check stay registered.
            var abilitySystem = sapi.ModLoader.GetModSystem<AbilitySystem>(true);
            if (abilitySystem == null)
            {
                QuestLog.Warning("system/errors","[RuneSystem] AbilitySystem not available; skipping rune definition validation.");
                return;
            }

            var effectRegistry = abilitySystem.EffectRegistry;
            var conditionRegistry = abilitySystem.ConditionRegistry;
            // Without both registries nothing can be checked, and this exit logs nothing, unlike
            // the missing-system case above.
            if (effectRegistry == null || conditionRegistry == null) return;

            // Ability ids are tracked across all runes, so two different runes that use the same
            // active ability id also produce a warning.
            var seenRuneIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenAbilityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in _registry)
            {
                var rune = kv.Value;
                if (rune == null) continue;

                // --- Duplicate IDs ---
                if (!seenRuneIds.Add(rune.Id))
                    QuestLog.Warning("system/errors","[RuneSystem] Duplicate rune id '{0}'", rune.Id);

                // --- Active abilities ---
                foreach (var ability in rune.ActiveAbilities ?? new List<RuneActiveAbilityDef>())
                {
                    if (ability == null) continue;

                    if (!seenAbilityIds.Add(ability.Id))
                        QuestLog.Warning("system/errors","[RuneSystem] Duplicate active ability id '{0}' in rune '{1}'", ability.Id, rune.Id);

                    // Values of 0 or less are reported here, while ResolveAbilities treats any
                    // such value as unlock level 1.
                    if (ability.UnlockLevel < 1)
                        QuestLog.Warning("system/errors","[RuneSystem] Active ability '{0}' in rune '{1}' has invalid unlock level {2}", ability.Id, rune.Id, ability.UnlockLevel);

                    // An ability either points to a shared AbilityDef by DefId, whose effects and
                    // conditions are then checked, or carries inline Effects. Failing both, it
                    // falls back to an effect type derived from its AbilityType through
                    // RuneAbilityMapper.
                    if (!string.IsNullOrWhiteSpace(ability.DefId))
                    {
                        var abilityDef = abilitySystem.GetDef(ability.DefId);
                        if (abilityDef == null)
                            QuestLog.Warning("system/errors","[RuneSystem] Active ability '{0}' in rune '{1}' references unknown defId '{2}'", ability.Id, rune.Id, ability.DefId);
                        else
                            ValidateAbilityDef(abilityDef, abilitySystem, effectRegistry, conditionRegistry, $"active ability '{ability.Id}' in rune '{rune.Id}'");
                    }
                    else
                    {
                        // Validate inline effects / ability type mapping
                        if (ability.Effects != null && ability.Effects.Count > 0)
                        {
                            foreach (var effect in ability.Effects)
                                ValidateAbilityEffect(effect, abilitySystem, effectRegistry, conditionRegistry, $"active ability '{ability.Id}' in rune '{rune.Id}'");
                        }
                        else
                        {
                            // Only the mapped type's registration is checked. The mapper is given
                            // an empty argument dictionary.
                            var mappedEffect = RuneAbilityMapper.MapEffectType(ability.AbilityType, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                            if (!effectRegistry.Has(mappedEffect))
                                QuestLog.Warning("system/errors","[RuneSystem] Active ability '{0}' in rune '{1}' has unregistered effect type '{2}' (abilityType '{3}')",
                                    ability.Id, rune.Id, mappedEffect, ability.AbilityType);
                        }
                    }
                }

                // --- Passive effects ---
                if (rune.Effects != null)
                {
                    foreach (var eff in rune.Effects)
                    {
                        if (eff == null) continue;
                        // Stats are compared against the public string constants of StatCodes
                        // gathered in the static constructor. An unknown stat is still summed by
                        // AddEffects and stored as a bonus attribute. It only reaches the entity
                        // if it is listed in RuneEntityStatKeys or is the health or oxygen key.
                        if (string.IsNullOrWhiteSpace(eff.Stat))
                            QuestLog.Warning("system/errors","[RuneSystem] Rune '{0}' has an effect with missing stat", rune.Id);
                        else if (!KnownRuneEffectStats.Contains(eff.Stat))
                            QuestLog.Warning("system/errors","[RuneSystem] Rune '{0}' uses unsupported effect stat '{1}'", rune.Id, eff.Stat);
                    }
                }

                // --- Shard compatibility ---
                if (string.Equals(rune.Type, "shard", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(rune.CompatibleCore))
                {
                    // EquipRune only lets such a shard sit under its named core, so the id must
                    // name a registered rune whose Type is core.
                    if (!_registry.TryGetValue(rune.CompatibleCore, out var coreDef))
                        QuestLog.Warning("system/errors","[RuneSystem] Shard '{0}' references unknown compatibleCore '{1}'", rune.Id, rune.CompatibleCore);
                    else if (!string.Equals(coreDef.Type, "core", StringComparison.OrdinalIgnoreCase))
                        QuestLog.Warning("system/errors","[RuneSystem] Shard '{0}' compatibleCore '{1}' is not a core", rune.Id, rune.CompatibleCore);
                }

                // --- Case reward validation ---
                if (rune.Case != null && rune.Case.RewardRuneIds != null)
                {
                    // An empty list is warned about because GetAvailableCaseRewards would then
                    // have nothing to offer.
                    if (rune.Case.RewardRuneIds.Count == 0)
                    {
                        QuestLog.Warning("system/errors", "[RuneSystem] Rune '{0}' has a case with empty rewardRuneIds", rune.Id);
                    }
                    else
                    {
                        // Each reward id must be non-blank, registered and a shard. The one
                        // exception is a case that lists its own rune.
                        foreach (var rewardId in rune.Case.RewardRuneIds)
                        {
                            if (string.IsNullOrWhiteSpace(rewardId))
                            {
                                QuestLog.Warning("system/errors", "[RuneSystem] Rune '{0}' has a blank rewardRuneIds entry", rune.Id);
                                continue;
                            }

                            if (!_registry.TryGetValue(rewardId, out var rewardDef))
                            {
                                QuestLog.Warning("system/errors", "[RuneSystem] Rune '{0}' case references unknown rewardRuneId '{1}'", rune.Id, rewardId);
                            }
                            else if (!string.Equals(rewardDef.Type, "shard", StringComparison.OrdinalIgnoreCase))
                            {
                                // Allow cores to reward themselves (same-core duplicate case)
                                if (!string.Equals(rewardId, rune.Id, StringComparison.OrdinalIgnoreCase))
                                {
                                    QuestLog.Warning("system/errors", "[RuneSystem] Rune '{0}' case reward '{1}' is not a shard (type={2})",
                                        rune.Id, rewardId, rewardDef.Type);
                                }
                            }
                        }
                    }
                }

                // --- Case requires core type ---
                if (rune.Case != null && !string.Equals(rune.Type, "core", StringComparison.OrdinalIgnoreCase))
                {
                    QuestLog.Warning("system/errors", "[RuneSystem] Rune '{0}' has a case but type is '{1}', not 'core'",
                        rune.Id, rune.Type);
                }
            }
        }

        /// <summary>
        /// Checks every effect of a shared AbilityDef, recursing through Then chains, and checks
        /// that each condition type is registered. The context string is carried into every warning
        /// so the offending rune can be found.
        /// </summary>
        private static void ValidateAbilityDef(AbilityDef def, AbilitySystem abilitySystem, AbilityEffectRegistry effectRegistry, AbilityConditionRegistry conditionRegistry, string context)
        {
            if (def == null) return;

            foreach (var effect in def.Effects ?? new List<AbilityEffect>())
            {
                ValidateAbilityEffect(effect, abilitySystem, effectRegistry, conditionRegistry, $"def '{def.Id}' ({context})");
            }

            foreach (var condition in def.Conditions ?? new List<AbilityCondition>())
            {
                if (condition == null) continue;
                if (!conditionRegistry.Has(condition.Type))
                    QuestLog.Warning("system/errors","[RuneSystem] Unregistered condition type '{0}' in def '{1}' ({2})",
                        condition.Type, def.Id, context);
            }
        }

        /// <summary>
        /// Stops descending when the effect type itself is unregistered, so children of an unknown
        /// effect go unchecked. Otherwise it cross-checks an optional string childDefId argument
        /// against AbilitySystem definitions and recurses into every Then effect with the same
        /// context.
        /// </summary>
        private static void ValidateAbilityEffect(AbilityEffect effect, AbilitySystem abilitySystem, AbilityEffectRegistry effectRegistry, AbilityConditionRegistry conditionRegistry, string context)
        {
            if (effect == null) return;

            if (!effectRegistry.Has(effect.Type))
            {
                QuestLog.Warning("system/errors","[RuneSystem] Unregistered effect type '{0}' in {1}", effect.Type, context);
                return;
            }

            // childDefId cross-ref
            if (effect.Args != null && effect.Args.TryGetValue("childDefId", out var cObj) && cObj is string childId && !string.IsNullOrWhiteSpace(childId))
            {
                if (abilitySystem.GetDef(childId) == null)
                    QuestLog.Warning("system/errors","[RuneSystem] Effect in {0} references unknown childDefId '{1}'", context, childId);
            }

            foreach (var thenEffect in effect.Then ?? new List<AbilityEffect>())
                ValidateAbilityEffect(thenEffect, abilitySystem, effectRegistry, conditionRegistry, context);
        }

        // --- Player state (read/write from entity WatchedAttributes) ---

        public RuneState GetPlayerState(IServerPlayer player)
        {
            // Builds a new RuneState on each call; changes to it are not stored until it is passed
            // to SetPlayerState. Tree layout: "core", "shard0" to "shard4", "unlocked/<id>" with
            // "lvl" and "cur", and "savedBuilds/<coreId>" with "shard0" to "shard4".
            var attrs = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            if (attrs == null) return new RuneState();

            // A missing slot key reads back as null, because SetPlayerState removes a key for an
            // empty slot instead of writing a blank value.
            var state = new RuneState
            {
                EquippedCore = attrs.GetString("core"),
                EquippedShards = new string[MaxShardSlots]
            };
            for (int i = 0; i < MaxShardSlots; i++)
                state.EquippedShards[i] = attrs.GetString("shard" + i);

            var unlocked = attrs.GetTreeAttribute("unlocked");
            if (unlocked != null)
            {
                foreach (var id in unlocked.Select(k => k.Key))
                {
                    // An entry without "lvl" reads as level 1, and one without "cur" as zero
                    // currency. SetPlayerState writes both, including level 0 for currency-only
                    // entries made by AddRuneCurrency.
                    var rt = unlocked.GetTreeAttribute(id);
                    if (rt != null)
                        state.Unlocked[id] = new RuneProgress
                        {
                            Level = rt.GetInt("lvl", 1),
                            Currency = rt.GetInt("cur", 0)
                        };
                }
            }

            // Read saved per-core build cache
            var builds = attrs.GetTreeAttribute("savedBuilds");
            // Saved builds are read for every core key present, whether or not that core is still
            // registered or owned.
            if (builds != null)
            {
                foreach (var coreId in builds.Select(k => k.Key))
                {
                    var build = builds.GetTreeAttribute(coreId);
                    if (build != null)
                    {
                        var shards = new string[MaxShardSlots];
                        for (int i = 0; i < MaxShardSlots; i++)
                            shards[i] = build.GetString("shard" + i);
                        state.SavedShardBuilds[coreId] = shards;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Writes the whole state over the existing tree. Blank slots have their keys removed, and
        /// unlocked ids and saved builds missing from the state are deleted. The state passed in
        /// must therefore be complete, normally one from GetPlayerState that was then changed.
        /// </summary>
        public void SetPlayerState(IServerPlayer player, RuneState state)
        {
            var entityAttrs = player.Entity.WatchedAttributes;
            var attrs = entityAttrs.GetOrAddTreeAttribute(StorageKey);

            if (string.IsNullOrWhiteSpace(state.EquippedCore)) attrs.RemoveAttribute("core");
            else attrs.SetString("core", state.EquippedCore);

            // A null or short EquippedShards array is treated as empty slots, so each of the five
            // shard keys is either written or removed.
            int shardLen = state.EquippedShards?.Length ?? 0;
            for (int i = 0; i < MaxShardSlots; i++)
            {
                var shardId = i < shardLen ? state.EquippedShards[i] : null;
                if (string.IsNullOrWhiteSpace(shardId)) attrs.RemoveAttribute("shard" + i);
                else attrs.SetString("shard" + i, shardId);
            }

            var unlocked = attrs.GetOrAddTreeAttribute("unlocked");
            // Keys are copied with ToList before removing, because the tree cannot be changed
            // while it is being enumerated.
            foreach (var existing in unlocked.Select(k => k.Key).ToList())
                if (!state.Unlocked.ContainsKey(existing)) unlocked.RemoveAttribute(existing);
            foreach (var id in state.Unlocked.Keys)
            {
                var rt = unlocked.GetOrAddTreeAttribute(id);
                rt.SetInt("lvl", state.Unlocked[id].Level);
                rt.SetInt("cur", state.Unlocked[id].Currency);
            }

            // Write saved per-core build cache
            var buildsAttrs = attrs.GetOrAddTreeAttribute("savedBuilds");
            foreach (var existing in buildsAttrs.Select(k => k.Key).ToList())
                if (!state.SavedShardBuilds.ContainsKey(existing)) buildsAttrs.RemoveAttribute(existing);
            foreach (var kv in state.SavedShardBuilds)
            {
                var buildTree = buildsAttrs.GetOrAddTreeAttribute(kv.Key);
                int kvLen = kv.Value?.Length ?? 0;
                for (int i = 0; i < MaxShardSlots; i++)
                {
                    var shardId = i < kvLen ? kv.Value[i] : null;
                    if (string.IsNullOrWhiteSpace(shardId)) buildTree.RemoveAttribute("shard" + i);
                    else buildTree.SetString("shard" + i, shardId);
                }
            }

            // Marks the rune tree dirty so the watched attribute change is sent out; without this
            // the new values stay on the server.
            entityAttrs.MarkPathDirty(StorageKey);
        }

        // --- Reset ---

        /// <summary>
        /// Wipes all rune data (unlocks, levels, equips, currency) for a player.
        /// After the call they have no cores or shards, no stat bonuses apply,
        /// and saved builds are erased.
        /// </summary>
        public void ResetPlayerData(IServerPlayer player)
        {
            // This method guards against a player without an entity, while most methods here
            // assume player.Entity exists.
            if (player?.Entity == null) return;

            var entityAttrs = player.Entity.WatchedAttributes;
            // Removing the whole tree clears unlocks, currency, equips and saved builds at once.
            // Afterwards GetPlayerState returns an empty RuneState, which RefreshAuras below
            // depends on.
            entityAttrs.RemoveAttribute(StorageKey);
            entityAttrs.MarkPathDirty(StorageKey);

            // Recalculating from an empty state removes or zeroes every rune bonus attribute,
            // entity stat entry and health or oxygen modifier.
            var emptyState = new RuneState();
            RecalculateStats(player, emptyState);
            RefreshAuras(player);
            // Drops the cached ability build so nothing from the old loadout stays resolved.
            sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
            SyncToClient(player, emptyState);

            QuestLog.Important("players/player-runes", "[RuneSystem] {0} wiped rune data for {1}", player.PlayerName, player.PlayerUID);
        }

        // --- Unlock / equip ---

        /// <summary>Drops any equipped core/shard the player no longer owns, mutating <paramref name="state"/>
        /// in place. Returns true if anything was cleared so the caller can persist + resync the client.</summary>
        private static bool UnequipNotOwned(RuneState state)
        {
            // Only changes the passed state and leaves persistence to the caller, as OnPlayerJoin
            // does. Expects EquippedShards to be non-null. An unowned core clears every shard as
            // well, because EquipRune only allows shards under an equipped core.
            bool changed = false;

            if (!string.IsNullOrWhiteSpace(state.EquippedCore) && !state.Unlocked.IsOwned(state.EquippedCore))
            {
                state.EquippedCore = null;
                for (int i = 0; i < state.EquippedShards.Length; i++) state.Unequip(i);
                changed = true;
            }

            // This pass also runs after a core was dropped; those slots are already empty and are
            // skipped.
            for (int i = 0; i < state.EquippedShards.Length; i++)
            {
                var shard = state.EquippedShards[i];
                if (!string.IsNullOrWhiteSpace(shard) && !state.Unlocked.IsOwned(shard))
                {
                    state.Unequip(i);
                    changed = true;
                }
            }

            return changed;
        }

        public bool UnlockRune(IServerPlayer player, string runeId)
        {
            // Unknown ids are refused before state is read. When state.Unlock reports no change,
            // nothing is saved, synced or fired.
            if (!_registry.TryGetValue(runeId, out var def)) return false;
            var state = GetPlayerState(player);
            if (state.Unlock(runeId))
            {
                SetPlayerState(player, state);
                SyncToClient(player, state);
                QuestLog.Important("players/player-runes", "[RuneSystem] {0} unlocked rune {1}", player.PlayerName, runeId);
                FireRuneUnlocked(player, def);
                return true;
            }
            return false;
        }

        public bool AddRuneLevel(IServerPlayer player, string runeId)
        {
            // RuneState.AddLevel uses the definition to decide whether a level can still be added
            // and unlocks the rune if needed. wasOwned is read before the change so the right
            // tracker event fires: a first acquisition counts as an unlock, a later gain as a
            // level-up.
            if (!_registry.TryGetValue(runeId, out var def)) return false;

            var state = GetPlayerState(player);
            bool wasOwned = state.Unlocked.IsOwned(runeId);
            bool added = state.AddLevel(runeId, def);

            if (added)
            {
                SetPlayerState(player, state);
                SyncToClient(player, state);
                int newLevel = state.GetLevel(runeId);
                QuestLog.Important("players/player-runes", "[RuneSystem] {0} leveled rune {1} to Lv.{2}", player.PlayerName, runeId, newLevel);
                if (wasOwned)
                    FireRuneLeveled(player, def, newLevel);
                else
                    FireRuneUnlocked(player, def); // first time entering the state is unlock, not level
                // Stats, auras and the ability cache are only refreshed when the rune is part of
                // the current loadout. SetPlayerState has already run, which matters because
                // RefreshAuras reads state back from the attributes.
                if (state.IsEquipped(runeId))
                {
                    RecalculateStats(player, state);
                    RefreshAuras(player);
                    sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
                }
            }

            return added;
        }

        /// <summary>Adds a core level (no duplicate conversion). Returns true if the core existed and was a core type.</summary>
        public bool AddCoreLevel(IServerPlayer player, string runeId)
        {
            // Refuses non-core runes, then behaves exactly like AddRuneLevel.
            if (!_registry.TryGetValue(runeId, out var def)) return false;
            if (!string.Equals(def.Type, "core", StringComparison.OrdinalIgnoreCase)) return false;
            return AddRuneLevel(player, runeId);
        }

        /// <summary>Grants rune currency for future case spend. Adds a level-0 entry if the rune isn't tracked yet.</summary>
        public bool AddRuneCurrency(IServerPlayer player, string runeId, int amount)
        {
            // Rejects null players, blank ids and non-positive amounts. Unlike AwardCurrency, it
            // accepts any rune type and does not require ownership.
            if (player == null || string.IsNullOrWhiteSpace(runeId) || amount <= 0) return false;
            if (!_registry.TryGetValue(runeId, out var def))
            {
                QuestLog.Warning("players/player-runes", "[RuneSystem] AddRuneCurrency failed: unknown rune '{0}'", runeId);
                return false;
            }

            var state = GetPlayerState(player);
            // A rune not yet tracked gets a Level 0 entry so it can hold currency. Ownership
            // checks elsewhere use IsOwned, not key presence.
            if (!state.Unlocked.ContainsKey(runeId))
            {
                state.Unlocked[runeId] = new RuneProgress { Level = 0, Currency = 0 };
            }
            // AddCurrency's result is not checked here, so the method returns true whenever the id
            // is known and the amount is positive.
            state.Unlocked.AddCurrency(runeId, amount);
            SetPlayerState(player, state);
            SyncToClient(player, state);
            QuestLog.Important("players/player-runes", "[RuneSystem] {0} received {1} currency for rune {2} (balance {3})",
                player.PlayerName, amount, runeId, state.Unlocked.TryGetValue(runeId, out var p) ? p.Currency : 0);
            if (state.IsEquipped(runeId))
            {
                RecalculateStats(player, state);
                RefreshAuras(player);
                sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
            }
            return true;
        }

        /// <summary>
        /// Handles receiving a copy of a rune. The first copy unlocks it, and later copies go
        /// through RuneState.AddResonance, which uses the definition to decide whether a level is
        /// gained. When AddResonance reports no change, the method only logs and returns false.
        /// </summary>
        public bool ConsumeDuplicate(IServerPlayer player, string runeId)
        {
            if (!_registry.TryGetValue(runeId, out var def)) return false;

            var state = GetPlayerState(player);

            // First unlock takes priority over resonance.
            if (!state.Unlocked.IsOwned(runeId))
            {
                state.Unlock(runeId);
                SetPlayerState(player, state);
                SyncToClient(player, state);
                QuestLog.Important("players/player-runes", "[RuneSystem] {0} unlocked rune {1}", player.PlayerName, runeId);
                FireRuneUnlocked(player, def);
                return true;
            }

            bool resonated = state.AddResonance(runeId, def);
            if (resonated)
            {
                SetPlayerState(player, state);
                SyncToClient(player, state);
                int newLevel = state.GetLevel(runeId);
                QuestLog.Important("players/player-runes", "[RuneSystem] {0} resonated core {1} to Lv.{2}", player.PlayerName, runeId, newLevel);
                FireRuneLeveled(player, def, newLevel);
                return true;
            }

            QuestLog.Important("players/player-runes", "[RuneSystem] {0} duplicate rune {1} - no effect (already max or shard)", player.PlayerName, runeId);
            return false;
        }

        // --- Slot helpers ---

        public bool EquipRune(IServerPlayer player, string runeId, int slotIndex)
        {
            // Global slot-unlock gate (playtime based).
            if (!IsSlotUnlocked(player, slotIndex)) return false;

            // Returns false without saving as soon as any check fails. On success it persists,
            // recalculates stats, syncs, refreshes auras and invalidates the ability build cache,
            // and core changes may also restart the equip cooldown. The type comparisons below are
            // exact, so only a Type of exactly "core" or "shard" enters either branch.
            if (!_registry.TryGetValue(runeId, out var def)) return false;
            var state = GetPlayerState(player);

            // Only runes the player owns can be equipped.
            if (!state.Unlocked.IsOwned(runeId)) return false;

            // Core vs shard routing.
            if (def.Type == "core")
            {
                // Cores go to slot -1 (the dedicated core slot).
                if (slotIndex != -1) return false;
                // Cores with NoEquipCooldown can be swapped freely; others respect cooldown / combat.
                bool currentCoreSkipsCooldown = !string.IsNullOrWhiteSpace(state.EquippedCore)
                    && _registry.TryGetValue(state.EquippedCore, out var currentDef)
                    && (currentDef?.NoEquipCooldown ?? false);
                // The cooldown and combat gate applies only when some core is already equipped and
                // neither the incoming nor the current core has NoEquipCooldown. Equipping into an
                // empty core slot is not gated by cooldown.
                if (!string.IsNullOrWhiteSpace(state.EquippedCore) && !def.NoEquipCooldown && !currentCoreSkipsCooldown)
                {
                    if (!CanChangeRunes(player)) return false;
                }
                // The slot cap uses the core's stored level only, without shard CoreLevelBonus. A
                // level 3 core without fixed slots gets 3/2 + 1 = 2 aspect slots.
                int coreLevel = state.GetLevel(runeId);
                int maxSlots = GetMaxAspectSlotsForDef(def, coreLevel);

                // Save the current core build before switching.
                if (!string.IsNullOrWhiteSpace(state.EquippedCore) && !state.EquippedCore.Equals(runeId, StringComparison.OrdinalIgnoreCase))
                {
                    // Switching cores stores the outgoing core's shard layout under its id and
                    // empties every shard slot, so shards placed under the old core do not carry
                    // over.
                    state.SaveCurrentBuild(state.EquippedCore);
                    for (int i = 0; i < MaxShardSlots; i++)
                        state.Unequip(i);
                }
                else
                {
                    // Same core re-equip: trim aspects beyond the new cap.
                    for (int i = 0; i < MaxShardSlots; i++)
                    {
                        // Reached when re-equipping the same core or when no core was equipped.
                        // Shards in slots at or above the cap are dropped, as are shards whose
                        // CompatibleCore names another core.
                        if (i >= maxSlots)
                        {
                            state.Unequip(i);
                            continue;
                        }

                        var shardId = state.EquippedShards[i];
                        if (string.IsNullOrWhiteSpace(shardId)) continue;
                        if (_registry.TryGetValue(shardId, out var shardDef)
                            && !string.IsNullOrWhiteSpace(shardDef.CompatibleCore)
                            && !shardDef.CompatibleCore.Equals(runeId, StringComparison.OrdinalIgnoreCase))
                        {
                            state.Unequip(i);
                        }
                    }
                }

                // If state.Equip refuses the core, the method returns before anything is saved, so
                // the shard changes above are discarded with this local state.
                bool ok = state.Equip(runeId, def, slotIndex);
                if (!ok) return false;

                // Restore saved aspects for this core if available (capped to slot count).
                var saved = state.GetSavedBuild(runeId);
                // Puts the saved layout for this core back slot by slot, stopping at the cap. A
                // saved shard is skipped if it has no unlock entry, is no longer registered, or is
                // bound to another core.
                if (saved != null)
                {
                    for (int i = 0; i < MaxShardSlots; i++)
                    {
                        if (i >= maxSlots) break;

                        var shardId = saved[i];
                        if (string.IsNullOrWhiteSpace(shardId)) continue;
                        if (!state.Unlocked.ContainsKey(shardId)) continue;
                        if (!_registry.TryGetValue(shardId, out var shardDef)) continue;
                        if (!string.IsNullOrWhiteSpace(shardDef.CompatibleCore)
                            && !shardDef.CompatibleCore.Equals(runeId, StringComparison.OrdinalIgnoreCase))
                            continue;
                        state.Equip(shardId, shardDef, i);
                    }
                }

                // State is persisted before RefreshAuras, which reads it back from the attributes,
                // and before the sync, so the client gets the final layout.
                SetPlayerState(player, state);
                RecalculateStats(player, state);
                // Only the incoming core's NoEquipCooldown decides whether the cooldown restarts.
                if (!def.NoEquipCooldown) RecordEquip(player);
                SyncToClient(player, state);
                RefreshAuras(player);
                sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
                return true;
            }

            // Shard path - require an equipped core.
            if (def.Type == "shard")
            {
                // A shard needs a slot from 0 to 4, an equipped core, the matching core when
                // CompatibleCore is set, and a slot below the equipped core's cap. A level 1 core
                // without fixed slots allows only slot 0.
                if (slotIndex < 0 || slotIndex >= MaxShardSlots) return false;
                if (string.IsNullOrWhiteSpace(state.EquippedCore)) return false;
                if (!string.IsNullOrWhiteSpace(def.CompatibleCore) && !state.EquippedCore.Equals(def.CompatibleCore, StringComparison.OrdinalIgnoreCase))
                    return false;
                int equippedCoreLevel = state.GetLevel(state.EquippedCore);
                int equippedCoreMaxSlots = GetMaxAspectSlotsForDef(_registry.TryGetValue(state.EquippedCore, out var equippedCoreDef) ? equippedCoreDef : null, equippedCoreLevel);
                if (slotIndex >= equippedCoreMaxSlots) return false;
            }

            // Definitions whose Type is neither core nor shard skip both rule blocks and arrive
            // here with the given slot; RuneState.Equip decides whether they fit.
            bool equipped = state.Equip(runeId, def, slotIndex);
            if (!equipped) return false;

            SetPlayerState(player, state);
            RecalculateStats(player, state);
            // No shard equip cooldown: only core swaps go through the equip cooldown.
            SyncToClient(player, state);
            RefreshAuras(player);
            sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
            return true;
        }

        /// <summary>
        /// Clears one slot: -1 for the core, 0 to 4 for shards. Once past the core gate, it saves,
        /// resyncs and returns true whether or not the slot held anything.
        /// </summary>
        public bool UnequipRune(IServerPlayer player, int slotIndex)
        {
            var state = GetPlayerState(player);
            bool isCoreSlot = slotIndex == -1;
            string removedCoreId = isCoreSlot ? state.EquippedCore : null;

            // Core unequip honours NoEquipCooldown on the core; shard unequip is free.
            if (isCoreSlot)
            {
                // A core with NoEquipCooldown can always be removed. Any other core, or an empty
                // core slot, has to pass CanChangeRunes.
                if (!string.IsNullOrWhiteSpace(state.EquippedCore) && _registry.TryGetValue(state.EquippedCore, out var cDef) && (cDef?.NoEquipCooldown ?? false)) { /* bypass */ }
                else if (!CanChangeRunes(player)) return false;
            }

            // Save core build before unequipping so it can be restored later
            if (isCoreSlot && !string.IsNullOrWhiteSpace(state.EquippedCore))
            {
                state.SaveCurrentBuild(state.EquippedCore);
            }

            state.Unequip(slotIndex);
            SetPlayerState(player, state);
            RecalculateStats(player, state);
            if (isCoreSlot)
            {
                // removedCoreId was captured before Unequip, so the cooldown exemption is looked
                // up on the core that was actually removed.
                bool skipped = !string.IsNullOrWhiteSpace(removedCoreId) && _registry.TryGetValue(removedCoreId, out var rDef) && (rDef?.NoEquipCooldown ?? false);
                if (!skipped) RecordEquip(player);
            }
            SyncToClient(player, state);
            RefreshAuras(player);
            sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
            return true;
        }

        /// <summary>Starts or stops rune auras for the given player depending on the equipped runes.</summary>
        private void RefreshAuras(IServerPlayer player)
        {
            // Reads the loadout back from the attributes instead of taking it as a parameter, so
            // callers must save their changes first. Auras are started if the core or any equipped
            // shard contributes one; otherwise any running auras are stopped for this player.
            var abilities = ((ICoreAPI)sapi)?.ModLoader.GetModSystem<RuneAbilitySystem>(true);
            var state = GetPlayerState(player);

            bool hasAuras = false;

            // Core auras
            CheckAuras(state.EquippedCore, ref hasAuras);

            // Shard auras (direct + via modifier)
            foreach (var shardId in state.EquippedShards)
                CheckAuras(shardId, ref hasAuras);

            if (hasAuras) abilities?.StartAuras(player);
            else abilities?.StopAuras(player.PlayerUID);
        }

        /// <summary>
        /// Sets hasAuras when the rune has its own Auras list or, for a shard, an addAura modifier
        /// with an AuraDef. The flag is never reset, so results accumulate across calls.
        /// </summary>
        private void CheckAuras(string runeId, ref bool hasAuras)
        {
            if (string.IsNullOrWhiteSpace(runeId)) return;
            if (!_registry.TryGetValue(runeId, out var def)) return;

            if (def.Auras?.Count > 0) hasAuras = true;

            if (def.Type == "shard" && def.Modifiers != null)
            {
                foreach (var mod in def.Modifiers)
                    if (string.Equals(mod.Type, "addAura", StringComparison.OrdinalIgnoreCase) && mod.AuraDef != null)
                        hasAuras = true;
            }
        }

        // --- Equip cooldown / combat / unlock ---

        /// <summary>Play-time cooldown and combat gate for rune changes.</summary>
        public bool CanChangeRunes(IServerPlayer player)
        {
            // A missing config or cooldown manager lets every change through. Otherwise changes
            // are blocked while the shared "runes" cooldown runs, and also during the combat
            // window if RequireOutOfCombat is set.
            if (_config == null) return true;
            var cdMgr = GetCooldownManager();
            if (cdMgr == null) return true;

            string pid = player.PlayerUID;
            if (cdMgr.IsOnCooldown(pid, "runes", _config.EquipCooldownSeconds)) return false;
            if (_config.RequireOutOfCombat && cdMgr.IsInCombat(pid, _config.CombatCooldownSeconds)) return false;
            return true;
        }

        /// <summary>Checks if a specific slot's playtime requirement has been met.</summary>
        public bool IsSlotUnlocked(IServerPlayer player, int slotIndex)
        {
            if (_config == null || !_config.EnablePlaytimeUnlock) return true;
            var cdMgr = GetCooldownManager();
            if (cdMgr == null) return true;

            // Slot -1 is the core and 0 to 4 map to the five shard settings; any other index needs
            // 0 hours.
            float requiredHours = slotIndex switch
            {
                -1 => _config.CoreUnlockHours,
                0 => _config.Shard1UnlockHours,
                1 => _config.Shard2UnlockHours,
                2 => _config.Shard3UnlockHours,
                3 => _config.Shard4UnlockHours,
                4 => _config.Shard5UnlockHours,
                _ => 0f
            };

            return cdMgr.HasRequiredPlaytime(player.PlayerUID, requiredHours);
        }

        /// <summary>Records the timestamp of the last successful rune equip/unequip.</summary>
        private void RecordEquip(IServerPlayer player)
        {
            // Starts the "runes" cooldown read by CanChangeRunes and GetCooldownRemainingSeconds.
            // Does nothing when no cooldown manager is available.
            GetCooldownManager()?.SetCooldown(player.PlayerUID, "runes");
        }

        /// <summary>Returns the maximum of remaining equip cooldown and remaining combat cooldown.</summary>
        public int GetCooldownRemainingSeconds(IServerPlayer player)
        {
            if (_config == null) return 0;

            var cdMgr = GetCooldownManager();
            if (cdMgr == null) return 0;
            string pid = player.PlayerUID;
            int equipRemaining = cdMgr.GetCooldownRemaining(pid, "runes", _config.EquipCooldownSeconds);
            int combatRemaining = _config.RequireOutOfCombat ? cdMgr.GetCombatRemaining(pid, _config.CombatCooldownSeconds) : 0;
            // For example, 40 seconds of equip cooldown and 12 seconds of combat give 40. Combat
            // counts as 0 when RequireOutOfCombat is off.
            return Math.Max(equipRemaining, combatRemaining);
        }

        /// <summary>Remaining playtime (hours) until a specific slot becomes unlocked.</summary>
        public float GetSlotUnlockHoursRemaining(IServerPlayer player, int slotIndex)
        {
            if (_config == null || !_config.EnablePlaytimeUnlock) return 0f;
            var cdMgr = GetCooldownManager();
            if (cdMgr == null) return 0f;

            // Same slot-to-setting mapping as IsSlotUnlocked; keep both switches in step.
            float requiredHours = slotIndex switch
            {
                -1 => _config.CoreUnlockHours,
                0 => _config.Shard1UnlockHours,
                1 => _config.Shard2UnlockHours,
                2 => _config.Shard3UnlockHours,
                3 => _config.Shard4UnlockHours,
                4 => _config.Shard5UnlockHours,
                _ => 0f
            };

            return cdMgr.GetPlaytimeRemaining(player.PlayerUID, requiredHours);
        }

        // --- Stat recalculation ---

        public void RecalculateStats(IServerPlayer player, RuneState state)
        {
            // Rebuilds all rune bonuses from the given state. Core effects use the shard-boosted
            // core level, shard effects use each shard's own level, and one synergy multiplier
            // scales everything. Results go to bonus attributes, entity stats, max health and max
            // oxygen, and leftovers from earlier runs are removed. Expects EquippedShards to hold
            // at least MaxShardSlots entries.
            var playerAttrs = player.Entity.WatchedAttributes;
            // Summed per stat across every equipped rune, so a stat that several runes touch gets
            // their total.
            var bonuses = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

            // Resolve effective core level (base + shard bonus)
            if (!string.IsNullOrWhiteSpace(state.EquippedCore)
                && _registry.TryGetValue(state.EquippedCore, out var coreDef)
                && state.Unlocked.TryGetValue(state.EquippedCore, out var coreProgress))
            {
                // The core level is raised by every equipped shard's CoreLevelBonus and capped at
                // MaxLevel. Core level 3, two shards giving 1 each, and MaxLevel 4 yield 4, not 5.
                // A core without an unlock entry contributes nothing.
                int coreLevel = coreProgress.Level;
                for (int i = 0; i < MaxShardSlots; i++)
                {
                    var shardId = state.EquippedShards[i];
                    if (!string.IsNullOrWhiteSpace(shardId) && _registry.TryGetValue(shardId, out var shardDef))
                        coreLevel += shardDef.CoreLevelBonus;
                }
                int effectiveCoreLevel = Math.Min(coreDef.MaxLevel, coreLevel);
                AddEffects(coreDef, effectiveCoreLevel, ref bonuses);
            }

            // Resolve shard stats using their own levels
            for (int i = 0; i < MaxShardSlots; i++)
            {
                // Shards use their own level; a shard without an unlock entry adds nothing.
                var shardId = state.EquippedShards[i];
                if (!string.IsNullOrWhiteSpace(shardId)
                    && _registry.TryGetValue(shardId, out var shardDef)
                    && state.Unlocked.TryGetValue(shardId, out var shardProgress))
                {
                    AddEffects(shardDef, shardProgress.Level, ref bonuses);
                }
            }

            // Synergy: full aspect count bonus
            int synergyCount = 0;
            // Synergy applies only when the shards' modifiers together target every active ability
            // of the core. The multiplier then grows with the number of filled shard slots.
            if (!string.IsNullOrWhiteSpace(state.EquippedCore)
                && _registry.TryGetValue(state.EquippedCore, out var synergyCoreDef)
                && state.Unlocked.TryGetValue(state.EquippedCore, out var synergyCoreProgress))
            {
                // Collect unlock/lock targets from shard modifiers
                var unlockTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var lockTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int coreLevelBonusTotal = 0;
                for (int i = 0; i < MaxShardSlots; i++)
                {
                    var shardId = state.EquippedShards[i];
                    if (string.IsNullOrWhiteSpace(shardId)) continue;
                    if (!_registry.TryGetValue(shardId, out var shardDef)) continue;

                    coreLevelBonusTotal += shardDef.CoreLevelBonus;

                    if (shardDef.Modifiers != null)
                        foreach (var mod in shardDef.Modifiers)
                        {
                            if (string.Equals(mod.Type, "unlock", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mod.TargetAbility))
                                unlockTargets.Add(mod.TargetAbility);
                            if (string.Equals(mod.Type, "lock", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mod.TargetAbility))
                                lockTargets.Add(mod.TargetAbility);
                        }
                }
                // Same capped core level as above, recomputed here because the ability slot count
                // depends on it.
                int synergyCoreLevel = Math.Min(synergyCoreDef.MaxLevel, synergyCoreProgress.Level + coreLevelBonusTotal);
                int maxSynergySlots = GetMaxAbilitySlotsForDef(synergyCoreDef, synergyCoreLevel);
                HashSet<string> activeAbilityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (synergyCoreDef.ActiveAbilities != null)
                {
                    int activeCount = 0;
                    foreach (var ability in synergyCoreDef.ActiveAbilities)
                    {
                        // Abilities are taken in definition order until the slot count is reached,
                        // so later ones fall outside the active set. A level 3 core without fixed
                        // slots has (3 + 1)/2 = 2 ability slots.
                        if (activeCount >= maxSynergySlots) break;

                        // Blocked by mods
                        if (lockTargets.Contains(ability.Id)) continue;

                        // For AbilitiesFromAspects cores, a Locked ability counts only when a
                        // shard unlock modifier targets it. Otherwise it counts once the capped
                        // core level reaches its UnlockLevel, which defaults to 1.
                        bool isActive;
                        if (synergyCoreDef.AbilitiesFromAspects)
                            isActive = !ability.Locked || unlockTargets.Contains(ability.Id);
                        else
                        {
                            int unlockLevel = ability.UnlockLevel > 0 ? ability.UnlockLevel : 1;
                            isActive = !ability.Locked || synergyCoreLevel >= unlockLevel;
                        }
                        if (isActive)
                        {
                            activeAbilityIds.Add(ability.Id);
                            activeCount++;
                        }
                    }
                }

                if (activeAbilityIds.Count > 0)
                {
                    // Counts every filled shard slot, even one whose id is no longer registered.
                    // It gathers every ability id any shard modifier targets, whatever the
                    // modifier type.
                    int filled = 0;
                    var filledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < MaxShardSlots; i++)
                    {
                        var shardId = state.EquippedShards[i];
                        if (string.IsNullOrWhiteSpace(shardId)) continue;
                        filled++;
                        if (!_registry.TryGetValue(shardId, out var shardDef) || shardDef.Modifiers == null) continue;
                        foreach (var mod in shardDef.Modifiers)
                            if (!string.IsNullOrWhiteSpace(mod.TargetAbility)) filledIds.Add(mod.TargetAbility);
                    }
                    // All or nothing: if one active ability has no targeting modifier,
                    // synergyCount stays 0. It also stays 0 when the core has no active abilities.
                    if (activeAbilityIds.IsSubsetOf(filledIds)) synergyCount = filled;
                }
            }

            // Each filled shard adds 6.7 percent. With three shards every bonus is multiplied by 1
            // + 0.067 × 3 = 1.201; with none the factor is exactly 1.
            const float SynergyPerShard = 0.067f;
            float synergyMul = 1f + SynergyPerShard * synergyCount;

            // Every summed stat is stored as a flat attribute with the multiplier applied,
            // including stats that no entity stat mapping uses.
            foreach (var kv in bonuses)
                playerAttrs.SetFloat(BonusKeyPrefix + kv.Key, kv.Value * synergyMul);

            // Apply bonuses with synergy multiplier to entity stats.
            foreach (var (runeKey, entityStat) in RuneEntityStatKeys)
                ApplyRuneStat(player, bonuses, synergyMul, runeKey, entityStat, StorageKey);

            // Clear residue from older stat keys on every recalc.
            foreach (var legacyKey in LegacyRuneEntityStatKeys)
                player.Entity.Stats.Remove(legacyKey, StorageKey);

            // The health modifier is set under a fixed key, so each recalculation replaces the
            // previous rune value instead of adding to it. A zero bonus sets it to 0.
            float healthBonus = bonuses.GetValueOrDefault("maxhealthflat") * synergyMul;
            var healthBehavior = player.Entity.GetBehavior<EntityBehaviorHealth>();
            if (healthBehavior != null)
            {
                healthBehavior.SetMaxHealthModifiers("vsquest:runes:maxhealth", healthBonus);
            }

            float oxygenBonus = bonuses.GetValueOrDefault("maxoxygen") * synergyMul;
            var breathBehavior = player.Entity.GetBehavior<EntityBehaviorBreathe>();
            if (breathBehavior != null)
            {
                // The oxygen bonus is applied only when the entity has a breathe behavior, under
                // its own key through MaxOxygenUtil.
                MaxOxygenUtil.ApplyBonus(player.Entity, "vsquest:runes:maxoxygenapplied", oxygenBonus);
            }

            // Clean up stale keys that no longer appear in bonuses.
            var staleKeys = playerAttrs.Select(f => f.Key)
                .Where(k => k.StartsWith(BonusKeyPrefix))
                .ToList();
            // Any bonus attribute from an earlier calculation whose stat is absent now is removed,
            // so unequipping a rune clears its stat. Keys were collected into a list first because
            // attributes cannot be removed while enumerating.
            foreach (var staleKey in staleKeys)
            {
                string shortKey = staleKey.Substring(BonusKeyPrefix.Length);
                if (!bonuses.ContainsKey(shortKey))
                    playerAttrs.RemoveAttribute(staleKey);
            }

            // Drop the wearable stats cache so the next poll recomputes against the fresh rune bonuses.
            if (player.Entity is EntityPlayer epInv) WearableStatsCache.InvalidateCache(epInv);

            playerAttrs.MarkPathDirty(StorageKey);
        }

        /// <summary>
        /// Linear scaling where level 1 gives BaseValue. BaseValue 2 with ValuePerLevel 0.5 at
        /// level 3 gives 2 + 0.5 × 2 = 3, added onto whatever other runes already put in that stat.
        /// </summary>
        private static void AddEffects(RuneDef def, int level, ref Dictionary<string, float> bonuses)
        {
            if (def?.Effects == null) return;
            foreach (var effect in def.Effects)
            {
                float value = effect.BaseValue + effect.ValuePerLevel * (level - 1);
                bonuses[effect.Stat] = bonuses.GetValueOrDefault(effect.Stat) + value;
            }
        }

        /// <summary>
        /// Sets the entity stat under the rune source when the scaled bonus is non-zero, and
        /// removes the rune entry otherwise, so no zero-valued rune entry is left. The 0.0001
        /// threshold treats rounding residue as zero.
        /// </summary>
        private static void ApplyRuneStat(IServerPlayer player, Dictionary<string, float> bonuses, float synergyMul, string runeKey, string entityStat, string source)
        {
            float raw = bonuses.GetValueOrDefault(runeKey) * synergyMul;
            if (Math.Abs(raw) > 0.0001f)
                player.Entity.Stats.Set(entityStat, source, raw, true);
            else
                player.Entity.Stats.Remove(entityStat, source);
        }

        // --- Casting: award rune currency ---

        /// <summary>Awards rune currency to a CORE rune. No-op for shards or non-owned runes.</summary>
        public bool AwardCurrency(IServerPlayer player, string runeId, int amount)
        {
            // Only an owned core can receive currency here. It returns false for shards, unknown
            // ids, unowned cores, or when AddCurrency refuses, and it does not recalculate stats.
            if (amount <= 0 || player == null || string.IsNullOrWhiteSpace(runeId)) return false;
            if (!_registry.TryGetValue(runeId, out var def) || !string.Equals(def.Type, "core", StringComparison.OrdinalIgnoreCase))
                return false;
            var state = GetPlayerState(player);
            if (!state.Unlocked.IsOwned(runeId)) return false;
            if (!state.Unlocked.AddCurrency(runeId, amount)) return false;
            SetPlayerState(player, state);
            SyncToClient(player, state);
            QuestLog.Important("players/player-runes", "[RuneSystem] {0} received {1} currency for rune {2} (balance {3})",
                player.PlayerName, amount, runeId, state.Unlocked[runeId].Currency);
            return true;
        }

        /// <summary>Awards currency to the equipped core, or to every unlocked core if none equipped.</summary>
        public void AwardCurrencyToEquippedOrAll(IServerPlayer player, int amount)
        {
            if (amount <= 0 || player == null) return;
            var state = GetPlayerState(player);
            var coreId = state.EquippedCore;
            // The equipped core wins if it is still owned. Otherwise every owned core gets the
            // full amount, not a share of it.
            if (!string.IsNullOrWhiteSpace(coreId) && state.Unlocked.IsOwned(coreId))
            {
                AwardCurrency(player, coreId, amount);
            }
            else
            {
                AwardCurrencyToAllUnlockedCores(player, amount);
            }
        }

        /// <summary>Awards currency to every unlocked core rune.</summary>
        public bool AwardCurrencyToAllUnlockedCores(IServerPlayer player, int amount)
        {
            if (amount <= 0 || player == null) return false;
            var state = GetPlayerState(player);
            bool awarded = false;
            foreach (var id in state.Unlocked.Keys.ToList())
            {
                // Skips ids whose registered definition is not a core; ids with no definition pass
                // this check.
                if (_registry.TryGetValue(id, out var d) && !string.Equals(d.Type, "core", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!state.Unlocked.IsOwned(id)) continue;
                if (state.Unlocked.AddCurrency(id, amount)) awarded = true;
            }
            // When no core took currency, nothing is saved or synced.
            if (!awarded) return false;
            SetPlayerState(player, state);
            SyncToClient(player, state);
            QuestLog.Important("players/player-runes", "[RuneSystem] {0} received {1} currency for every unlocked core",
                player.PlayerName, amount);
            return true;
        }

        /// <summary>Awards boss-kill currency with default routing.</summary>
        public void AwardBossKillCurrency(IServerPlayer player)
        {
            // Both shorter overloads repeat the null-player and config checks, then forward with
            // tier 0.
            if (player == null || _config == null) return;
            AwardBossKillCurrency(player, null, null);
        }

        /// <summary>Awards boss-kill currency routed by source context.</summary>
        public void AwardBossKillCurrency(IServerPlayer player, string source)
        {
            if (player == null || _config == null) return;
            AwardBossKillCurrency(player, null, source);
        }

        /// <summary>
        /// Award boss-kill currency, routed by per-target/per-source overrides if configured.
        /// Resolution order: override.runeId > default target rune > equipped core > every unlocked core.
        /// </summary>
        public void AwardBossKillCurrency(IServerPlayer player, string targetId, string source)
        {
            AwardBossKillCurrency(player, targetId, source, 0);
        }

        /// <summary>
        /// Tier-aware award. Pass 0 for default (legacy) amount; 1-4 for the boss tier.
        /// Tier-specific amounts on BossCurrencyOverride take priority over flat amounts.
        /// </summary>
        public void AwardBossKillCurrency(IServerPlayer player, string targetId, string source, int tier)
        {
            // A matching override decides both amount and target and ends the method. Without one,
            // the flat BossKillCurrency goes to a configured target rune, else to the equipped
            // core, else to every owned core.
            if (player == null || _config == null) return;

            var overrideEntry = ResolveBossCurrencyOverride(targetId, source);
            if (overrideEntry != null)
            {
                // A zero or negative override amount stops the award entirely; the default flat
                // amount is not used instead.
                int overrideAmt = overrideEntry.GetAmount(tier);
                if (overrideAmt <= 0) return;
                // With fallback set, currency goes to the override rune only if it is an owned
                // core; otherwise it follows the equipped-or-all rule. Without fallback it is
                // added to that rune directly, which accepts any rune type and creates a Level 0
                // entry if needed.
                if (overrideEntry.fallback)
                {
                    AwardCurrencyToTargetOrAll(player, overrideEntry.runeId, overrideAmt);
                }
                else
                {
                    AddRuneCurrency(player, overrideEntry.runeId, overrideAmt);
                }
                return;
            }

            // Default flat amount. Tier-aware amounts require override configs.
            int amount = _config.BossKillCurrency;
            // Tier plays no part on this path; only overrides read it.
            if (amount <= 0) return;

            // BossCurrencyTargets maps a target id or source to a rune id. A hit is handled like a
            // fallback override.
            var defaultRuneId = ResolveBossCurrencyTarget(targetId, source);
            if (!string.IsNullOrWhiteSpace(defaultRuneId))
            {
                AwardCurrencyToTargetOrAll(player, defaultRuneId, amount);
            }
            else
            {
                AwardCurrencyToEquippedOrAll(player, amount);
            }
        }

        /// <summary>
        /// The first match wins, in this order: exact target id, exact source, a key ending in * as
        /// prefix of the target, then as prefix of the source. With keys "boss-*" and "arena", a
        /// kill of "boss-troll" from source "arena" returns the "arena" entry, because exact
        /// matches come before wildcards.
        /// </summary>
        private BossCurrencyOverride ResolveBossCurrencyOverride(string targetId, string source)
        {
            if (_config?.BossCurrencyOverrides == null || _config.BossCurrencyOverrides.Count == 0) return null;

            // 1. Exact match on target ID
            if (!string.IsNullOrWhiteSpace(targetId) && _config.BossCurrencyOverrides.TryGetValue(targetId, out var o))
                return o;

            // 2. Exact match on source context
            if (!string.IsNullOrWhiteSpace(source) && _config.BossCurrencyOverrides.TryGetValue(source, out o))
                return o;

            // 3. Wildcard prefix match (key ends with *)
            if (!string.IsNullOrWhiteSpace(targetId))
            {
                foreach (var kv in _config.BossCurrencyOverrides)
                {
                    var key = kv.Key;
                    // Wildcard keys are tried in the dictionary's enumeration order, so when two
                    // prefixes match, the key met first wins. The prefix comparison ignores case.
                    if (!key.EndsWith("*")) continue;
                    var prefix = key.Substring(0, key.Length - 1);
                    if (targetId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
            }

            // 4. Wildcard match on source context
            if (!string.IsNullOrWhiteSpace(source))
            {
                foreach (var kv in _config.BossCurrencyOverrides)
                {
                    var key = kv.Key;
                    if (!key.EndsWith("*")) continue;
                    var prefix = key.Substring(0, key.Length - 1);
                    if (source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
            }

            return null;
        }

        private string ResolveBossCurrencyTarget(string targetId, string source)
        {
            if (_config?.BossCurrencyTargets == null) return null;

            string runeId = null;
            // Exact matches only; wildcard keys have no meaning here. A configured null rune id is
            // returned as null and leads the caller to the equipped-or-all path.
            if (!string.IsNullOrWhiteSpace(targetId) && _config.BossCurrencyTargets.TryGetValue(targetId, out runeId)) return runeId;
            if (!string.IsNullOrWhiteSpace(source) && _config.BossCurrencyTargets.TryGetValue(source, out runeId)) return runeId;
            return null;
        }

        private void AwardCurrencyToTargetOrAll(IServerPlayer player, string runeId, int amount)
        {
            // AwardCurrency refuses unknown, non-core and unowned runes, and those cases send the
            // amount to the equipped core or to all owned cores instead.
            if (AwardCurrency(player, runeId, amount)) return;
            AwardCurrencyToEquippedOrAll(player, amount);
        }

        // -------------------------------------------------------------------------
        // Attunement -> default particle colours
        // -------------------------------------------------------------------------

        public static string GetAttunementDefaultColor(string attunement) => attunement?.ToLowerInvariant() switch
        {
            "void" => "124,58,237,255",
            "bone" => "255,255,255,255",
            "neutral" => "160,160,160,255",
            "sand" => "255,140,40,255",
            "fire" or "ember" => "255,120,40,255",
            "ice" or "frost" => "180,220,255,255",
            "storm" => "180,200,255,255",
            "nature" or "verdant" => "100,180,80,255",
            _ => "140,130,120,255"
        };

        // --- Slot unlock: max aspect slots per core ---

        /// <summary>Returns the number of aspect (shard) slots available for a core at the given level.</summary>
        public static int GetMaxAspectSlots(int coreLevel)
        {
            // One slot at level 1, growing every two levels. Levels 2 and 3 give 2, level 4 gives
            // 3, and level 8 or higher reaches the cap of 5. Level 0 or below gives none.
            if (coreLevel <= 0) return 0;
            return Math.Min(MaxShardSlots, (coreLevel / 2) + 1);
        }

        /// <summary>Returns the number of active ability slots available for a core at the given level.</summary>
        public static int GetMaxAbilitySlots(int coreLevel)
        {
            // Ability slots trail aspect slots by one step. Levels 1 and 2 give 1, level 3 gives
            // 2, and level 9 or higher reaches 5.
            if (coreLevel <= 0) return 0;
            return Math.Min(MaxShardSlots, (coreLevel + 1) / 2);
        }

        public static int GetMaxAspectSlotsForDef(RuneDef coreDef, int coreLevel)
        {
            // A FixedAspectSlots value overrides level scaling but is still capped at
            // MaxShardSlots. A null definition falls back to the level formula.
            if (coreDef?.FixedAspectSlots is int fixedSlots) return Math.Min(MaxShardSlots, fixedSlots);
            return GetMaxAspectSlots(coreLevel);
        }

        public static int GetMaxAbilitySlotsForDef(RuneDef coreDef, int coreLevel)
        {
            // Same override rule for ability slots, using FixedAbilitySlots.
            if (coreDef?.FixedAbilitySlots is int fixedSlots) return Math.Min(MaxShardSlots, fixedSlots);
            return GetMaxAbilitySlots(coreLevel);
        }

        /// <summary>Rune stat keys and the entity stat each one drives in RecalculateStats().</summary>
        private static readonly (string, string)[] RuneEntityStatKeys = new[]
        {
            ("walkspeed", "walkspeed"),
            ("healingeffectiveness", "healingeffectivness"),
            ("hungerrate", "hungerrate"),
            ("rangedaccuracy", "rangedWeaponsAcc"),
            ("rangedchargspeed", "rangedWeaponsSpeed"),
            ("miningspeedmult", "miningSpeedMul"),
            ("jumpheightmul", "jumpHeightMul"),
            ("falldamagemult", "fallDamageMul"),
        };

        /// <summary>Obsolete entity stat keys from older pipelines. Removed on every recalc so
        /// saves with lingering residue don't keep accumulating rune bonuses forever.</summary>
        private static readonly string[] LegacyRuneEntityStatKeys = new[]
        {
            "healingeffectiveness", "rangedaccuracy", "rangedchargspeed",
            "attackspeed", "temporaldrainmult", "falldamagemult",
        };

        /// <summary>Stat codes accepted in rune effect definitions; checked by the startup validator.</summary>
        private static readonly HashSet<string> KnownRuneEffectStats = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fills KnownRuneEffectStats once from every public constant string declared on StatCodes.
        /// Adding a constant there makes the validator accept the new stat.
        /// </summary>
        static RuneSystem()
        {
            foreach (var field in typeof(StatCodes).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // IsLiteral limits the scan to const fields, so static readonly strings on
                // StatCodes are ignored.
                if (!field.IsLiteral || field.FieldType != typeof(string)) continue;
                if (field.GetValue(null) is string code) KnownRuneEffectStats.Add(code);
            }
        }

        /// <summary>
        /// Default min values per param for a working effect.
        /// NaN => no default constraint. Overridable via RuneAbilitySystem.Config.ParamCaps.
        /// </summary>
        private static readonly Dictionary<string, float> DefaultParamMins = new(StringComparer.OrdinalIgnoreCase)
        {
            // Positive-required floor params
            ["explosionRadius"] = 0.5f,
            ["radius"] = 0.5f,
            ["maxRadius"] = 0.5f,
            ["minRadius"] = 0.1f,
            ["dashDamageRadius"] = 0f,
            ["teleportRadius"] = 0f,
            ["returnRadius"] = 0f,
            ["snareRadius"] = 0f,
            ["miniZoneRadius"] = 0f,
            ["maxRange"] = 0.1f,
            ["projectileSpeed"] = 0.05f,
            ["dashSpeed"] = 0.05f,
            ["pullSpeed"] = 0.001f,
            ["maxPlayerMotion"] = 0.001f,
            ["windupMs"] = 0f,
            ["dashMs"] = 50f,
            ["pullMs"] = 100f,
            ["grabMs"] = 100f,
            ["lifetimeSec"] = 0.1f,
            ["growDurationSec"] = 0.1f,
            ["slowDurationSec"] = 0f,
            ["dotDurationSec"] = 0f,
            ["snareDurationSec"] = 0f,
            ["duration"] = 0f,
            ["durationSec"] = 0f,

            // Zero-allowed params
            ["damage"] = 0f,
            ["dpsInZone"] = 0f,
            ["dotDamage"] = 0f,
            ["trailDotDps"] = 0f,
            ["miniZoneDps"] = 0f,
            ["teleportDamage"] = 0f,
            ["returnDamage"] = 0f,
            ["echoDamageMult"] = 0f,
            ["healCasterPct"] = 0f,
            ["healPercent"] = 0f,
            ["damageTier"] = 0f,
            ["projectileCount"] = 1f,
            ["maxTargets"] = 1f,
            ["jumpFromDash"] = 0f,
            ["jumpForce"] = 0f,
            ["dashWallSlowMult"] = 0f,
            ["dashWallSlowDurationSec"] = 0f,
            ["dashWallSlowThreshold"] = 0f,
            ["knockback"] = 0f,
            ["dashKnockback"] = 0f,
            ["knockbackStrength"] = 0f,
            ["knockbackY"] = 0f,
            ["teleportKnockback"] = 0f,
            ["slowMult"] = 0f,
            ["snareSlowMult"] = 0f,
            ["victimWalkSpeedMult"] = 0f,
            // coneDot may be negative down to -1.
            ["coneDot"] = -1f,
            ["homingStrength"] = 0f,
            ["pullStrength"] = 0f,
            ["yAimFactor"] = 0f,
            ["yAimMax"] = 0f,
            ["charges"] = 0f,
            ["directed"] = 0f,
            ["attachToCaster"] = 0f,
            ["grapple"] = 0f,
            ["speedBuff"] = 0f,
            ["reduction"] = 0f,

            ["castCount"] = 1f,
            ["castRepeatDelayMs"] = 0f,
        };

        // -------------------------------------------------------------------------
        // Preview API - what a loadout would provide, without actually equipping it
        // -------------------------------------------------------------------------

        /// <summary>
        /// Resolves the ability build that <paramref name="state"/>'s current equip provides.
        /// </summary>
        public ResolvedRuneBuild ResolveAbilities(RuneState state)
        {
            // Works on any RuneState, including the client's mirrored state or a loadout being
            // previewed, and does not change it. Returns an empty build when there is no state, no
            // core, an unknown core, or a core at level 0 or below.
            var build = new ResolvedRuneBuild();
            if (state == null || _registry == null) return build;
            if (string.IsNullOrWhiteSpace(state.EquippedCore)) return build;
            if (!_registry.TryGetValue(state.EquippedCore, out var coreDef)) return build;

            int coreLevel = state.GetLevel(state.EquippedCore);
            // CoreLevel reports the stored level, not the shard-boosted level used below.
            if (coreLevel <= 0) return build;
            build.CoreLevel = coreLevel;

            // Pass 1: walk shards, collect core-level bonuses and modifiers
            // and keep the modifiers around for pass 2.
            var activeModifiers = new List<(RuneModifierDef def, int shardLevel)>();
            var unlockTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lockTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int coreLevelBonusTotal = 0;

            // Pass 1 reads every entry of EquippedShards, not only those below the aspect cap, and
            // skips shards the player has at level 0 or below.
            for (int i = 0; i < state.EquippedShards.Length; i++)
            {
                var shardId = state.EquippedShards[i];
                if (string.IsNullOrWhiteSpace(shardId)) continue;
                if (!_registry.TryGetValue(shardId, out var shardDef)) continue;
                int shardLevel = state.GetLevel(shardId);
                if (shardLevel <= 0) continue;

                coreLevelBonusTotal += shardDef.CoreLevelBonus;

                if (shardDef.Modifiers != null)
                {
                    foreach (var mod in shardDef.Modifiers)
                    {
                        if (string.Equals(mod.Type, "unlock", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(mod.TargetAbility))
                        {
                            unlockTargets.Add(mod.TargetAbility);
                        }
                        if (string.Equals(mod.Type, "lock", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(mod.TargetAbility))
                        {
                            lockTargets.Add(mod.TargetAbility);
                        }
                        // Every modifier is kept with its shard's level, including unlock and lock
                        // ones. Pass 2 matches them to abilities by TargetAbility.
                        activeModifiers.Add((mod, shardLevel));
                    }
                }
            }

            // Stored core level 2, shards adding 1 and 2, and MaxLevel 4 give min(4, 5) = 4. A
            // core without fixed slots then has 3 aspect slots and 2 ability slots.
            int effectiveCoreLevel = Math.Min(coreDef.MaxLevel, coreLevel + coreLevelBonusTotal);
            int maxAspectSlots = GetMaxAspectSlotsForDef(coreDef, effectiveCoreLevel);
            int maxAbilitySlots = GetMaxAbilitySlotsForDef(coreDef, effectiveCoreLevel);

            // Pass 2: walk active abilities, level-scale, then apply any matching modifiers last
            // so shard trade-offs can't be stomped by the level-scaling step.
            foreach (var ability in coreDef.ActiveAbilities ?? new List<RuneActiveAbilityDef>())
            {
                // Blocked by a lock modifier.
                if (lockTargets.Contains(ability.Id)) continue;

                // An UnlockLevel of 0 or less counts as 1. A lock modifier checked above wins over
                // any unlock modifier for the same ability.
                int unlockLevel = ability.UnlockLevel > 0 ? ability.UnlockLevel : 1;
                bool modGranted = unlockTargets.Contains(ability.Id);
                bool available;
                // AbilitiesFromAspects cores ignore level for locked abilities, so only a shard
                // unlock opens them. Other cores open a locked ability through a shard unlock or
                // by reaching its UnlockLevel with the boosted level.
                if (coreDef.AbilitiesFromAspects)
                    available = !ability.Locked || modGranted;
                else
                    available = !ability.Locked || modGranted || effectiveCoreLevel >= unlockLevel;
                if (!available) continue;
                // Checked after availability, so unavailable abilities do not use up a slot. Once
                // the slots are full, the remaining abilities in definition order are dropped.
                if (build.Abilities.Count >= maxAbilitySlots) break;

                // Cooldown and cast time: level scale first, then modifiers override.
                int cooldown = ability.CooldownSeconds;
                float castTime = ability.CastTimeSec;
                // Each level above 1 subtracts one step. Cooldown is truncated to an int and kept
                // at no less than 1 second, and cast time at no less than 0. CooldownSeconds 20
                // with CooldownPerLevel 1.5 at level 5 gives 20 − 1.5 × 4 = 14.
                if (effectiveCoreLevel > 1)
                {
                    cooldown = Math.Max(1, (int)(ability.CooldownSeconds - ability.CooldownPerLevel * (effectiveCoreLevel - 1)));
                    castTime = Math.Max(0f, ability.CastTimeSec - ability.CastTimePerLevel * (effectiveCoreLevel - 1));
                }

                // Params and Sounds are copied into new case-insensitive dictionaries, so the
                // scaling and modifiers below leave the definition untouched. Particle colour
                // falls back from ability to core to the attunement default, and cast style from
                // ability to core to "sphere".
                var resolved = new ResolvedAbility
                {
                    Id = ability.Id,
                    AbilityType = ability.AbilityType,
                    NameLangKey = ability.NameLangKey,
                    DescriptionLangKey = ability.DescriptionLangKey,
                    IconAsset = ability.IconAsset,
                    CooldownSeconds = cooldown,
                    CastTimeSec = castTime,
                    Cost = ability.Cost,
                    Params = new Dictionary<string, float>(ability.Params ?? new Dictionary<string, float>(), StringComparer.OrdinalIgnoreCase),
                    ParticleColor = !string.IsNullOrWhiteSpace(ability.ParticleColor) ? ability.ParticleColor
                          : !string.IsNullOrWhiteSpace(coreDef.ParticleColor)          ? coreDef.ParticleColor
                          : GetAttunementDefaultColor(coreDef.Attunement),
                    CastStyle = !string.IsNullOrWhiteSpace(ability.CastStyle) ? ability.CastStyle
                          : !string.IsNullOrWhiteSpace(coreDef.CastStyle) ? coreDef.CastStyle
                                                                  : "sphere",
                    EncounterId = ability.EncounterId,
                    EncounterIds = ability.EncounterIds,
                    DefId = ability.DefId,
                    Effects = ability.Effects,
                    CastSound = ability.CastSound,
                    Sounds = ability.Sounds == null
                        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, string>(ability.Sounds, StringComparer.OrdinalIgnoreCase)
                };

                // Fallback: if the rune ability itself doesn't define a CastSound, inherit from the referenced AbilityDef
                if (sapi != null && string.IsNullOrWhiteSpace(resolved.CastSound) && !string.IsNullOrWhiteSpace(resolved.DefId))
                {
                    // The AbilityDef cast sound is looked up only when sapi is set, so client-side
                    // resolution keeps a blank CastSound.
                    var abilitySystem = ((ICoreAPI)sapi)?.ModLoader.GetModSystem<AbilitySystem>(true);
                    var abilityDef = abilitySystem?.GetDef(resolved.DefId);
                    if (!string.IsNullOrWhiteSpace(abilityDef?.CastSound))
                        resolved.CastSound = abilityDef.CastSound;
                }

                // Per-level param scaling from the rune ability.
                if (ability.ParamsPerLevel != null)
                {
                    foreach (var kv in ability.ParamsPerLevel)
                    {
                        // Adds per-level amounts to the base value, or to 0 when the base has no
                        // entry, using the boosted core level. Base radius 3 with 0.25 per level
                        // at level 5 becomes 3 + 0.25 × 4 = 4.
                        resolved.Params[kv.Key] = resolved.Params.GetValueOrDefault(kv.Key) + kv.Value * (effectiveCoreLevel - 1);
                    }
                }

                // Now apply modifiers targeting this ability.
                foreach (var (mod, shardLevel) in activeModifiers)
                {
                    // Modifiers run after level scaling, in shard slot order. Several shards
                    // targeting the same ability stack additively.
                    if (!string.Equals(mod.TargetAbility, ability.Id, StringComparison.OrdinalIgnoreCase)) continue;

                    // Type names are compared lower-cased, so "reduceCooldown" also matches.
                    // Unlock, lock, addProc and addAura modifiers do nothing in this switch.
                    switch (mod.Type?.ToLowerInvariant())
                    {
                        case "enhance":
                        case "modify":
                            if (mod.ParamMods != null)
                            {
                                foreach (var pkv in mod.ParamMods)
                                {
                                    // castTimeSec and cooldownSeconds change the resolved fields
                                    // instead of Params. Cooldown amounts are truncated toward
                                    // zero, so −2.7 lowers the cooldown by 2.
                                    if (pkv.Key.Equals("castTimeSec", StringComparison.OrdinalIgnoreCase))
                                        resolved.CastTimeSec = Math.Max(0f, resolved.CastTimeSec + pkv.Value);
                                    else if (pkv.Key.Equals("cooldownSeconds", StringComparison.OrdinalIgnoreCase))
                                        resolved.CooldownSeconds = Math.Max(1, resolved.CooldownSeconds + (int)pkv.Value);
                                    else
                                        resolved.Params[pkv.Key] = resolved.Params.GetValueOrDefault(pkv.Key) + pkv.Value;
                                }
                            }
                            if (mod.ParamModsPerLevel != null)
                            {
                                foreach (var pkv in mod.ParamModsPerLevel)
                                {
                                    // Per-level modifier amounts scale with the shard's own level
                                    // minus one, so a level 1 shard adds nothing from
                                    // ParamModsPerLevel.
                                    if (pkv.Key.Equals("castTimeSec", StringComparison.OrdinalIgnoreCase))
                                        resolved.CastTimeSec = Math.Max(0f, resolved.CastTimeSec + pkv.Value * (shardLevel - 1));
                                    else if (pkv.Key.Equals("cooldownSeconds", StringComparison.OrdinalIgnoreCase))
                                        resolved.CooldownSeconds = Math.Max(1, resolved.CooldownSeconds + (int)(pkv.Value * (shardLevel - 1)));
                                    else
                                        resolved.Params[pkv.Key] = resolved.Params.GetValueOrDefault(pkv.Key) + pkv.Value * (shardLevel - 1);
                                }
                            }
                            break;
                        // Subtracts flat seconds plus per-level seconds, truncated to an int, with
                        // a 1 second floor. Cooldown 14 with seconds 2 and 0.5 per level at shard
                        // level 3 gives 14 − (int)(2 + 1) = 11.
                        case "reducecooldown":
                            resolved.CooldownSeconds = Math.Max(1, resolved.CooldownSeconds
                                - (int)((mod.ParamMods?.GetValueOrDefault("seconds") ?? 0f)
                                        + (mod.ParamModsPerLevel?.GetValueOrDefault("seconds") ?? 0f) * (shardLevel - 1)));
                            break;
                    }
                }

                // Clamping runs last, so no combination of scaling and modifiers leaves a param
                // below its minimum.
                ClampResolvedParams(resolved);

                // Keys and values come from the same dictionary, so index i in one array matches
                // index i in the other.
                resolved.ParamKeys = resolved.Params.Keys.ToArray() ?? Array.Empty<string>();
                resolved.ParamValues = resolved.Params.Values.ToArray() ?? Array.Empty<float>();

                build.Abilities.Add(resolved);
            }

            // Bake charges after the modifier loop, reading resolved.Params["charges"].
            foreach (var ra in build.Abilities)
            {
                // Charges is the truncated param plus one when positive: 2 or 2.9 gives 3, and 0
                // or a negative value gives 0.
                int charges = (int)ra.Params.GetValueOrDefault("charges", 0);
                ra.Charges = charges > 0 ? charges + 1 : 0;
            }

            // Pass 3: shard-level procs and auras. Modifier procs (type=addProc) and
            // modifier auras (type=addAura) are carried on the shard directly; core Procs /
            // Auras are added unconditionally.
            for (int i = 0; i < maxAspectSlots; i++)
            {
                // Pass 3 only looks at slots below the aspect cap. Shard addProc and addAura
                // modifiers are added first, then the core's own procs and auras.
                var shardId = state.EquippedShards[i];
                if (string.IsNullOrWhiteSpace(shardId)) continue;
                if (!_registry.TryGetValue(shardId, out var shardDef)) continue;
                int shardLevel = state.GetLevel(shardId);
                if (shardLevel <= 0) continue;

                foreach (var mod in shardDef.Modifiers ?? new List<RuneModifierDef>())
                {
                    if (string.Equals(mod.Type, "addProc", StringComparison.OrdinalIgnoreCase) && mod.ProcDef != null)
                        build.Procs.Add(mod.ProcDef);
                    if (string.Equals(mod.Type, "addAura", StringComparison.OrdinalIgnoreCase) && mod.AuraDef != null)
                        build.Auras.Add(mod.AuraDef);
                }
            }
            if (coreDef.Procs != null) build.Procs.AddRange(coreDef.Procs);
            if (coreDef.Auras != null) build.Auras.AddRange(coreDef.Auras);

            return build;
        }

        /// <summary>Clamps resolved params using host-defined minimums (or DefaultParamMins when unset).</summary>
        private static void ClampResolvedParams(ResolvedAbility resolved)
        {
            // These values act as floors: a param below its minimum is raised and nothing is
            // lowered. With the defaults, radius 0.2 becomes 0.5 and projectileCount 0 becomes 1.
            // Params with no entry in either source are left as they are.
            if (resolved?.Params == null) return;
            // A null Config or ParamCaps leaves only the built-in DefaultParamMins in effect.
            var configCaps = RuneAbilitySystem.Config?.ParamCaps;
            foreach (var pKey in resolved.Params.Keys.ToList())
            {
                float min = GetParamCap(configCaps, pKey);
                if (!float.IsNaN(min) && resolved.Params[pKey] < min)
                    resolved.Params[pKey] = min;
            }
        }

        /// <summary>
        /// A host-configured entry, matched ignoring case, replaces the built-in default for that
        /// param. NaN from either source means no floor.
        /// </summary>
        private static float GetParamCap(Dictionary<string, float> configCaps, string key)
        {
            if (configCaps != null)
            {
                foreach (var kv in configCaps)
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            return DefaultParamMins.TryGetValue(key, out var min) ? min : float.NaN;
        }

        /// <summary>
        /// Explains why equipping a shard is currently impossible, mirroring the guards at the top of
        /// <see cref="EquipRune"/>. Returns null if the shard can be equipped right now. UI should
        /// disable the equip button and surface this reason on hover instead of firing the request
        /// and getting a silent false back.
        /// </summary>
        public string GetCannotEquipReason(RuneState state, RuneDef def)
        {
            // Only shards get a reason; anything else returns null. The returned strings are
            // localisation keys for the GUI.
            if (state == null || def == null) return null;
            if (!string.Equals(def.Type, "shard", StringComparison.OrdinalIgnoreCase)) return null;
            if (state.IsEquipped(def.Id)) return null; // already equipped (will be swapped in place)

            if (string.IsNullOrWhiteSpace(state.EquippedCore))
                return "brinevan:rune-equip-no-core";

            if (!string.IsNullOrWhiteSpace(def.CompatibleCore)
                && !state.EquippedCore.Equals(def.CompatibleCore, StringComparison.OrdinalIgnoreCase))
                return "brinevan:rune-equip-incompatible-core";

            // An unregistered equipped core yields no reason. The cap uses the stored core level
            // without shard bonuses, the same as EquipRune's shard check.
            if (!_registry.TryGetValue(state.EquippedCore, out var coreDef)) return null;
            int coreLevel = state.GetLevel(state.EquippedCore);
            int maxSlots = GetMaxAspectSlotsForDef(coreDef, coreLevel);
            if (maxSlots <= 0) return "brinevan:rune-equip-no-slots";

            bool hasFree = false;
            // Looks for any empty slot below the cap. EquipRune itself checks only the requested
            // slot index.
            for (int i = 0; i < maxSlots && i < state.EquippedShards.Length; i++)
                if (string.IsNullOrWhiteSpace(state.EquippedShards[i])) { hasFree = true; break; }
            if (!hasFree) return "brinevan:rune-equip-no-free-slot";

            return null;
        }

        public bool HasDef(string id) => !string.IsNullOrWhiteSpace(id) && _registry.ContainsKey(id);

        /// <summary>
        /// Both lookups ignore case and treat blank ids as absent.
        /// </summary>
        public RuneDef GetDef(string id) =>
            string.IsNullOrWhiteSpace(id) ? null : (_registry.TryGetValue(id, out var def) ? def : null);

        /// <summary>
        /// Exposes the registry's values directly, not a copy.
        /// </summary>
        public IReadOnlyCollection<RuneDef> AllDefs => _registry.Values;

        /// <summary>Resolves the display name of an active ability by its id.</summary>
        public string GetAbilityName(string abilityId)
        {
            // Blank input is returned unchanged. Otherwise the first registered rune with an
            // ability of that id supplies the lang key: its NameLangKey, or AbilityNamePrefix + id
            // + "-name". A null prefix adds nothing to the concatenation.
            if (string.IsNullOrWhiteSpace(abilityId)) return abilityId;

            foreach (var def in _registry.Values)
            {
                var ability = def.ActiveAbilities?.FirstOrDefault(a => string.Equals(a.Id, abilityId, StringComparison.OrdinalIgnoreCase));
                if (ability != null)
                {
                    string langKey = ability.NameLangKey ?? RuneAbilitySystem.Config?.AbilityNamePrefix + abilityId + "-name";
                    return LocalizationUtils.GetSafeMatching(langKey, abilityId);
                }
            }

            // Abilities no rune defines still get the prefixed key lookup, with the id as fallback
            // text.
            return LocalizationUtils.GetSafeMatching(RuneAbilitySystem.Config?.AbilityNamePrefix + abilityId + "-name", abilityId);
        }

        /// <summary>Client registry (same definitions the server uses for resolution).</summary>
        public IReadOnlyDictionary<string, RuneDef> Registry => _registry;

        // --- Client state accessors ---

        /// <summary>Fires on the client when a <see cref="RuneSyncMessage"/> is received and <see cref="ClientState"/> is replaced.</summary>
        public event Action ClientStateUpdated;

        /// <summary>Read-only snapshot of the client's local rune state (mirrors server).</summary>
        public RuneState ClientState => _clientState;

        /// <summary>Remaining equip cooldown in seconds (updated on each sync).</summary>
        public int ClientEquipCooldownRemaining => _clientEquipCooldownRemaining;

        /// <summary>Last sync wall clock (ms) for UI to extrapolate cooldown between server messages.</summary>
        public long ClientSyncMs => _clientSyncMs;

        // --- Rune Cases ---

        /// <summary>
        /// Fires on the client when a <see cref="RuneCaseResult"/> is received from the server.
        /// </summary>
        public event Action<RuneCaseResult> ClientCaseResultReceived;

        /// <summary>Get how long the open animation should run for a given case rune.</summary>
        public float GetCaseOpenDurationSeconds(string runeId)
        {
            // Unknown runes and cases without a configured duration default to 5 seconds.
            if (!_registry.TryGetValue(runeId, out var def)) return 5f;
            return def.Case?.OpenDurationSeconds ?? 5f;
        }

        /// <summary>Get the currency cost to open a runecase (from RuneDef.Case.Cost), defaults to 0.</summary>
        public int GetCaseCost(string runeId)
        {
            // Unknown runes cost nothing, and negative costs are treated as zero.
            if (!_registry.TryGetValue(runeId, out var def)) return 0;
            return Math.Max(0, def.Case?.Cost ?? 0);
        }

        /// <summary>Resolve the Title LangKey for a case, with fallback.</summary>
        public string GetCaseTitleLangKey(string runeId)
        {
            // Prefers the case's TitleLangKey. Otherwise it appends "-case" to the rune's
            // NameLangKey or to a key built from the rune id. Unknown runes return their id.
            if (!_registry.TryGetValue(runeId, out var def)) return runeId;
            return !string.IsNullOrWhiteSpace(def.Case?.TitleLangKey)
                ? def.Case.TitleLangKey
                : (def.NameLangKey ?? $"brinevan:rune-{runeId}") + "-case";
        }

        /// <summary>List of valid reward rune IDs for this case. Falls back to the case rune itself if empty.</summary>
        public List<string> GetAvailableCaseRewards(IServerPlayer player, string caseRuneId)
        {
            // Empty when the case rune is unknown or has no case. A reward is offered only if it
            // is registered and the player's level is below its MaxLevel. Ownership is not
            // required, so rewards can also be runes the player lacks.
            var results = new List<string>();
            if (!_registry.TryGetValue(caseRuneId, out var caseDef)) return results;
            if (caseDef.Case == null) return results;

            // When RewardRuneIds is missing or empty, the list holds only the case rune, which the
            // loop below skips, so the result is empty.
            var rewardIds = caseDef.Case.RewardRuneIds?.Count > 0
                ? caseDef.Case.RewardRuneIds
                : new List<string> { caseRuneId };

            var state = GetPlayerState(player);
            foreach (var rewardId in rewardIds)
            {
                // The case rune itself is never offered as a reward.
                if (string.Equals(rewardId, caseRuneId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!_registry.TryGetValue(rewardId, out var rewardDef)) continue;

                // Must not already be at max level
                int currentLevel = state.GetLevel(rewardId);
                if (currentLevel >= rewardDef.MaxLevel) continue;

                results.Add(rewardId);
            }
            return results;
        }

        /// <summary>Check whether a player can open a specific case right now.</summary>
        public RuneCaseCanOpen CanOpenCase(IServerPlayer player, string caseRuneId)
        {
            // Returns the first failing check as a localisation key: no case configured, case rune
            // not owned, too little currency on the case rune, or no reward left below max level.
            if (!_registry.TryGetValue(caseRuneId, out var caseDef) || caseDef.Case == null)
                return new RuneCaseCanOpen { Reason = "brinevan:rune-case-error-not-configured" };

            var state = GetPlayerState(player);

            // The case rune itself must be owned
            if (!state.Unlocked.IsOwned(caseRuneId))
                return new RuneCaseCanOpen { Reason = "brinevan:rune-case-error-core-not-unlocked" };

            // Must have enough case-rune currency
            int cost = GetCaseCost(caseRuneId);
            // GetCurrency reads the stored balance, and the case cost from GetCaseCost is never
            // negative.
            if (state.Unlocked.GetCurrency(caseRuneId) < cost)
                return new RuneCaseCanOpen { Reason = "brinevan:rune-case-error-no-currency" };

            // At least one valid reward must be obtainable
            var available = GetAvailableCaseRewards(player, caseRuneId);
            if (available.Count == 0)
                return new RuneCaseCanOpen { Reason = "brinevan:rune-case-error-all-rewards-max" };

            return new RuneCaseCanOpen { Allowed = true };
        }

        /// <summary>
        /// Server-side: player opens a rune case.
        /// Deducts case-rune currency, picks a random reward and unlocks or levels it; refunds if nothing was gained.
        /// Returns the result so the client can animate.
        /// </summary>
        public RuneCaseResult OpenCase(IServerPlayer player, string caseRuneId)
        {
            // Repeats every CanOpenCase check on the server. A failure returns an unsuccessful
            // result carrying that reason and changes nothing.
            var check = CanOpenCase(player, caseRuneId);
            if (!check.Allowed)
                return new RuneCaseResult
                {
                    Success = false,
                    Error = check.Reason,
                    CaseRuneId = caseRuneId
                };

            // State is read again after the check. The currency is spent from this copy and only
            // becomes permanent at SetPlayerState.
            var state = GetPlayerState(player);
            int cost = GetCaseCost(caseRuneId);

            // Deduct currency up front
            if (!state.Unlocked.TrySpendCurrency(caseRuneId, cost))
            {
                return new RuneCaseResult
                {
                    Success = false,
                    Error = "brinevan:rune-case-error-currency-spend-failed",
                    CaseRuneId = caseRuneId
                };
            }

            // GetAvailableCaseRewards reads the saved attributes, not this local state, so the
            // spend above does not affect its list. One entry is then drawn with equal chance
            // through World.Rand.
            var validRewards = GetAvailableCaseRewards(player, caseRuneId);
            if (validRewards.Count == 0)
            {
                // Refund — shouldn't happen since we checked, but be safe
                state.Unlocked.AddCurrency(caseRuneId, cost);
                SetPlayerState(player, state);
                SyncToClient(player, state);
                return new RuneCaseResult
                {
                    Success = false,
                    Error = "brinevan:rune-case-error-no-rewards",
                    CaseRuneId = caseRuneId
                };
            }

            // Pick random reward
            var rewardId = validRewards[sapi.World.Rand.Next(validRewards.Count)];
            var rewardDef = GetDef(rewardId);

            // Award the reward
            bool rewardWasOwned = state.Unlocked.IsOwned(rewardId);
            // AddLevel unlocks the reward or raises its level. rewardWasOwned, read beforehand,
            // decides which tracker event fires.
            bool rewarded = state.AddLevel(rewardId, rewardDef);

            // The spent state is saved and synced before the reward result is checked. If nothing
            // was gained, it is saved and synced again after the refund.
            SetPlayerState(player, state);
            SyncToClient(player, state);

            if (!rewarded)
            {
                // Full refund — nothing gained
                state.Unlocked.AddCurrency(caseRuneId, cost);
                SetPlayerState(player, state);
                SyncToClient(player, state);
                QuestLog.Warning("players/player-runes",
                    "[RuneSystem] {0} opened case {1} but {2} was already unlocked; refunded",
                    player.PlayerName, caseRuneId, rewardId);
                return new RuneCaseResult
                {
                    Success = false,
                    Error = "brinevan:rune-case-error-no-rewards",
                    CaseRuneId = caseRuneId
                };
            }

            if (rewardWasOwned)
                FireRuneLeveled(player, rewardDef, state.GetLevel(rewardId));
            else
                FireRuneUnlocked(player, rewardDef);

            // Recalculate stats and refresh auras
            if (state.IsEquipped(rewardId))
            {
                RecalculateStats(player, state);
                RefreshAuras(player);
                sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true)?.InvalidateBuildCache(player.PlayerUID);
            }

            QuestLog.Important("players/player-runes",
                "[RuneSystem] {0} opened case {1} for {2} currency and unlocked {3} (balance {4})",
                player.PlayerName, caseRuneId, cost, rewardId,
                state.Unlocked.TryGetValue(caseRuneId, out var p) ? p.Currency : 0);

            return new RuneCaseResult
            {
                Success = true,
                CaseRuneId = caseRuneId,
                RewardRuneId = rewardId,
                NewLevel = state.GetLevel(rewardId),
                MaxLevel = rewardDef.MaxLevel
            };
        }

        /// <summary>Client GUI calls this to request opening a runecase.</summary>
        public void RequestOpenCase(string caseRuneId)
        {
            // The answer arrives as a RuneCaseResult and is passed on through
            // ClientCaseResultReceived.
            clientCh?.SendPacket(new RuneCaseOpenMessage { CaseRuneId = caseRuneId });
        }

        private void OnCaseOpenRequest(IServerPlayer fromPlayer, RuneCaseOpenMessage msg)
        {
            // Every request gets a result packet, including refusals, so the client receives a
            // reply either way.
            var result = OpenCase(fromPlayer, msg.CaseRuneId);
            serverCh?.SendPacket(result, fromPlayer);
        }

        private void OnCaseResult(RuneCaseResult msg)
        {
            ClientCaseResultReceived?.Invoke(msg);
        }

        private void OnEquipRequest(IServerPlayer fromPlayer, RuneEquipMessage msg)
        {
            // Equip and unequip share one message type; SlotIndex -99 marks an unequip.
            if (fromPlayer == null || msg == null) return;

            bool success;
            if (msg.SlotIndex == -99)
            {
                // Unequip sentinel - RuneId contains the slot as a string
                int slotToUnequip = -1;
                // An empty RuneId keeps -1 and unequips the core. A non-numeric RuneId makes
                // TryParse write 0, which clears the first shard slot.
                if (!string.IsNullOrEmpty(msg.RuneId)) int.TryParse(msg.RuneId, out slotToUnequip);
                success = UnequipRune(fromPlayer, slotToUnequip);
            }
            else
            {
                success = EquipRune(fromPlayer, msg.RuneId, msg.SlotIndex);
            }

            // A refused request still produces a sync, so the client's mirrored state is reset to
            // the server's. Successful paths send their own sync.
            if (!success) SyncToClient(fromPlayer, GetPlayerState(fromPlayer));
        }

        // --- Sync ---

        public void SyncToClient(IServerPlayer player, RuneState state)
        {
            // Sends the full state every time. Empty slots and a missing core go out as empty
            // strings, and unlocked ids, levels and currency go out as three arrays matched by
            // index. Saved builds are not part of the message.
            if (serverCh == null) return;
            var shards = new string[MaxShardSlots];
            for (int i = 0; i < MaxShardSlots; i++)
                shards[i] = state.EquippedShards == null || i >= state.EquippedShards.Length ? "" : state.EquippedShards[i] ?? "";
            var sync = new RuneSyncMessage
            {
                Core = state.EquippedCore ?? "",
                Shards = shards,
                UnlockedIds = state.Unlocked.Keys.ToArray(),
                Levels = state.Unlocked.Values.Select(p => p.Level).ToArray(),
                Currency = state.Unlocked.Values.Select(p => p.Currency).ToArray(),
                EquipCooldownRemaining = GetCooldownRemainingSeconds(player)
            };
            serverCh.SendPacket(sync, player);
        }

        private void OnClientSync(RuneSyncMessage msg)
        {
            // Empty strings from the server become null again, so client code can use the same
            // blank checks as the server.
            var shards = new string[MaxShardSlots];
            if (msg.Shards != null)
                for (int i = 0; i < MaxShardSlots && i < msg.Shards.Length; i++)
                    shards[i] = string.IsNullOrWhiteSpace(msg.Shards[i]) ? null : msg.Shards[i];

            // Replaces the whole client state on every sync. ClientState references taken earlier
            // keep the old snapshot.
            _clientState = new RuneState
            {
                EquippedCore = string.IsNullOrWhiteSpace(msg.Core) ? null : msg.Core,
                EquippedShards = shards
            };
            // Missing level or currency entries default to level 1 and zero currency.
            if (msg.UnlockedIds != null)
                for (int i = 0; i < msg.UnlockedIds.Length; i++)
                    _clientState.Unlocked[msg.UnlockedIds[i]] = new RuneProgress
                    {
                        Level = msg.Levels?.Length > i ? msg.Levels[i] : 1,
                        Currency = msg.Currency?.Length > i ? msg.Currency[i] : 0
                    };

            _clientEquipCooldownRemaining = msg.EquipCooldownRemaining;
            // Stamped with the client's game clock so GUI countdowns can subtract the time elapsed
            // since this sync.
            _clientSyncMs = capi?.World?.ElapsedMilliseconds ?? 0;
            // Raised after every field is updated, so handlers see the complete new state.
            ClientStateUpdated?.Invoke();
        }
    }
}
