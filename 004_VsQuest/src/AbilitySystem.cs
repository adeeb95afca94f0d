/*
 * Runs data-driven abilities on the server. Definitions loaded from mod assets are keyed by id,
 * and each is wrapped in an AbilityBase that shares this system's effect registry, condition
 * registry, target resolver and presets. Game events (kills, deaths, block breaks, inventory slot
 * changes, lethal damage) and a 250 ms tick become AbilityTrigger dispatches. Each dispatch walks
 * every definition carrying that trigger and runs it through CanExecute and then Execute.
 * Per-entity AbilityState, keyed by entity id and then ability id, is created lazily. Execution,
 * charge recharge, toggle ticking and the HUD refresh all share it, and it is dropped when the
 * entity despawns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Services;
using ArcanumLib.Assets;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Generic ability runtime. Loads config/abilities/*.json and
    /// config/abilities/presets.json, tracks per-entity state (cooldown,
    /// charges, stacks), and dispatches triggers to IAbility handlers.
    /// </summary>
    public class AbilitySystem : ModSystem
    {
        /// <summary>
        /// Raised with the player and the ability id only after an ability's TryLethalIntercept
        /// returns true, so the damage value has already been altered by then.
        /// </summary>
        public event Action<EntityPlayer, string> LethalIntercepted;

        /// <summary>
        /// Null until StartServerSide runs. Contexts built elsewhere fall back to it when they lack
        /// an API.
        /// </summary>
        private ICoreServerAPI sapi;

        /// <summary>
        /// Case-insensitive, so "Dash" and "dash" are the same ability. Registering an existing id
        /// replaces the previous definition.
        /// </summary>
        private readonly Dictionary<string, AbilityDef> definitions = new Dictionary<string, AbilityDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One ability object per definition id, built in Register. Only lethal interception and
        /// the tick loop read it; CanExecute and Execute build their own.
        /// </summary>
        private readonly Dictionary<string, IAbility> instances = new Dictionary<string, IAbility>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer key is Entity.EntityId and inner key is the ability id (case-insensitive).
        /// GetState fills it lazily, and RemoveState clears one entity at a time.
        /// </summary>
        private readonly Dictionary<long, Dictionary<string, AbilityState>> entityStates = new Dictionary<long, Dictionary<string, AbilityState>>();

        /// <summary>
        /// The same registry instance is handed to every ability built by CreateAbility.
        /// </summary>
        private readonly AbilityEffectRegistry effectRegistry = new AbilityEffectRegistry();
        private readonly AbilityConditionRegistry conditionRegistry = new AbilityConditionRegistry();

        /// <summary>
        /// Read when CreateAbility runs. Objects stored in instances keep the resolver that was set
        /// at registration time, while CanExecute and Execute pick up the current value.
        /// </summary>
        public ITargetResolver TargetResolver { get; set; }
        /// <summary>
        /// Cleared at each server start and then filled from each mod's presets.json.
        /// </summary>
        public PresetRegistry Presets { get; set; } = new PresetRegistry();

        public AbilityEffectRegistry EffectRegistry => effectRegistry;
        public AbilityConditionRegistry ConditionRegistry => conditionRegistry;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            // Reset presets on each server start so they are reloaded cleanly.
            Presets.Clear();

            // Effects and conditions are registered first, then definitions and presets are
            // loaded, and only then do commands, event handlers and the tick start firing.
            RegisterBuiltInEffects();
            RegisterBuiltInConditions();
            LoadDefinitionsFromAssets(api);
            LoadPresetsFromAssets(api);
            RegisterCommands();
            RegisterEventHandlers();
        }

        // ---------- Commands ----------

        private void RegisterCommands()
        {
            // Admin test hook that requires the give privilege. It runs a single ability on the
            // caller's own entity, with an empty target set.
            sapi.ChatCommands.Create("testability")
                .WithDescription("Test an ability by id and optional trigger. Usage: /testability <abilityId> [trigger]")
                .RequiresPrivilege(Privilege.give)
                .WithArgs(sapi.ChatCommands.Parsers.Word("abilityId"), sapi.ChatCommands.Parsers.OptionalWord("trigger"))
                .HandleWith(CmdTestAbility);
        }

        private TextCommandResult CmdTestAbility(TextCommandCallingArgs args)
        {
            var abilityId = (string)args.Parsers[0].GetValue();
            // An omitted trigger defaults to OnUse. Parsing ignores case, so "onkill" resolves to
            // OnKill, and any name outside the enum is rejected.
            var triggerName = (string)args.Parsers[1].GetValue() ?? "OnUse";
            if (!Enum.TryParse<AbilityTrigger>(triggerName, true, out var trigger))
                return TextCommandResult.Error("Unknown trigger '" + triggerName + "'.");
            // Callers that are not players, such as the console, have no entity to act as the
            // source.
            if (!(args.Caller?.Player is IServerPlayer player))
                return TextCommandResult.Error("Server only.");
            var entity = player.Entity;
            if (entity == null) return TextCommandResult.Error("No entity.");
            var ctx = new AbilityContext
            {
                Sapi = sapi, Api = sapi, Player = player,
                Source = entity, Trigger = trigger,
                Targets = new AbilityTarget()
            };
            // Checked here because TryExecute returns false both for an unknown id and for a
            // refused execution, and the two need different messages.
            if (!definitions.ContainsKey(abilityId))
                return TextCommandResult.Error("Ability '" + abilityId + "' not found.");
            return TextCommandResult.Success(TryExecute(abilityId, ctx)
                ? $"Executed '{abilityId}' with trigger {trigger}."
                : "'" + abilityId + "' did not execute (conditions not met, on cooldown, or no charges).");
        }

        // ---------- Public API ----------

        public bool Register(AbilityDef def)
        {
            // Null definitions and blank ids are refused. State entries that already exist are not
            // touched, so charge settings changed by re-registering only apply to states created
            // afterwards.
            if (def == null || string.IsNullOrWhiteSpace(def.Id)) return false;
            definitions[def.Id] = def;
            instances[def.Id] = CreateAbility(def);
            return true;
        }

        public AbilityDef GetDef(string id)
        {
            // Returns null both for a blank id and for an id that was never registered.
            if (string.IsNullOrWhiteSpace(id)) return null;
            definitions.TryGetValue(id, out var d);
            return d;
        }

        /// <summary>Retrieves existing state without creating a new entry. Returns null if no state exists.</summary>
        public AbilityState TryGetState(Entity entity, string abilityId)
        {
            if (entity == null || string.IsNullOrWhiteSpace(abilityId)) return null;
            if (!entityStates.TryGetValue(entity.EntityId, out var dict)) return null;
            if (!dict.TryGetValue(abilityId, out var state)) return null;
            return state;
        }

        /// <summary>
        /// Returns the existing state or creates one. Charges are seeded only at creation:
        /// MaxCharges 3 with InitialCharges 1 gives max 3 and charges 1, while MaxCharges 0 skips
        /// seeding entirely.
        /// </summary>
        public AbilityState GetState(Entity entity, string abilityId, AbilityDef def = null)
        {
            if (entity == null || string.IsNullOrWhiteSpace(abilityId)) return null;
            if (!entityStates.TryGetValue(entity.EntityId, out var dict))
            {
                dict = new Dictionary<string, AbilityState>(StringComparer.OrdinalIgnoreCase);
                entityStates[entity.EntityId] = dict;
            }
            if (!dict.TryGetValue(abilityId, out var state))
            {
                state = new AbilityState(entity, abilityId);
                dict[abilityId] = state;
                // An explicit def lets callers seed charges from a definition that is not
                // registered. Without one, the registered definition with that id is used.
                if (def == null) definitions.TryGetValue(abilityId, out def);
                if (def != null && def.MaxCharges > 0)
                {
                    state.SetMaxCharges(def.MaxCharges);
                    if (def.InitialCharges > 0) state.SetCharges(def.InitialCharges);
                }
            }
            return state;
        }

        /// <summary>
        /// Drops the state of every ability for this entity at once, including cooldowns and
        /// charges.
        /// </summary>
        public void RemoveState(Entity entity)
        {
            if (entity == null) return;
            entityStates.Remove(entity.EntityId);
        }

        /// <summary>
        /// Looks the id up and delegates. An unknown id returns false without logging.
        /// </summary>
        public bool TryExecute(string abilityId, AbilityContext ctx)
        {
            if (string.IsNullOrWhiteSpace(abilityId) || ctx == null) return false;
            if (!definitions.TryGetValue(abilityId, out var def)) return false;
            return TryExecute(def, ctx);
        }

        /// <summary>
        /// Gates on CanExecute first and then runs Execute. An exception from either is logged and
        /// reported as false instead of propagating to the event that triggered it.
        /// </summary>
        public bool TryExecute(AbilityDef def, AbilityContext ctx)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.Id) || ctx == null || ctx.Source == null) return false;
            if (!CanExecute(def, ctx)) return false;
            try
            {
                return Execute(def, ctx);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[AbilitySystem] Ability '{0}' failed: {1}", def.Id, ex);
                return false;
            }
        }

        public bool CanExecute(AbilityDef def, AbilityContext ctx)
        {
            // Null or blank inputs, or a context with no source entity, are refused before any
            // state is touched.
            if (def == null || string.IsNullOrWhiteSpace(def.Id) || ctx == null || ctx.Source == null) return false;
            var ability = CreateAbility(def);
            if (ability == null) return false;
            // This creates the state entry if it is missing, so even a refused check leaves a
            // state behind. It also writes Def and the API fields into the caller's context.
            var state = GetState(ctx.Source, def.Id, def);
            if (state == null) return false;
            ctx.Def = def;
            if (ctx.Sapi == null) ctx.Sapi = sapi;
            if (ctx.Api == null) ctx.Api = sapi;
            return ability.CanExecute(ctx, state);
        }

        /// <summary>
        /// Runs the ability without gating on conditions, cooldown or charges; callers that need
        /// those go through TryExecute. It returns true whenever the ability's Execute does not
        /// throw.
        /// </summary>
        public bool Execute(AbilityDef def, AbilityContext ctx)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.Id) || ctx == null || ctx.Source == null) return false;
            ctx.Def = def;
            if (ctx.Sapi == null) ctx.Sapi = sapi;
            var ability = CreateAbility(def);
            if (ability == null) return false;
            var state = GetState(ctx.Source, def.Id, def);
            if (state == null) return false;
            try
            {
                ability.Execute(ctx, state);
                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[AbilitySystem] Ability '{0}' failed: {1}", def.Id, ex);
                return false;
            }
        }

        /// <summary>
        /// The same context object is passed, in turn, to every definition that carries the
        /// trigger. Trigger and Source are forced onto it first. With no definitions or a null
        /// source, nothing runs.
        /// </summary>
        public void DispatchEvent(AbilityTrigger trigger, Entity source, AbilityContext context = null)
        {
            if (definitions.Count == 0 || source == null) return;
            if (context == null) context = new AbilityContext();
            context.Trigger = trigger;
            context.Source = source;
            if (context.Sapi == null) context.Sapi = sapi;
            foreach (var entry in definitions)
            {
                var def = entry.Value;
                if (!def.HasTrigger(trigger)) continue;
                // Special trigger: OnHealthBelow checks threshold
                if (trigger == AbilityTrigger.OnHealthBelow &&
                    !IsHealthBelowThreshold(source, def.HealthThresholdRel)) continue;
                // CanExecute assigns Def again, so this only matters for code that reads the
                // context before that point.
                context.Def = def;
                TryExecute(def.Id, context);
            }
        }

        /// <summary>
        /// Offers lethal damage to each OnLethalDamage ability in dictionary order. The first one
        /// that intercepts stops the loop and raises LethalIntercepted. Damage is passed by
        /// reference so the ability can lower it.
        /// </summary>
        public bool TryLethalIntercept(EntityPlayer player, EntityBehaviorHealth health, DamageSource damageSource, ref float damage)
        {
            if (player == null || health == null || definitions.Count == 0) return false;
            var ctx = new AbilityContext
            {
                Sapi = sapi, Api = sapi,
                Player = player.Player as IServerPlayer,
                Source = player,
                DamageSource = damageSource,
                Damage = damage,
                Targets = new AbilityTarget()
            };
            foreach (var entry in definitions)
            {
                var def = entry.Value;
                if (!def.HasTrigger(AbilityTrigger.OnLethalDamage)) continue;
                // Called without a def, so a new state is seeded from the registered definition.
                // Unlike TryExecute, this uses the cached instance.
                var state = GetState(player, def.Id);
                if (!instances.TryGetValue(def.Id, out var ability) || ability == null || state == null) continue;
                ctx.Def = def;
                if (ability.TryLethalIntercept(ctx, state, health, ref damage))
                {
                    LethalIntercepted?.Invoke(player, def.Id);
                    return true;
                }
            }
            return false;
        }

        // ---------- Internals ----------

        private bool IsHealthBelowThreshold(Entity entity, float thresholdRel)
        {
            // The comparison is inclusive: with a threshold of 0.3, a ratio of exactly 0.3
            // matches. An entity with no readable health never matches.
            var hp = AbilityConditionHelper.GetHealthRatio(entity);
            return hp.HasValue && hp.Value <= thresholdRel;
        }

        /// <summary>
        /// Builds a new AbilityBase on each call, wired to the current registries, TargetResolver
        /// and Presets. The method is virtual, so subclasses can return other IAbility types.
        /// </summary>
        protected virtual IAbility CreateAbility(AbilityDef def)
        {
            var a = new AbilityBase(def)
            {
                EffectRegistry = effectRegistry,
                ConditionRegistry = conditionRegistry,
                TargetResolver = TargetResolver,
                Presets = Presets
            };
            return a;
        }

        // ---------- Built-in registrations ----------

        private void RegisterBuiltInEffects()
        {
            // All built-in effects go into this system's own registry, which every ability built
            // here receives.
            effectRegistry.Register(new DamageEffect());
            effectRegistry.Register(new HealEffect());
            effectRegistry.Register(new AreaEffect());
            effectRegistry.Register(new HudDebuffEffect());
            effectRegistry.Register(new SetStateEffect());
            effectRegistry.Register(new StatModifierEffect());
            // Core abilityFramework effects
            effectRegistry.Register(new StatusEffect());
            effectRegistry.Register(new CleanseEffect());
            effectRegistry.Register(new ParticleEffect());
            effectRegistry.Register(new SoundEffect());
            effectRegistry.Register(new AccumulateEffect());
            effectRegistry.Register(new KnockbackEffect());
            effectRegistry.Register(new DefEffect());
            effectRegistry.Register(new SecondChanceEffect());
            effectRegistry.Register(new LethalSaveEffect());
            effectRegistry.Register(new DashImpulseEffect());
            effectRegistry.Register(new RepulseEffect());
            effectRegistry.Register(new ShieldEffect());
            effectRegistry.Register(new LifeDrainEffect());
            effectRegistry.Register(new WoundedMarkEffect());
            // Movement and targeting effects
            effectRegistry.Register(new DashEffect());
            effectRegistry.Register(new TeleportEffect());
            effectRegistry.Register(new TrackerEffect());
            effectRegistry.Register(new VoidZoneEffect());
            effectRegistry.Register(new VoidBarrageEffect());
            effectRegistry.Register(new ShardSwarmEffect());
            effectRegistry.Register(new SandAnchorEffect());
            effectRegistry.Register(new GrabEffect());
            effectRegistry.Register(new HookEffect());
            effectRegistry.Register(new SandWaveEffect());
            effectRegistry.Register(new SandTornadoEffect());
            effectRegistry.Register(new WitheringCurseEffect());
            effectRegistry.Register(new ScarabCloudEffect());
            effectRegistry.Register(new HarvestFruitEffect());
            effectRegistry.Register(new WaterFarmlandEffect());
            effectRegistry.Register(new GatherItemsEffect());
            effectRegistry.Register(new GuidedMissileEffect());
            effectRegistry.Register(new SummonAllyEffect());
            effectRegistry.Register(new ProjectileEffect());
            // Preset-driven VFX and sound
            effectRegistry.Register(new SpawnPresetParticlesEffect());
            effectRegistry.Register(new PlayPresetSoundEffect());
        }

        private void RegisterBuiltInConditions()
        {
            // The first six conditions are generic; the last two serve specific abilities.
            conditionRegistry.Register(new HealthBelowCondition());
            conditionRegistry.Register(new HasItemCondition());
            conditionRegistry.Register(new ChanceCondition());
            conditionRegistry.Register(new IsAliveCondition());
            conditionRegistry.Register(new IsOnGroundCondition());
            conditionRegistry.Register(new IsNpcCondition());
            // Ability-specific conditions
            conditionRegistry.Register(new RipeFruitNearbyCondition());
            conditionRegistry.Register(new UtilityTargetsNearbyCondition());
            // Also register on the static Default registry
            AbilityConditionRegistry.Default.Register(new HealthBelowCondition());
            AbilityConditionRegistry.Default.Register(new HasItemCondition());
            AbilityConditionRegistry.Default.Register(new ChanceCondition());
            AbilityConditionRegistry.Default.Register(new IsAliveCondition());
            AbilityConditionRegistry.Default.Register(new IsOnGroundCondition());
            AbilityConditionRegistry.Default.Register(new IsNpcCondition());
        }

        private void LoadDefinitionsFromAssets(ICoreServerAPI api)
        {
            try
            {
                // Each asset under config/abilities is read as a wrapper holding an abilities
                // array. Later assets overwrite earlier ones with the same id. An exception stops
                // the rest of the pass, but definitions already registered are kept.
                var all = ModAssetLoader.LoadAll<AbilityDefinitionWrapper>(api, "config/abilities");
                foreach (var asset in all)
                {
                    var wrapper = asset.Value;
                    if (wrapper?.abilities == null) continue;
                    foreach (var def in wrapper.abilities)
                    {
                        if (def == null) continue;
                        Register(def);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[AbilitySystem] Failed to load ability definitions: {0}", ex);
            }
        }

        private void LoadPresetsFromAssets(ICoreServerAPI api)
        {
            try
            {
                // Only the fixed path config/abilities/presets.json in each loaded mod's domain is
                // checked. Whatever is found is registered under that mod's id.
                foreach (var mod in api.ModLoader.Mods)
                {
                    if (mod?.Info == null) continue;
                    var modId = mod.Info.ModID;
                    var loc = new AssetLocation(modId + ":config/abilities/presets.json");
                    var asset = api.Assets.TryGet(loc);
                    if (asset == null) continue;
                    var def = asset.ToObject<PresetDefinition>();
                    if (def == null) continue;
                    Presets.Register(modId, def);
                    QuestLog.Important("system/loading",
                        "[AbilitySystem] Loaded presets from '{0}'", loc);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[AbilitySystem] Failed to load presets: {0}", ex);
            }
        }

        /// <summary>
        /// Runs for every online player against every ShowInHud definition. A failure for one
        /// definition is logged and does not stop the others.
        /// </summary>
        private void UpdateHuds()
        {
            if (sapi == null) return;
            var statusSystem = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>(true);
            if (statusSystem?.Registry == null) return;
            var onlinePlayers = QuestOnlinePlayers.All;
            if (onlinePlayers == null) return;
            foreach (var player in onlinePlayers)
            {
                if (player == null) continue;
                foreach (var entry in definitions)
                {
                    var def = entry.Value;
                    if (def == null || !def.ShowInHud) continue;
                    try
                    {
                        TryUpdatePlayerHud(player, def, statusSystem.Registry);
                    }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("system/errors",
                            "[AbilitySystem] HUD update failed for '{0}': {1}", def.Id, ex);
                    }
                }
            }
        }

        private void TryUpdatePlayerHud(IServerPlayer player, AbilityDef def, StatusEffectRegistry registry)
        {
            if (player?.Entity == null || def == null || registry == null) return;
            // Same id format as the entry built in BuildBossDebuffEntry, which lets Remove and
            // AddOrRefresh address the same HUD entry.
            var sid = def.AbilityCode + ":" + player.PlayerUID;
            var matchingSlot = FindMatchingSlot(player, def);
            // With no matching item carried, the entry is removed, so an ability's HUD entry
            // appears only while the required item is present.
            if (matchingSlot?.Itemstack == null)
            {
                registry.Remove(player.PlayerUID, sid);
                return;
            }
            // Creates and seeds state if it is missing, so merely showing the HUD can start an
            // entity's state.
            var state = GetState(player.Entity, def.Id, def);
            if (state == null)
            {
                registry.Remove(player.PlayerUID, sid);
                return;
            }
            var entry = BuildBossDebuffEntry(def, player, matchingSlot, state);
            if (entry == null)
            {
                registry.Remove(player.PlayerUID, sid);
            }
            else
            {
                registry.AddOrRefresh(player.PlayerUID, entry);
            }
        }

        /// <summary>
        /// When both are set, the item code takes precedence and the attribute key is ignored. The
        /// search goes character, then gear, then hotbar, and the first match wins. With neither
        /// set, it returns null.
        /// </summary>
        private ItemSlot FindMatchingSlot(IServerPlayer player, AbilityDef def)
        {
            if (player?.InventoryManager == null) return null;
            var reqCode = def.RequiredItemCode;
            var reqAttr = def.RequiredItemAttributeKey;
            if (string.IsNullOrWhiteSpace(reqCode) && string.IsNullOrWhiteSpace(reqAttr)) return null;
            string[] inventories = { "character", "gear", "hotbar" };
            foreach (var invCode in inventories)
            {
                var inv = player.InventoryManager.GetOwnInventory(invCode);
                if (inv == null) continue;
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    if (slot?.Itemstack == null) continue;
                    if (!string.IsNullOrWhiteSpace(reqCode))
                    {
                        // The comparison uses the full code string including its domain, such as
                        // "game:sword".
                        if (slot.Itemstack.Collectible?.Code?.ToString() == reqCode) return slot;
                    }
                    else if (!string.IsNullOrWhiteSpace(reqAttr))
                    {
                        if (slot.Itemstack.Attributes?.HasAttribute(reqAttr) == true) return slot;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Picks one of three display modes, in priority order: an active cooldown, a count read
        /// from an item attribute, or the state's stack count. Returning null tells the caller to
        /// remove the entry.
        /// </summary>
        private StatusEffectEntry BuildBossDebuffEntry(AbilityDef def, IServerPlayer player, ItemSlot slot, AbilityState state)
        {
            if (def == null || player == null) return null;
            int stacks = 0;
            float remainingSec = -1f;
            float maxDurSec = 0f;
            string colorHex = def.ColorHex ?? "#F59E0B";

            if (state.IsOnCooldown)
            {
                var remMs = state.GetCooldownRemainingMs();
                // With 4500 ms remaining and CooldownSeconds of 0, the timer shows 4.5 s out of
                // 4.5 s. A configured cooldown is used as the bar's full length instead.
                remainingSec = remMs / 1000f;
                maxDurSec = def.CooldownSeconds > 0 ? def.CooldownSeconds : remainingSec;
                colorHex = def.CooldownColorHex ?? "#9CA3AF";
            }
            else if (!string.IsNullOrWhiteSpace(def.RequiredItemAttributeKey) && slot?.Itemstack != null)
            {
                var val = slot.Itemstack.Attributes?.GetFloat(def.RequiredItemAttributeKey, 0f) ?? 0f;
                // The attribute value is truncated: 2.7 shows as 2 stacks, and anything below 1,
                // including a missing attribute, hides the entry.
                if (val < 1f) return null;
                stacks = (int)val;
            }
            else
            {
                stacks = state.GetStacks();
                // HudPersistent keeps the entry visible even at zero stacks. Otherwise, an empty
                // stack count hides it.
                if (stacks <= 0 && !def.HudPersistent) return null;
            }

            return new StatusEffectEntry
            {
                Id = def.AbilityCode + ":" + player.PlayerUID,
                AbilityCode = def.AbilityCode,
                DisplayName = def.NameLangKey,
                Description = def.DescriptionLangKey,
                IconSymbol = def.IconSymbol ?? "⚔",
                ColorHex = colorHex,
                RemainingSec = remainingSec,
                MaxDurationSec = maxDurSec,
                StackCount = stacks,
                IsOnPlayer = true
            };
        }

        /// <summary>
        /// The tick handle is kept for Dispose. Players already online when this runs never fire
        /// PlayerJoin, so their inventory watchers are attached here.
        /// </summary>
        private void RegisterEventHandlers()
        {
            if (sapi == null) return;
            sapi.Event.OnEntityDeath += OnEntityDeath;
            sapi.Event.DidBreakBlock += OnBlockBroken;
            sapi.Event.PlayerJoin += OnPlayerJoin;
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
            sapi.Event.OnEntityDespawn += OnEntityDespawn;
            _abilityTickId = sapi.Event.RegisterGameTickListener(OnAbilityTick, 250);

            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player != null) AttachInventoryEvents(player);
            }
        }

        /// <summary>
        /// Unhooks every server event, the tick listener and all slot handlers, then drops the
        /// equipment snapshots.
        /// </summary>
        public override void Dispose()
        {
            if (sapi != null)
            {
                sapi.Event.OnEntityDeath -= OnEntityDeath;
                sapi.Event.DidBreakBlock -= OnBlockBroken;
                sapi.Event.PlayerJoin -= OnPlayerJoin;
                sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
                sapi.Event.OnEntityDespawn -= OnEntityDespawn;
                if (_abilityTickId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(_abilityTickId);
                    _abilityTickId = 0;
                }
            }

            foreach (var kvp in playerInventoryHandlers)
            {
                // Unsubscribing uses the exact delegate instances stored at attach time; otherwise
                // the handler would stay attached.
                foreach (var (inv, handler) in kvp.Value)
                {
                    try { if (inv != null) inv.SlotModified -= handler; }
                    catch (Exception ex) { QuestLog.Swallow(ex, "quests/quest-events", "[AbilitySystem]"); }
                }
            }
            playerInventoryHandlers.Clear();

            lastEquippedStacks.Clear();

            base.Dispose();
        }

        private void OnEntityDeath(Entity entity, DamageSource src)
        {
            // OnKill triggers for the killer (if player)
            var killer = src?.GetCauseEntity() as EntityPlayer;
            if (killer?.Player is IServerPlayer killerPlayer)
            {
                DispatchEvent(AbilityTrigger.OnKill, killer, new AbilityContext
                {
                    Sapi = sapi, Api = sapi, Player = killerPlayer,
                    Source = killer, Target = entity, DamageSource = src
                });
            }
            // OnDeath triggers for the dying entity (if player)
            if (entity is EntityPlayer deadPlayer && deadPlayer.Player is IServerPlayer deadPlayer2)
            {
                DispatchEvent(AbilityTrigger.OnDeath, deadPlayer, new AbilityContext
                {
                    Sapi = sapi, Api = sapi, Player = deadPlayer2,
                    Source = deadPlayer, DamageSource = src
                });
            }
        }

        private void OnBlockBroken(IServerPlayer byPlayer, int blockId, BlockSelection blockSel)
        {
            if (byPlayer?.Entity == null) return;
            // Position is the broken block's position as a Vec3d, or null when there is no block
            // selection.
            DispatchEvent(AbilityTrigger.OnBlockBreak, byPlayer.Entity, new AbilityContext
            {
                Sapi = sapi, Api = sapi, Player = byPlayer,
                Source = byPlayer.Entity,
                Position = blockSel?.Position?.ToVec3d()
            });
        }

        // ---------- Periodic tick for HUD refresh + charge recharge ----------
        private long _abilityTickId;

        /// <summary>
        /// Runs every 250 ms. It refreshes HUDs, seeds EveryTick states for online players, ticks
        /// active toggles, recharges charges, and then dispatches EveryTick for each player that
        /// holds state.
        /// </summary>
        private void OnAbilityTick(float dt)
        {
            UpdateHuds();

            // EveryTick abilities need a state entry for each online player so the loop below
            // reaches them.
            var everyTickDefs = definitions.Values.Where(d => d.HasTrigger(AbilityTrigger.EveryTick)).ToArray();
            var onlineForTick = QuestOnlinePlayers.All;
            if (onlineForTick != null && everyTickDefs.Length > 0)
            {
                foreach (var online in onlineForTick)
                {
                    if (online?.Entity == null) continue;
                    foreach (var tickDef in everyTickDefs) GetState(online.Entity, tickDef.Id, tickDef);
                }
            }

            if (entityStates.Count == 0) return;
            // Both the outer and inner dictionaries are copied before looping, because OnTick and
            // DispatchEvent can reach GetState, which adds entries while the loop runs.
            foreach (var dict in entityStates.Values.ToArray())
            {
                Entity entity = null;
                foreach (var kvp in dict.ToArray())
                {
                    var state = kvp.Value;
                    // Every state in an inner dictionary belongs to the same entity id, so the
                    // first state supplies the entity for the whole group.
                    if (entity == null) entity = state.Entity;
                    if (!instances.TryGetValue(kvp.Key, out var ability) || ability == null) continue;

                    // Tick toggle-on state
                    if (state.IsActive())
                    {
                        var ctx = new AbilityContext
                        {
                            Sapi = sapi, Api = sapi,
                            Player = (entity as EntityPlayer)?.Player as IServerPlayer,
                            Source = entity,
                            Def = ability.Def,
                            Targets = new AbilityTarget()
                        };
                        // When OnTick returns false, the toggle is switched off, so an active
                        // ability keeps running only as long as its tick keeps reporting true.
                        if (!ability.OnTick(ctx, state, dt)) state.ClearActive();
                    }

                    // Auto-recharge charges
                    int maxCharges = state.GetMaxCharges();
                    int charges = state.GetCharges();
                    if (maxCharges > 0 && charges < maxCharges)
                    {
                        float rechargeCd = ability.Def.ChargeCooldownSeconds;
                        if (rechargeCd > 0)
                        {
                            long lastRecharge = state.GetLastChargeRechargeMs();
                            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            // The first tick after dropping below the maximum only stamps the
                            // time. With a 5 s ChargeCooldownSeconds, a charge spent just before a
                            // tick returns on the first tick at least 5 s later, one charge per
                            // interval.
                            if (lastRecharge <= 0)
                            {
                                state.SetLastChargeRechargeMs(now);
                            }
                            else if (now - lastRecharge >= (long)(rechargeCd * 1000))
                            {
                                state.AddCharges(1);
                                state.SetLastChargeRechargeMs(now);
                            }
                        }
                        else if (!state.IsOnCooldown)
                        {
                            state.SetCharges(maxCharges);
                            state.ClearLastChargeRechargeMs();
                        }
                    }
                    else if (maxCharges > 0 && charges >= maxCharges)
                    {
                        // Once full, the timestamp is cleared, so the next spend starts a fresh
                        // recharge interval instead of counting time spent at full charge.
                        state.ClearLastChargeRechargeMs();
                    }
                }

                // Periodic EveryTick trigger for player abilities
                if (entity is EntityPlayer player)
                {
                    DispatchEvent(AbilityTrigger.EveryTick, player, new AbilityContext
                    {
                        Sapi = sapi, Api = sapi,
                        Player = player.Player as IServerPlayer,
                        Source = player,
                        Targets = new AbilityTarget()
                    });
                }
            }
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            AttachInventoryEvents(player);
        }

        /// <summary>
        /// Despawn wipes all ability state for the entity, including cooldowns and charges.
        /// </summary>
        private void OnEntityDespawn(Entity entity, EntityDespawnData reason) => RemoveState(entity);

        /// <summary>
        /// Slot changes in these three player inventories raise OnEquip and OnUnequip.
        /// </summary>
        private readonly HashSet<string> equipWatchedInventories = new HashSet<string> { "character", "backpack", "hotbar" };
        /// <summary>
        /// Keyed by player UID. Each entry stores the exact delegate given to each inventory so it
        /// can be unsubscribed later.
        /// </summary>
        private readonly Dictionary<string, List<(IInventory inv, Action<int> handler)>> playerInventoryHandlers
            = new Dictionary<string, List<(IInventory, Action<int>)>>();

        private void OnPlayerDisconnect(IServerPlayer player)
        {
            // Handlers are removed and the snapshot is dropped. State entries in entityStates are
            // left to the despawn handler.
            if (player?.PlayerUID == null) return;
            DetachInventoryEvents(player);
            lastEquippedStacks.Remove(player.PlayerUID);
        }

        /// <summary>
        /// The last known stack per slot, per inventory code, per player UID.
        /// OnEquipmentSlotModified compares each slot change against it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ItemStack[]>> lastEquippedStacks = new Dictionary<string, Dictionary<string, ItemStack[]>>();

        private void AttachInventoryEvents(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            // Detaching first keeps a second attach for the same player from subscribing the
            // handlers twice.
            DetachInventoryEvents(player);
            var invMgr = player.InventoryManager;
            if (invMgr == null) return;
            var list = new List<(IInventory, Action<int>)>();
            var equippedByInv = new Dictionary<string, ItemStack[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var invCode in equipWatchedInventories)
            {
                var inv = invMgr.GetOwnInventory(invCode);
                if (inv == null) continue;
                // The weak reference keeps the inventory's handler from holding the player object
                // alive after it is gone.
                var weakPlayer = new WeakReference<IServerPlayer>(player);
                Action<int> handler = (slotIndex) => { if (weakPlayer.TryGetTarget(out var p)) OnEquipmentSlotModified(p, inv, invCode, slotIndex); };
                inv.SlotModified += handler;
                list.Add((inv, handler));
                // Items already in the slots when the snapshot is taken never fire OnEquip; only
                // later changes are compared against them.
                var arr = new ItemStack[inv.Count];
                for (int i = 0; i < inv.Count; i++) arr[i] = inv[i]?.Itemstack;
                equippedByInv[invCode] = arr;
            }
            playerInventoryHandlers[player.PlayerUID] = list;
            lastEquippedStacks[player.PlayerUID] = equippedByInv;
        }

        private void DetachInventoryEvents(IServerPlayer player)
        {
            if (player?.PlayerUID == null) return;
            if (playerInventoryHandlers.TryGetValue(player.PlayerUID, out var list))
            {
                foreach (var (inv, handler) in list)
                {
                    try { if (inv != null) inv.SlotModified -= handler; }
                    catch (Exception ex) { QuestLog.Swallow(ex, "quests/quest-events", "[AbilitySystem]"); }
                }
                playerInventoryHandlers.Remove(player.PlayerUID);
            }
        }

        /// <summary>
        /// Compares the slot's previous and current item codes. A count or attribute change on the
        /// same item fires nothing, while swapping a sword for an axe fires OnUnequip with the
        /// sword stack and then OnEquip with the axe stack.
        /// </summary>
        private void OnEquipmentSlotModified(IServerPlayer player, IInventory inv, string invCode, int slotIndex)
        {
            if (player?.Entity == null || inv == null || slotIndex < 0 || slotIndex >= inv.Count) return;
            if (!lastEquippedStacks.TryGetValue(player.PlayerUID, out var equippedByInv) || !equippedByInv.TryGetValue(invCode, out var oldStacks)) return;
            // The inventory may have grown since the snapshot, so the array is enlarged to the
            // current slot count before indexing.
            if (slotIndex >= oldStacks.Length)
            {
                Array.Resize(ref oldStacks, inv.Count);
                equippedByInv[invCode] = oldStacks;
            }
            var newStack = inv[slotIndex]?.Itemstack;
            var oldStack = oldStacks[slotIndex];
            var oldCode = oldStack?.Collectible?.Code?.ToString();
            var newCode = newStack?.Collectible?.Code?.ToString();
            if (oldCode == newCode) return;
            if (!string.IsNullOrWhiteSpace(oldCode))
            {
                DispatchEvent(AbilityTrigger.OnUnequip, player.Entity, new AbilityContext
                {
                    Sapi = sapi, Api = sapi, Player = player,
                    Source = player.Entity, Stack = oldStack
                });
            }
            if (!string.IsNullOrWhiteSpace(newCode))
            {
                DispatchEvent(AbilityTrigger.OnEquip, player.Entity, new AbilityContext
                {
                    Sapi = sapi, Api = sapi, Player = player,
                    Source = player.Entity, Stack = newStack
                });
            }
            // The snapshot is updated only after a code change; unchanged codes return early and
            // leave the stored stack as it was.
            oldStacks[slotIndex] = newStack;
        }
    }
}
