using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Context passed to item effects when they are executed.
    /// Combines information from the event source (mob loot, harvest) with the item slot and player.
    /// </summary>
    public class ItemEffectContext
    {
        /// <summary>Server API</summary>
        public ICoreServerAPI sapi { get; set; }

        /// <summary>The player involved (may be null for non-player events)</summary>
        public IServerPlayer player { get; set; }

        /// <summary>The slot containing the item with effects</summary>
        public ItemSlot slot { get; set; }

        /// <summary>The itemstack with effects (same as slot.Itemstack, just for convenience)</summary>
        public ItemStack stack { get; set; }

        /// <summary>Event source identifier (e.g., "mob:deer", "harvest:grain")</summary>
        public string trigger { get; set; }

        /// <summary>Damage source for hit/damage events</summary>
        public DamageSource damageSource { get; set; }

        /// <summary>Damage amount for hit/damage events</summary>
        public float damage { get; set; }

        /// <summary>The other entity involved (target being hit, loot source for harvest, etc.)</summary>
        public Entity otherEntity { get; set; }

        /// <summary>Arguments from the effect definition (parsed from JSON/JToken)</summary>
        public Dictionary<string, object> args { get; set; }

        /// <summary>
        /// Quality-based modifier for effect values.
        /// 1.0 = normal, 2.0 = double (from quality tier), 0.5 = half, etc.
        /// Applied to numeric args like amount-hp, amount-hunger.
        /// </summary>
        public float qualityMultiplier { get; set; } = 1.0f;

        /// <summary>
        /// Ability charge fraction (0..1) at the moment the player released the attack.
        /// Held-item lifecycle dispatch uses this so item effects can scale or gate
        /// abilities; -1 when not applicable.
        /// </summary>
        public float charge { get; set; } = -1f;

        /// <summary>Registry for executing custom/resolver effects from within other effect nodes</summary>
        public ItemEffectRegistry registry { get; set; }

        /// <summary>
        /// Gets a numeric argument with a default value.
        /// Automatically applies quality multiplier for numeric values.
        /// </summary>
        public float GetArgFloat(string key, float defaultValue = 0f)
        {
            if (args != null && args.TryGetValue(key, out object val))
            {
                try
                {
                    // A string value is parsed with the current culture here, unlike
                    // GetArgFloatRaw. A stored null converts to 0 rather than falling back to
                    // defaultValue. Failures are logged and then return defaultValue.
                    float baseVal = Convert.ToSingle(val);
                    // Apply quality multiplier for "amount-" args (HP, hunger, temp, etc.)
                    // Negative values (costs) are divided by it instead
                    if (baseVal >= 0f)
                    {
                        return baseVal * qualityMultiplier;
                    }
                    return baseVal / qualityMultiplier;
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[IItemEffect] non-critical operation failed: {0}", ex);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets an integer argument with a default value (no quality multiplier applied)
        /// </summary>
        public int GetArgInt(string key, int defaultValue = 0)
        {
            if (args != null && args.TryGetValue(key, out object val))
            {
                // A stored null gives 0, not defaultValue. Fractional values are rounded to the
                // nearest integer, with halves going to the even neighbour (2.5 gives 2).
                try { return Convert.ToInt32(val); }
                catch (Exception ex) { QuestLog.Warning("system/errors", "[IItemEffect] non-critical operation failed: {0}", ex); }
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets a float argument without applying the quality multiplier (for ranges, delays, etc.)
        /// </summary>
        public float GetArgFloatRaw(string key, float defaultValue = 0f)
        {
            // Unlike GetArgFloat, a null value returns defaultValue and a conversion failure is
            // swallowed without logging.
            if (args == null || !args.TryGetValue(key, out object val) || val == null) return defaultValue;
            try { return Convert.ToSingle(val, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Gets a string argument with a default value
        /// </summary>
        public string GetArgString(string key, string defaultValue = null)
        {
            if (args != null && args.TryGetValue(key, out object val) && val != null)
            {
                return val.ToString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets a bool argument with a default value
        /// </summary>
        public bool GetArgBool(string key, bool defaultValue = false)
        {
            if (args != null && args.TryGetValue(key, out object val))
            {
                // A stored null gives false, not defaultValue.
                try { return Convert.ToBoolean(val); }
                catch (Exception ex) { QuestLog.Warning("system/errors", "[IItemEffect] non-critical operation failed: {0}", ex); }
            }
            return defaultValue;
        }
    }

    /// <summary>
    /// Definition of a single item effect loaded from JSON/JToken.
    /// Example:
    /// {
    ///   "trigger": "hunt",
    ///   "mode": null,
    ///   "id": "heal",
    ///   "args": { "amount": 3 }
    /// }
    /// </summary>
    public class ItemEffect
    {
        /// <summary>Event trigger ('hunt', 'forage', 'hit', 'boost', etc. or custom like 'mob:deer')</summary>
        public string trigger { get; set; }

        /// <summary>Effect type identifier within the specified trigger</summary>
        public string id { get; set; }

        /// <summary>Optional mode ID - if null, runs regardless of active mode. If set, only runs when that mode is active.</summary>
        public string mode { get; set; }

        /// <summary>Per-player per-effect cooldown in milliseconds. 0 = no cooldown.</summary>
        public long cooldownMs { get; set; }

        /// <summary>Custom arguments for the effect (effect-specific)</summary>
        public Dictionary<string, object> args { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Dispatches effects for an item based on trigger and conditions from its attributes.
    /// Each ActionItem stores its effects in Itemstack.Attributes under "brinevan:effects".
    /// </summary>
    public class ItemEffectDispatcher
    {
        private readonly ItemEffectRegistry registry;
        private readonly ICoreServerAPI sapi;
        private readonly ActionItemAttributeResolver attributeResolver;

        public ItemEffectDispatcher(ItemEffectRegistry registry, ICoreServerAPI sapi, ActionItemAttributeResolver attributeResolver = null)
        {
            this.registry = registry;
            this.sapi = sapi;
            this.attributeResolver = attributeResolver;
        }

        /// <summary>
        /// Dispatch effects for a player and specific trigger.
        /// Only effects matching the current trigger and whose mode condition is met will run.
        /// </summary>
        public bool Dispatch(IServerPlayer player, ItemSlot slot, string trigger, DamageSource damageSource = null, float damage = 0f, Entity otherEntity = null, float charge = -1f)
        {
            if (player == null || slot?.Itemstack == null) return false;
            // Runs before any attribute is read, so whatever it writes is seen by this dispatch.
            attributeResolver?.EnsureActionItemAttributes(slot);

            var attrs = slot.Itemstack.Attributes;
            if (attrs == null) return false;

            string json = attrs.GetString(CyterexAttributes.Effects, null);
            if (string.IsNullOrWhiteSpace(json)) return false;

            List<ItemEffect> effects;
            // The list is deserialized again on every call, so each context gets a fresh args
            // dictionary. Effects cannot carry changes to args over to later dispatches. Malformed
            // JSON makes the whole item return false without logging.
            try { effects = JsonConvert.DeserializeObject<List<ItemEffect>>(json); }
            catch { return false; }

            if (effects == null || effects.Count == 0) return false;

            // Check what mode is currently active on this stack (if any)
            string activeMode = null;
            if (ArcanumLib.Items.ItemModeManager.TryGetActiveModeId(attrs, out var m, CyterexItemModeConfig.Config))
            {
                activeMode = m;
            }

            // Calculate quality multiplier from quality tier (if item has one)
            float qualityMultiplier = 1.0f;
            int qualityTier = attrs.GetInt(CyterexAttributes.QualityTier, ItemQualityService.DefaultTier);
            // Tiers outside the configured range fall back to the default tier. A tier with no
            // entry in QualityMultipliers keeps the multiplier at 1.
            if (qualityTier < ItemQualityService.MinTier || qualityTier > ItemQualityService.MaxTier) qualityTier = ItemQualityService.DefaultTier;

            if (ItemQualityService.QualityMultipliers.TryGetValue(qualityTier, out float mult))
            {
                qualityMultiplier = mult;
            }

            bool anyExecuted = false;

            foreach (var eff in effects)
            {
                if (eff == null) continue;

                // Trigger must match
                if (!string.Equals(eff.trigger, trigger, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Mode must match current active mode (if specified in effect)
                if (!ArcanumLib.Items.ItemModeManager.ShouldRunForMode(eff.mode, activeMode))
                    continue;

                // Ids are matched case-insensitively by the registry. Entries with an unregistered
                // id are skipped quietly.
                if (!registry.TryGet(eff.id, out var effect))
                    continue;

                // Check cooldown if specified
                if (eff.cooldownMs > 0)
                {
                    if (ItemEffectState.IsOnCooldown(sapi, player.Entity, eff.id))
                        continue;
                }

                var ctx = new ItemEffectContext
                {
                    sapi = sapi,
                    player = player,
                    slot = slot,
                    stack = slot.Itemstack,
                    trigger = trigger,
                    damageSource = damageSource,
                    damage = damage,
                    otherEntity = otherEntity,
                    args = eff.args,
                    qualityMultiplier = qualityMultiplier,
                    charge = charge,
                    registry = registry
                };

                try
                {
                    effect.Execute(ctx);
                    // Set only when Execute returns normally, so the result is false if every
                    // matching effect threw.
                    anyExecuted = true;
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[ItemEffectDispatcher] Effect '{0}' failed: {1}", eff.id, ex);
                }

                // The cooldown is set even when Execute threw, so a failing effect is still
                // rate-limited.
                if (eff.cooldownMs > 0)
                {
                    ItemEffectState.SetCooldown(sapi, player.Entity, eff.id, eff.cooldownMs);
                }
            }

            return anyExecuted;
        }

        /// <summary>
        /// Dispatch a trigger event for a player, checking all their inventory slots
        /// </summary>
        public bool DispatchForPlayer(IServerPlayer player, string trigger, DamageSource damageSource = null, float damage = 0f, Entity otherEntity = null)
        {
            // Charge is not passed on, so effects dispatched this way always see charge -1.
            if (player?.Entity == null) return false;

            bool anyExecuted = false;

            // Check hotbar slots first
            var hotbar = player.InventoryManager.GetHotbarInventory();
            if (hotbar != null)
            {
                for (int i = 0; i < hotbar.Count; i++)
                {
                    var slot = hotbar[i];
                    if (slot == null || slot.Empty) continue;

                    if (Dispatch(player, slot, trigger, damageSource, damage, otherEntity))
                        anyExecuted = true;
                }
            }

            // Check equipped inventory slots (character slot)
            var charInv = player.InventoryManager.GetOwnInventory("character");
            if (charInv != null)
            {
                for (int i = 0; i < charInv.Count; i++)
                {
                    var slot = charInv[i];
                    if (slot == null || slot.Empty) continue;

                    if (Dispatch(player, slot, trigger, damageSource, damage, otherEntity))
                        anyExecuted = true;
                }
            }

            // Check backpack inventory
            var backpackInv = player.InventoryManager.GetOwnInventory("backpack");
            if (backpackInv != null)
            {
                for (int i = 0; i < backpackInv.Count; i++)
                {
                    var slot = backpackInv[i];
                    if (slot == null || slot.Empty) continue;

                    if (Dispatch(player, slot, trigger, damageSource, damage, otherEntity))
                        anyExecuted = true;
                }
            }

            return anyExecuted;
        }
    }

    /// <summary>
    /// Registry mapping effect ids to their implementations.
    /// </summary>
    public class ItemEffectRegistry
    {
        private readonly ICoreServerAPI sapi;
        private readonly Dictionary<string, IItemEffect> effects = new(StringComparer.OrdinalIgnoreCase);

        public ItemEffectRegistry(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public void Register(string id, IItemEffect effect)
        {
            // The first registration of an id wins. Later registrations with the same id, in any
            // letter case, are ignored without a message.
            if (string.IsNullOrWhiteSpace(id) || effect == null) return;
            if (effects.ContainsKey(id)) return;
            effects[id] = effect;
            QuestLog.Important("system/errors", "[ItemEffectRegistry] Registered '{0}'", id);
        }

        public bool TryGet(string id, out IItemEffect effect) => effects.TryGetValue(id, out effect);

        /// <summary>
        /// Register all built-in Cyterex item effects.
        /// Includes the master 'ability' persistent lifecycle effect.
        /// </summary>
        public void RegisterBuiltins()
        {
            Register("ability", new AbilityItemEffect());
        }
    }

    /// <summary>
    /// Manages item effect state: counters, cooldowns, accumulators.
    /// Uses EntityAgent (shared logic between players/creatures) via its WatchedAttributes.
    /// Keys are stored in an "brinevan:fx" tree inside the entity's WatchedAttributes.
    /// </summary>
    public static class ItemEffectState
    {
        private const string StateKey = "brinevan:fx";

        /// <summary>Fired when an effect counter/state changes (for UI updates)</summary>
        public static event Action<EntityAgent, string> EffectChanged;

        /// <summary>
        /// Even read-only queries create and store an empty state tree on an entity that has none.
        /// The tree lives in WatchedAttributes, so its keys travel with the entity's watched data.
        /// Keys are prefixed per kind: "cd:" cooldown, "st:" stacks, "ac:" accumulator, "lt:" last
        /// trigger.
        /// </summary>
        private static TreeAttribute GetStateTree(EntityAgent entity)
        {
            var watched = entity?.WatchedAttributes;
            if (watched == null) return null;

            var tree = watched.GetTreeAttribute(StateKey) as TreeAttribute;
            if (tree == null)
            {
                tree = new TreeAttribute();
                watched.SetAttribute(StateKey, tree);
            }
            return tree;
        }

        /// <summary>
        /// Wall-clock UTC time, so cooldowns and stack decay run in real milliseconds, independent
        /// of game time or server pauses.
        /// </summary>
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Check remaining cooldown time in ms (0 = ready)</summary>
        public static long GetCooldownRemaining(ICoreAPI api, EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return 0;

            // Stores the absolute expiry time rather than a duration. With until = 10000 and now =
            // 9400, 600 is returned; once now reaches until, the result is 0.
            string key = "cd:" + effectId;
            long until = tree.GetLongSafe(key, 0L);
            long now = NowMs();
            return until > now ? (until - now) : 0;
        }

        /// <summary>Set cooldown for an effect</summary>
        public static void SetCooldown(ICoreAPI api, EntityAgent entity, string effectId, long durationMs)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return;

            string key = "cd:" + effectId;
            // Overwrites any running cooldown, so the new expiry counts from now and can shorten
            // one already set.
            tree.SetLong(key, NowMs() + durationMs);
            EffectChanged?.Invoke(entity, effectId);
        }

        /// <summary>Check if an effect is on cooldown</summary>
        public static bool IsOnCooldown(ICoreAPI api, EntityAgent entity, string effectId)
        {
            return GetCooldownRemaining(api, entity, effectId) > 0;
        }

        /// <summary>Get current stack count (0 if none)</summary>
        public static int GetStacks(EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return 0;

            string key = "st:" + effectId;
            var node = tree.GetTreeAttribute(key);
            if (node == null) return 0;

            long last = node.GetLongSafe("last", 0L);
            long now = NowMs();
            long decayMs = node.GetLongSafe("decayMs", 0L);

            // Check if stacks should decay
            if (decayMs > 0 && now - last > decayMs)
            {
                // Expired stacks are removed while reading, and no EffectChanged is raised for
                // this.
                tree.RemoveAttribute(key);
                return 0;
            }

            return node.GetInt("count", 0);
        }

        /// <summary>Add stacks to an effect counter</summary>
        public static int AddStack(ICoreAPI api, EntityAgent entity, string effectId, int amount, long decayMs)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return 0;

            string key = "st:" + effectId;
            var node = tree.GetTreeAttribute(key);
            if (node == null)
            {
                node = new TreeAttribute();
                tree.SetAttribute(key, node);
            }

            long now = NowMs();
            long prevDecayMs = node.GetLongSafe("decayMs", 0L);
            bool expired = prevDecayMs > 0 && now - node.GetLongSafe("last", 0L) > prevDecayMs;
            node.SetLong("last", now);
            // Each add replaces the decay window with the latest caller's value and restarts the
            // decay timer for every stack held.
            node.SetLong("decayMs", decayMs);

            int current = expired ? 0 : node.GetInt("count", 0);
            // No clamping: a negative amount can take the count below zero.
            int newCount = current + amount;
            node.SetInt("count", newCount);

            EffectChanged?.Invoke(entity, effectId);
            return newCount;
        }

        /// <summary>Reset stacks for an effect</summary>
        public static void ResetStacks(EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return;

            // EffectChanged fires even when there were no stacks to remove.
            tree.RemoveAttribute("st:" + effectId);
            EffectChanged?.Invoke(entity, effectId);
        }

        /// <summary>Get accumulator value for an effect (for charge bars, etc.)</summary>
        public static float GetAccum(EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return 0f;

            return tree.GetFloat("ac:" + effectId, 0f);
        }

        /// <summary>Add amount to accumulator (current + value)</summary>
        public static float AddAccum(EntityAgent entity, string effectId, float value)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return 0f;

            string key = "ac:" + effectId;
            float current = tree.GetFloat(key, 0f);
            float newVal = current + value;
            // Unlike stacks and cooldowns, accumulator changes raise no EffectChanged. UI that
            // listens for that event is not told about them.
            tree.SetFloat(key, newVal);
            return newVal;
        }

        /// <summary>Reset accumulator to zero</summary>
        public static void ResetAccum(EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return;

            // Writes an explicit 0 instead of removing the key, so the key stays in the tree.
            tree.SetFloat("ac:" + effectId, 0f);
        }

        /// <summary>Get timestamp of last trigger for an effect</summary>
        public static long GetLastTriggerMs(EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return 0L;

            return tree.GetLongSafe("lt:" + effectId, 0L);
        }

        /// <summary>Set timestamp of last trigger for an effect</summary>
        public static void SetLastTriggerMs(ICoreAPI api, EntityAgent entity, string effectId)
        {
            var tree = GetStateTree(entity);
            if (tree == null) return;

            tree.SetLong("lt:" + effectId, NowMs());
        }
    }

    /// <summary>
    /// Root configuration holding the action items.
    /// </summary>
    public class ItemConfig
    {
        public List<ActionItem> actionItems { get; set; } = new();
    }

    /// <summary>
    /// Configuration structure for item quality tiers (multipliers).
    /// </summary>
    public class ItemQualityConfig
    {
        public List<ItemQuality> qualities { get; set; } = new();
    }
}
