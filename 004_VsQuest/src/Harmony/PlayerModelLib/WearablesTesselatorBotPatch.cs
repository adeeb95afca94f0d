/*
 * Makes PlayerModelLib's WearablesTesselatorBehavior work on non-player NPCs. TryPatch finds the
 * library type and its private members by reflection and compiles a fast ProcessInventory call. It
 * then installs a prefix on OnTesselation plus hooks on Entity.GetTextureSource,
 * EntityShapeRenderer.TesselateShape and Entity.OnTesselated. TryAttachWearablesTesselator relies
 * on the fields TryPatch resolved, so it only works after a successful TryPatch. For NPCs the
 * OnTesselation prefix replaces the original: it applies the seraph inventory's wearables and
 * caches the result per entity, keyed by an inventory hash. All per-entity state lives in
 * ConditionalWeakTables, so entries go away with their entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using ArcanumLib.Geometry;

namespace VsQuest.Harmony.PlayerModelLib
{
    /// <summary>
    /// Retrofits WearablesTesselatorBehavior onto NPC bot entities so body wearables
    /// render on them, and patches the behavior to handle non-player entities.
    /// </summary>
    public static class WearablesTesselatorBotPatch
    {
        /// <summary>
        /// These are filled by TryPatch. A null value means the lookup failed, and the code that
        /// needs it either was never patched in or returns early.
        /// </summary>
        private static MethodInfo? processInventoryMethod;
        private static FieldInfo? playerEntityField;
        private static FieldInfo? tesselateItemsValueField;
        private static FieldInfo? wearableTexturesField;
        private static FieldInfo? entityBehaviorEntityField;
        private static Type? entityTextureSourceBehaviorType;

        /// <summary>
        /// Cached, compiled accessor for the private ProcessInventory method.
        /// Much faster than per-call reflection in a hot patch.
        /// </summary>
        private static ProcessInventoryRefDelegate? processInventoryDelegate;

        /// <summary>
        /// One entry per entity. All fields are read and written only under a lock on the
        /// entry, so a hit never pairs one inventory's shape with another inventory's hash.
        /// </summary>
        private class CachedWearableShape
        {
            public Shape? Shape;
            public string[]? WillDeleteElements;
            public long Hash;
            /// <summary>
            /// These are the input shape reference and delete list the cached result was built
            /// from. A cache hit needs the same shape instance and an equal delete list, not just
            /// an equal hash.
            /// </summary>
            public Shape? BaseShape;
            public string[]? BaseWillDeleteElements;
        }

        private class CachedTextureSource
        {
            public Vintagestory.API.Client.ITexPositionSource? Source;
            /// <summary>
            /// When true, the entity falls through to the game's own texture source. This is
            /// decided once, at the entity's first lookup.
            /// </summary>
            public bool UseOriginal;
        }

        private class TesselationThrottleState
        {
            /// <summary>
            /// This is an Environment.TickCount64 value in milliseconds; tesselation requests
            /// before it are skipped. A value of 0 means no throttle.
            /// </summary>
            public long Until;
        }

        /// <summary>
        /// The instance is typed as object, so one compiled lambda can call the library's method
        /// without a compile-time reference to its type. The ref parameters carry
        /// ProcessInventory's writes back to the caller.
        /// </summary>
        private delegate void ProcessInventoryRefDelegate(
            object instance, string inventoryId, IInventory inventory,
            ref Shape entityShape, ref string[] willDeleteElements);

        /// <summary>Cache of processed body-wearable shapes keyed by entity + inventory hash.</summary>
        private static readonly ConditionalWeakTable<Entity, CachedWearableShape> wearableShapeCache = new();
        /// <summary>
        /// Holds the texture-source decision per entity, so behavior lookups run once per entity
        /// rather than on every call.
        /// </summary>
        private static readonly ConditionalWeakTable<Entity, CachedTextureSource> textureSourceCache = new();

        /// <summary>Backs off re-tesselation for player-model NPCs.</summary>
        private static readonly ConditionalWeakTable<Entity, TesselationThrottleState> tesselationThrottle = new();

        /// <summary>Tracks entities that already had a WearablesTesselatorBehavior attached.</summary>
        private static readonly ConditionalWeakTable<Entity, object> attachedEntities = new();

        /// <summary>The resolved PlayerModelLib.WearablesTesselatorBehavior runtime type.</summary>
        public static Type? WtType { get; private set; }

        /// <summary>Cached logger so instance-agnostic delegates can log failures.</summary>
        public static ILogger? Logger { get; private set; }

        /// <summary>
        /// Patch WearablesTesselatorBehavior.OnTesselation and its PlayerEntity access.
        /// </summary>
        public static void TryPatch(HarmonyLib.Harmony harmony, ILogger? logger)
        {
            // With the switch off, WtType stays null and TryAttachWearablesTesselator returns
            // false.
            if (!HarmonyPatchSwitches.PlayerModelLibEnabled(HarmonyPatchSwitches.PlayerModelLib_WearablesTesselatorBot)) return;

            Logger = logger;
            try
            {
                // The library is searched for by assembly name among the assemblies loaded at the
                // time this runs.
                var plAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "PlayerModelLib");
                var wtType = plAssembly?.GetType("PlayerModelLib.WearablesTesselatorBehavior");
                if (wtType == null)
                {
                    logger?.Notification("[vsquest] PlayerModelLib not found, skipping WearablesTesselator bot patch.");
                    return;
                }

                WtType = wtType;

                // The exact parameter list, including the by-ref types, is needed to pick this
                // overload.
                var onTesselation = AccessTools.Method(wtType, "OnTesselation", new Type[] {
                    typeof(Shape).MakeByRefType(),
                    typeof(string),
                    typeof(bool).MakeByRefType(),
                    typeof(string[]).MakeByRefType()
                });
                if (onTesselation == null)
                {
                    logger?.Warning("[vsquest] Could not find WearablesTesselatorBehavior.OnTesselation.");
                    // WtType is cleared so attaching is refused. On the later early returns,
                    // TryAttachWearablesTesselator is stopped instead by the null fields it
                    // checks.
                    WtType = null;
                    return;
                }

                processInventoryMethod = AccessTools.Method(wtType, "ProcessInventory", new Type[] {
                    typeof(string),
                    typeof(IInventory),
                    typeof(Shape).MakeByRefType(),
                    typeof(string[]).MakeByRefType()
                });
                if (processInventoryMethod == null)
                {
                    logger?.Warning("[vsquest] Could not find WearablesTesselatorBehavior.ProcessInventory.");
                    return;
                }

                playerEntityField = AccessTools.Field(wtType, "PlayerEntity");
                if (playerEntityField == null)
                {
                    logger?.Warning("[vsquest] Could not find WearablesTesselatorBehavior.PlayerEntity field.");
                    return;
                }

                tesselateItemsValueField = AccessTools.Field(wtType, "TesselateItemsValue");
                if (tesselateItemsValueField == null)
                {
                    logger?.Warning("[vsquest] Could not find WearablesTesselatorBehavior.TesselateItemsValue field.");
                    return;
                }

                wearableTexturesField = AccessTools.Field(wtType, "WearableTextures");
                if (wearableTexturesField == null)
                {
                    logger?.Warning("[vsquest] Could not find WearablesTesselatorBehavior.WearableTextures field.");
                    return;
                }

                // A missing type only disables the texture-source redirect; the other patches
                // still go in.
                entityTextureSourceBehaviorType = plAssembly?.GetType("PlayerModelLib.EntityTextureSourceBehavior");
                if (entityTextureSourceBehaviorType == null)
                {
                    logger?.Warning("[vsquest] Could not find PlayerModelLib.EntityTextureSourceBehavior.");
                }

                // This field is used to bind the entity to a behavior instance created without its
                // constructor.
                entityBehaviorEntityField = AccessTools.Field(typeof(EntityBehavior), "entity");
                if (entityBehaviorEntityField == null)
                {
                    logger?.Warning("[vsquest] Could not find EntityBehavior.entity field.");
                    return;
                }

                // Pre-compile a fast accessor for the private ProcessInventory method.
                CompileDelegates(wtType, logger);

                // From here on, OnTesselation on every WearablesTesselatorBehavior goes through
                // OnTesselationPrefix.
                harmony.Patch(
                    onTesselation,
                    prefix: new HarmonyMethod(typeof(WearablesTesselatorBotPatch), nameof(OnTesselationPrefix))
                );

                // Redirect the texture source lookup of player-model NPCs to their own
                // per-entity texture source behavior.
                var textureSourceMethod = AccessTools.Method(typeof(Vintagestory.API.Common.Entities.Entity), "GetTextureSource");
                // Each of the following hooks is optional and installed on its own; a missing
                // target only logs a warning.
                if (textureSourceMethod != null && entityTextureSourceBehaviorType != null)
                {
                    harmony.Patch(
                        textureSourceMethod,
                        prefix: new HarmonyMethod(typeof(WearablesTesselatorBotPatch), nameof(EntityGetTextureSource_Prefix))
                    );
                }
                else
                {
                    logger?.Warning("[vsquest] Entity.GetTextureSource or EntityTextureSourceBehavior not found — NPC wearable texture-source patch skipped.");
                }

                // Throttle repeated whole-body re-tesselation for player-model NPCs
                // (see EntityShapeRenderer_TesselateShape_Prefix).
                var tesselateMethod = AccessTools.Method(
                    typeof(Vintagestory.GameContent.EntityShapeRenderer), "TesselateShape", new Type[] {
                        typeof(Action<Vintagestory.API.Client.MeshData>),
                        typeof(string[])
                    });
                if (tesselateMethod != null)
                {
                    harmony.Patch(
                        tesselateMethod,
                        prefix: new HarmonyMethod(typeof(WearablesTesselatorBotPatch), nameof(EntityShapeRenderer_TesselateShape_Prefix))
                    );
                }
                else
                {
                    logger?.Warning("[vsquest] EntityShapeRenderer.TesselateShape not found — NPC tesselation throttle patch skipped.");
                }

                // Reset the throttle once an entity has been tesselated,
                // so late-arriving wearable textures aren't suppressed.
                var entityOnTesselated = AccessTools.Method(
                    typeof(Entity), "OnTesselated");
                if (entityOnTesselated != null)
                {
                    // Registered as a postfix, so it runs after Entity.OnTesselated.
                    harmony.Patch(
                        entityOnTesselated,
                        postfix: new HarmonyMethod(typeof(WearablesTesselatorBotPatch), nameof(Entity_OnTesselated_Prefix))
                    );
                }
                else
                {
                    logger?.Warning("[vsquest] Entity.OnTesselated not found — patch skipped.");
                }

                logger?.Notification("[vsquest] Patched WearablesTesselatorBehavior for NPC bots.");
            }
            catch (Exception ex)
            {
                // Anything assigned before the exception stays in place, including WtType and
                // resolved fields.
                logger?.Error("[vsquest] Failed to patch WearablesTesselatorBehavior for bots: {0}", ex);
            }
        }

        /// <summary>
        /// Builds an expression tree that casts the object argument to the behavior type and calls
        /// the private method, passing the by-ref parameters straight through. If compiling fails,
        /// the delegate stays null and OnTesselationPrefix falls back to MethodInfo.Invoke.
        /// </summary>
        private static void CompileDelegates(Type wtType, ILogger? logger)
        {
            try
            {
                // Cache compiled ProcessInventory accessor for fast repeated calls.
                var instanceParam = System.Linq.Expressions.Expression.Parameter(typeof(object), "instance");
                var invIdParam = System.Linq.Expressions.Expression.Parameter(typeof(string), "inventoryId");
                var invParam = System.Linq.Expressions.Expression.Parameter(typeof(IInventory), "inventory");
                var entityShapeParam = System.Linq.Expressions.Expression.Parameter(typeof(Shape).MakeByRefType(), "entityShape");
                var willDeleteParam = System.Linq.Expressions.Expression.Parameter(typeof(string[]).MakeByRefType(), "willDeleteElements");
                var callExpr = System.Linq.Expressions.Expression.Call(
                    System.Linq.Expressions.Expression.Convert(instanceParam, wtType),
                    processInventoryMethod!,
                    invIdParam, invParam, entityShapeParam, willDeleteParam);
                var lambda = System.Linq.Expressions.Expression.Lambda<ProcessInventoryRefDelegate>(
                    callExpr, instanceParam, invIdParam, invParam, entityShapeParam, willDeleteParam);
                processInventoryDelegate = lambda.Compile();
                logger?.Notification("[vsquest] Compiled ProcessInventory delegate.");
            }
            catch (Exception ex)
            {
                logger?.Warning("[vsquest] Could not compile ProcessInventory delegate; falling back to reflection. {0}", ex);
                processInventoryDelegate = null;
            }
        }

        // ── Texture source redirect for NPCs ──
        // Non-player NPCs with the player-model behavior use their own
        // EntityTextureSourceBehavior so they keep their own skins.
        public static bool EntityGetTextureSource_Prefix(
            Vintagestory.API.Common.Entities.Entity __instance,
            ref Vintagestory.API.Client.ITexPositionSource? __result)
        {
            // Players always use the original lookup.
            if (__instance is EntityPlayer) return true;

            // The factory runs once per entity. A behavior added to the entity after its first
            // lookup is not picked up.
            var cached = textureSourceCache.GetValue(__instance, _ =>
            {
                if (__instance.GetBehavior("brinevan:npcplayermodel") == null)
                    return new CachedTextureSource { UseOriginal = true };

                // The behavior is found by name and must implement ITexPositionSource. Otherwise
                // the entity keeps the original lookup.
                var skinBehavior = __instance.GetBehavior("EntityTextureSourceBehavior")
                    as Vintagestory.API.Client.ITexPositionSource;
                if (skinBehavior == null)
                    return new CachedTextureSource { UseOriginal = true };

                return new CachedTextureSource { Source = skinBehavior };
            });

            if (cached.UseOriginal)
                return true;

            // Returning false skips the original method, so the NPC's own skin source is used.
            __result = cached.Source;
            return false;
        }

        // ── Prefix: safely handle WearablesTesselatorBehavior on non-player entities ──
        public static bool OnTesselationPrefix(
            ref Shape entityShape,
            string shapePathForLogging,
            ref bool shapeIsCloned,
            ref string[]? willDeleteElements,
            EntityBehavior __instance)
        {
            var entity = __instance.entity;

            if (entity is EntityPlayer)
            {
                // Players: let the original retrieve + cache body wearables as before.
                return true;
            }

            // From here every path returns false, so the library's original OnTesselation never
            // runs for non-players. Without a seraph inventory, the shape passes through
            // unchanged.
            var sinv = entity.GetBehavior<EntityBehaviorSeraphInventory>();
            var invContainer = sinv?.Inventory;
            if (invContainer == null)
            {
                Logger?.Notification(
                    "[vsquest] WearablesTesselator skipped for {0}: no seraph inventory.",
                    entity.Code);
                return false;
            }

            // Null is turned into an empty array so SequenceEqual and ProcessInventory always get
            // an array.
            willDeleteElements ??= Array.Empty<string>();
            long invHash = ComputeInventoryHash(invContainer);

            var cached = wearableShapeCache.GetValue(entity, _ => new CachedWearableShape());
            // The lock makes the hit check and the cache update atomic per entity.
            lock (cached)
            {
                // For example, swapping a worn hat for a different item code changes the hash and
                // forces a rebuild. The same item moved to another slot also changes it, because
                // slot indices are mixed in.
                if (cached.Hash == invHash && ReferenceEquals(cached.BaseShape, entityShape)
                    && cached.BaseWillDeleteElements != null && cached.BaseWillDeleteElements.SequenceEqual(willDeleteElements))
                {
                    // A copy of the cached shape is returned, flagged as cloned just like the miss
                    // path below.
                    entityShape = CloneShape(cached.Shape!);
                    willDeleteElements = cached.WillDeleteElements;
                    shapeIsCloned = true;
                    return false;
                }

                // Keeps the incoming reference for BaseShape before entityShape is replaced by a
                // clone.
                var inputShape = entityShape;
                // An uncloned input is copied first so wearables never change the caller's shape.
                // shapeIsCloned tells the caller the result is its own copy.
                if (!shapeIsCloned)
                {
                    entityShape = CloneShape(entityShape);
                    shapeIsCloned = true;
                }

                // ProcessInventory works on a second copy. If it throws, entityShape is still the
                // unmodified base clone.
                var workingShape = CloneShape(entityShape);
                var originalWillDelete = willDeleteElements;

                try
                {
                    if (processInventoryDelegate != null)
                    {
                        processInventoryDelegate(__instance, "seraphinventory", invContainer,
                            ref workingShape, ref willDeleteElements!);
                    }
                    else
                    {
                        // Invoke writes by-ref results back into the args array, so the updated
                        // shape and list are read from slots 2 and 3.
                        var args = new object?[] { "seraphinventory", invContainer, workingShape, willDeleteElements };
                        processInventoryMethod!.Invoke(__instance, args);
                        workingShape = (Shape)args[2]! ?? workingShape;
                        willDeleteElements = (string[])args[3]! ?? willDeleteElements;
                    }
                    entityShape = workingShape;
                }
                catch (Exception ex)
                {
                    Logger?.Warning(
                        "[vsquest] WearablesTesselator ProcessInventory failed for {0} (path '{1}', inv slots {2}): {3}. Falling back to base shape.",
                        entity.Code, shapePathForLogging, invContainer.Count, ex);
                    // On failure the original delete list is restored and the base shape is kept.
                    willDeleteElements = originalWillDelete ?? Array.Empty<string>();
                }

                // The fallback result is cached too, so a failing inventory is retried only when
                // its hash changes. The cache stores a copy, and each hit clones again, so callers
                // editing the returned shape never alter the cache.
                cached.Shape = CloneShape(entityShape);
                cached.WillDeleteElements = willDeleteElements;
                cached.Hash = invHash;
                cached.BaseShape = inputShape;
                cached.BaseWillDeleteElements = originalWillDelete;
            }

            return false;
        }

        // ── Throttle NPC re-tesselation ──
        // Player-model NPCs are re-tesselated at most once every 5 seconds,
        // unless the throttle is reset after a tesselation.
        public static bool EntityShapeRenderer_TesselateShape_Prefix(
            Vintagestory.GameContent.EntityShapeRenderer __instance)
        {
            // The renderer's private entity field is read by reflection on each call.
            var entity = HarmonyLib.Traverse.Create(__instance)
                .Field("entity")
                .GetValue<Entity>();
            if (entity == null) return true;

            // Only entities carrying the NPC player-model behavior are throttled; everything else
            // tesselates normally.
            if (entity.GetBehavior("brinevan:npcplayermodel") == null) return true;

            var state = tesselationThrottle.GetValue(entity, _ => new TesselationThrottleState());

            long tick = Environment.TickCount64;
            // Returning false skips the tesselation entirely. For example, a run at tick 10000
            // sets Until to 15000. A request at 12000 is then dropped, while one at 15001 goes
            // through.
            if (state.Until > tick)
            {
                return false;
            }

            state.Until = tick + 5000;
            return true;
        }

        public static void Entity_OnTesselated_Prefix(Entity __instance)
        {
            if (tesselationThrottle.TryGetValue(__instance, out var state))
            {
                // Clearing Until lets the next tesselation request through at once.
                state.Until = 0;
            }
        }

        /// <summary>
        /// Attempt a deep clone first, fall back to basic Clone.
        /// </summary>
        private static Shape CloneShape(Shape shape)
        {
            try
            {
                // A null deep clone falls back to the shape's own Clone.
                return ShapeCloner.DeepClone(shape) ?? shape.Clone();
            }
            catch (Exception ex)
            {
                Logger?.Warning("[vsquest] WearablesTesselator shape clone failed, using original: {0}", ex.Message);
                // On failure the same instance is returned uncloned.
                return shape;
            }
        }

        /// <summary>FNV-style hash over inventory slot indices and item codes.</summary>
        private static long ComputeInventoryHash(IInventory? inv)
        {
            // A null inventory hashes to 0.
            if (inv == null) return 0;
            unchecked
            {
                // These are the 64-bit FNV offset basis and prime, and unchecked lets the
                // multiplications wrap. Only slot indices and item codes are mixed in. Stack size
                // does not affect the hash, and block stacks add only their slot index.
                long hash = 1469598103934665603L;
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    // The index is mixed in even for empty slots, so the slot count and item
                    // positions both change the result.
                    hash ^= i;
                    hash *= 1099511628211L;
                    var stack = slot?.Itemstack;
                    if (stack?.Item != null)
                    {
                        var code = stack.Item.Code?.ToString();
                        if (!string.IsNullOrWhiteSpace(code))
                        {
                            for (int j = 0; j < code.Length; j++)
                            {
                                hash ^= code[j];
                                hash *= 1099511628211L;
                            }
                        }
                    }
                }
                return hash;
            }
        }

        /// <summary>
        /// Create and attach a WearablesTesselatorBehavior instance to an NPC bot entity.
        /// </summary>
        public static bool TryAttachWearablesTesselator(Entity entity)
        {
            if (WtType == null || entity == null) return false;
            if (wearableTexturesField == null || tesselateItemsValueField == null
                || playerEntityField == null || entityBehaviorEntityField == null) return false;

            // Check already-attached behaviors to avoid duplicates
            if (attachedEntities.TryGetValue(entity, out _))
                return true;

            // Existing behaviors are matched by exact runtime type, so a behavior the entity
            // already has from its config is not duplicated.
            var behaviors = entity.SidedProperties?.Behaviors;
            if (behaviors != null)
            {
                foreach (var existing in behaviors)
                {
                    if (existing != null && existing.GetType() == WtType)
                        return true;
                }
            }

            try
            {
                // No constructor runs, so every field the behavior needs is filled in by hand
                // below.
                var instance = (EntityBehavior)FormatterServices.GetUninitializedObject(WtType);

                // Set the private 'entity' field so the tick loop can access it
                entityBehaviorEntityField.SetValue(instance, entity);

                var tesselateItemsValueObj = tesselateItemsValueField.FieldType;
                // The TesselateItemsValue field type is built with a single true argument.
                var tesselateItemsValue = Activator.CreateInstance(tesselateItemsValueObj, new object[] { true });
                tesselateItemsValueField.SetValue(instance, tesselateItemsValue);

                var wearableTexturesObj = wearableTexturesField.FieldType;
                var genericArgs = wearableTexturesObj.GetGenericArguments();
                var dictType = typeof(Dictionary<,>).MakeGenericType(genericArgs);
                var dictInstance = Activator.CreateInstance(dictType);
                // The WearableTextures field type is built by wrapping a new Dictionary with the
                // same generic arguments.
                var wearableTextures = Activator.CreateInstance(wearableTexturesObj, dictInstance);
                wearableTexturesField.SetValue(instance, wearableTextures);

                // A null PlayerEntity marks the behavior as serving a non-player.
                playerEntityField.SetValue(instance, null);
                entity.AddBehavior(instance);
                // The entity is recorded before Initialize runs. If Initialize throws, the
                // behavior stays attached and later calls return true.
                attachedEntities.Add(entity, null!);

                instance.Initialize(entity.Properties, JsonObject.FromJson("{}"));
                instance.AfterInitialized(onFirstSpawn: true);

                // Marking the shape as modified triggers a re-tesselation, so the wearables
                // appear.
                entity.MarkShapeModified();

                QuestLog.Info("player-model",
                    "[vsquest] Attached WearablesTesselatorBehavior to {0}.",
                    entity.Code);
                return true;
            }
            catch (Exception ex)
            {
                QuestLog.Error("player-model",
                    "[vsquest] Failed to attach WearablesTesselatorBehavior to {0}: {1}",
                    entity.Code, ex);
                return false;
            }
        }
    }
}
