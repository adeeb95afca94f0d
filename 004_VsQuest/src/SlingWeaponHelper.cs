/*
 * Implements a charge-and-release sling weapon by reading a per-item SlingConfig from collectible
 * or stack attributes. The held-interaction handlers are called in order: Start checks ammo and
 * begins aiming, Step advances the drawn render variant and plays a one-time full-charge cue, and
 * then either Cancel or Stop ends the draw. The handlers share state through entity attributes
 * ("aiming", "aimingCancel") and stack attributes ("renderVariant", "slingMaxChargeCue"). Stop
 * throws only when the draw was not cancelled and lasted at least MinChargeSeconds. It then spends
 * ammo found by FindMunitionSlot, spawns the configured projectile entity and wears the sling by
 * one durability.
 */
using ArcanumLib.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using VsQuest.Constants;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Stateless entry points that a sling item's callbacks forward to; every call re-reads the
    /// config from the slot, so attribute changes on the stack take effect on the next event.
    /// </summary>
    public static class SlingWeaponHelper
    {
        /// <summary>
        /// Builds a config from a collectible's type attributes; a null collectible or missing
        /// attributes yields the plain property defaults.
        /// </summary>
        public static SlingConfig GetConfig(CollectibleObject collectible)
        {
            if (collectible?.Attributes == null)
                return new SlingConfig();

            return ReadConfig(collectible.Attributes);
        }

        /// <summary>
        /// Builds a config from a stack: it starts at the SlingConfig property defaults and then
        /// reads the stack's item attributes over them, so a null stack or absent attributes leaves
        /// every default in place.
        /// </summary>
        public static SlingConfig GetConfig(ItemStack stack)
        {
            if (stack == null)
                return new SlingConfig();

            var config = new SlingConfig();
            if (stack.ItemAttributes != null)
                ReadInto(config, stack.ItemAttributes);
            return config;
        }

        public static SlingConfig GetConfig(ItemSlot slot)
        {
            return GetConfig(slot?.Itemstack);
        }

        /// <summary>
        /// Client-only helper text: it lists each registered collectible whose code path equals
        /// AmmoCode as the right-click ammo. It returns null on the server or when no such
        /// collectible exists, so no hint is shown.
        /// </summary>
        public static WorldInteraction[] CreateInteractionHelp(ICoreAPI api, SlingConfig config)
        {
            if (api == null || config == null || !api.IsClient())
                return null;

            var ammoStacks = new List<ItemStack>();
            foreach (var collectible in api.World.Collectibles)
            {
                // Only the path is compared and the domain is ignored, so same-named items from
                // different domains all appear in the hint.
                if (collectible?.Code?.Path == config.AmmoCode)
                {
                    ammoStacks.Add(new ItemStack(collectible, 1));
                }
            }

            if (ammoStacks.Count == 0)
                return null;

            return new[]
            {
                new WorldInteraction
                {
                    ActionLangCode = config.HeldHelpLangKey,
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = ammoStacks.ToArray()
                }
            };
        }

        /// <summary>
        /// Begins a draw only for an unbroken sling whose holder carries enough matching ammo.
        /// Returning false with handling untouched lets the game treat the click as unhandled.
        /// </summary>
        public static bool OnHeldInteractStart(
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            bool firstEvent,
            ref EnumHandHandling handling)
        {
            if (slot?.Itemstack == null || byEntity == null)
                return false;

            var config = GetConfig(slot);
            if (ItemAttributeUtils.IsBroken(slot.Itemstack))
                return false;

            // Ammo is checked here but not taken; it is looked up again and consumed in
            // OnHeldInteractStop.
            var munitionSlot = FindMunitionSlot(byEntity, config);
            if (munitionSlot == null)
                return false;

            if (byEntity.World.IsClient())
            {
                slot.Itemstack.TempAttributes.SetInt("renderVariant", 1);
            }
            // Variant 1 marks the start of the draw, and Step raises it from here. Clearing
            // "aimingCancel" is required because Stop refuses to fire while it is 1, and the
            // previous draw may have left it set.
            slot.Itemstack.Attributes.SetInt("renderVariant", 1);
            byEntity.Attributes.SetInt("aiming", 1);
            byEntity.Attributes.SetInt("aimingCancel", 0);
            // Resets the once-per-draw flag that Step uses to play MaxChargeSound a single time.
            slot.Itemstack.Attributes.SetInt("slingMaxChargeCue", 0);

            if (!string.IsNullOrWhiteSpace(config.AimAnimation))
            {
                var aimAnimSpeed = config.AimAnimationSpeed;
                // Scales the aim animation so that a longer charge plays it slower. For example, a
                // speed of 0.5 with MinChargeSeconds 5 stays at 0.5. With MinChargeSeconds 2 it
                // becomes 0.5*2.5=1.25, and with MinChargeSeconds 1 it would be 2.5, clamped to
                // 1.5. A zero speed or zero charge time keeps the configured speed unchanged.
                if (config.AimAnimationSpeed > 0f && config.MinChargeSeconds > 0f)
                {
                    var chargeBasedSpeed = config.AimAnimationSpeed * (5f / config.MinChargeSeconds);
                    aimAnimSpeed = GameMath.Clamp(chargeBasedSpeed, 0.05f, 1.5f);
                }

                var animMeta = new AnimationMetaData
                {
                    Code = config.AimAnimation,
                    Animation = config.AimAnimation,
                    AnimationSpeed = aimAnimSpeed,
                    EaseInSpeed = 1f,
                    EaseOutSpeed = 1f,
                    WithFpVariant = true
                };
                animMeta.Init();
                byEntity.AnimManager?.StartAnimation(animMeta);
            }

            // Passes the player to PlaySoundAt when the holder is a player; non-player holders
            // pass null.
            IPlayer byPlayer = null;
            var player = byEntity as EntityPlayer;
            if (player != null)
                byPlayer = byEntity.World.PlayerByUid(player.PlayerUID);

            byEntity.World.PlaySoundAt(
                SoundPaths.ToAssetLocation(config.AimSound),
                byEntity,
                byPlayer,
                false,
                config.AimSoundRange,
                1f);

            // Marks the interaction as handled so the default held-use behaviour does not also
            // run.
            handling = EnumHandHandling.PreventDefault;
            return true;
        }

        /// <summary>
        /// Called repeatedly while the button is held; it always returns true so the draw continues
        /// until released or cancelled.
        /// </summary>
        public static bool OnHeldInteractStep(
            float secondsUsed,
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel)
        {
            if (slot?.Itemstack == null || byEntity == null)
                return true;

            var config = GetConfig(slot);

            // RenderVariantMax counts variants from 0, so the highest index is one less. A value
            // of 3 gives a cap of 2, and values of 1 or less collapse the cap to 0.
            var maxVariant = Math.Max(0, config.RenderVariantMax - 1);
            int target;
            // Time-based mode: the variant is the ceiling of seconds times speed. At speed 2, 0.3
            // s gives ceil(0.6)=1 and 0.8 s gives ceil(1.6)=2, capped at maxVariant; 0 s gives 0.
            if (config.RenderVariantSpeed > 0f)
            {
                target = GameMath.Clamp(
                    (int)Math.Ceiling(secondsUsed * config.RenderVariantSpeed),
                    0,
                    maxVariant);
            }
            else if (config.MinChargeSeconds > 0f)
            {
                // Charge-based mode starts at 1 and spreads the rest across MinChargeSeconds. With
                // cap 2 and MinChargeSeconds 5: 2.5 s gives 1+(int)(0.5*1)=1, 5 s gives 2, and 10
                // s gives 3, clamped to 2.
                target = 1 + (int)((secondsUsed / config.MinChargeSeconds) * (maxVariant - 1));
                target = GameMath.Clamp(target, 0, maxVariant);
            }
            else
            {
                // With neither speed nor charge time set, the variant holds at 1, or at 0 when the
                // cap is 0.
                target = Math.Min(1, maxVariant);
            }

            // The previous value is read before overwriting so the hotbar slot is broadcast only
            // when the variant actually changes, not on every step tick.
            var previousVariant = slot.Itemstack.Attributes.GetInt("renderVariant", 0);
            slot.Itemstack.TempAttributes.SetInt("renderVariant", target);
            slot.Itemstack.Attributes.SetInt("renderVariant", target);
            if (previousVariant != target)
            {
                (byEntity as EntityPlayer)?.Player?.InventoryManager.BroadcastHotbarSlot();
            }

            // Server-only cue played when the draw reaches MinChargeSeconds. The
            // "slingMaxChargeCue" flag keeps it to once per draw until Start, Cancel or Stop
            // resets it; a blank MaxChargeSound disables it.
            if (byEntity.World.IsServer() &&
                !string.IsNullOrWhiteSpace(config.MaxChargeSound) &&
                secondsUsed >= config.MinChargeSeconds &&
                slot.Itemstack.Attributes.GetInt("slingMaxChargeCue", 0) == 0)
            {
                byEntity.World.PlaySoundAt(
                    SoundPaths.ToAssetLocation(config.MaxChargeSound),
                    byEntity,
                    null,
                    false,
                    config.MaxChargeSoundRange,
                    config.MaxChargeSoundVolume);
                slot.Itemstack.Attributes.SetInt("slingMaxChargeCue", 1);
            }

            return true;
        }

        /// <summary>
        /// Ends a draw without throwing: it stops aiming, drops the render variant back to 0 and
        /// clears the charge cue. It returns true in every case.
        /// </summary>
        public static bool OnHeldInteractCancel(
            float secondsUsed,
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            EnumItemUseCancelReason cancelReason)
        {
            if (slot?.Itemstack == null || byEntity == null)
                return true;

            var config = GetConfig(slot);

            byEntity.Attributes.SetInt("aiming", 0);
            byEntity.AnimManager.StopAnimation(config.AimAnimation);
            if (byEntity.World.IsClient())
            {
                slot.Itemstack.TempAttributes.RemoveAttribute("renderVariant");
            }
            slot.Itemstack.Attributes.SetInt("renderVariant", 0);
            slot.Itemstack.Attributes.SetInt("slingMaxChargeCue", 0);

            // The hotbar slot is broadcast for every cancel reason except Other.
            if (cancelReason != EnumItemUseCancelReason.Other)
            {
                (byEntity as EntityPlayer)?.Player?.InventoryManager.BroadcastHotbarSlot();
            }

            // Any cancel other than releasing the mouse sets "aimingCancel", which makes the
            // following Stop return before it clears aiming or fires. A mouse release leaves the
            // flag clear so Stop can still throw.
            if (cancelReason != EnumItemUseCancelReason.ReleasedMouse)
            {
                byEntity.Attributes.SetInt("aimingCancel", 1);
            }

            return true;
        }

        /// <summary>
        /// Finishes a draw. It always resets the aim state and schedules the release visuals, but
        /// it throws only when the charge time was met and ammo is still present.
        /// </summary>
        public static void OnHeldInteractStop(
            float secondsUsed,
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel)
        {
            if (slot?.Itemstack == null || byEntity == null)
                return;

            var config = GetConfig(slot);

            // A broken sling or a cancelled draw returns before anything is reset or spent.
            if (ItemAttributeUtils.IsBroken(slot.Itemstack))
                return;

            if (byEntity.Attributes.GetInt("aimingCancel", 0) == 1)
                return;

            byEntity.Attributes.SetInt("aiming", 0);
            byEntity.AnimManager.StopAnimation(config.AimAnimation);
            slot.Itemstack?.Attributes.SetInt("slingMaxChargeCue", 0);

            // Shows variant 2 shortly after release and then returns to 0 after a longer delay, so
            // the 250 ms task runs before the 450 ms one. The keys include the entity id, so
            // separate entities do not share a pending task.
            QuestDeferred.Coalesce(
                $"sling-aim-set-{byEntity.EntityId}",
                () => slot.Itemstack?.Attributes.SetInt("renderVariant", 2),
                250);
            QuestDeferred.Coalesce(
                $"sling-aim-clear-{byEntity.EntityId}",
                () =>
                {
                    if (byEntity.World.IsClient())
                    {
                        slot.Itemstack?.TempAttributes.RemoveAttribute("renderVariant");
                    }
                    slot.Itemstack?.Attributes.SetInt("renderVariant", 0);
                },
                450);
            (byEntity as EntityPlayer)?.Player?.InventoryManager.BroadcastHotbarSlot();

            // An undercharged release ends here: aiming is reset, but no ammo is used and no
            // durability is lost.
            if (secondsUsed < config.MinChargeSeconds)
                return;

            // Ammo is looked up again because the inventory may have changed since Start; it is
            // taken out before the projectile type is resolved.
            var munitionSlot = FindMunitionSlot(byEntity, config);
            if (munitionSlot == null)
                return;

            // Removes AmmoQuantity items as one stack; that stack becomes the projectile's
            // ProjectileStack below.
            var taken = munitionSlot.TakeOut(config.AmmoQuantity);
            munitionSlot.MarkDirty();

            if (byEntity.World.IsServer())
            {
                byEntity.World.PlaySoundAt(
                    SoundPaths.ToAssetLocation(config.ThrowSound),
                    byEntity,
                    null,
                    false,
                    config.ThrowSoundRange,
                    config.ThrowSoundVolume);
            }

            // ProjectileEntityCode is converted with the same asset-location helper as the sounds.
            // An unknown code or a non-projectile entity logs a warning and returns, with the ammo
            // already consumed.
            var entityProperties = byEntity.World.GetEntityType(
                SoundPaths.ToAssetLocation(config.ProjectileEntityCode));
            if (entityProperties == null)
            {
                QuestLog.Warning(
                    "system/errors",
                    "[SlingWeaponHelper] Could not find entity type '{0}'",
                    config.ProjectileEntityCode);
                return;
            }

            var projectile = byEntity.World.ClassRegistry.CreateEntity(entityProperties);
            if (!(projectile is IProjectile projectileEntity))
            {
                QuestLog.Warning(
                    "system/errors",
                    "[SlingWeaponHelper] Entity '{0}' is not a projectile",
                    config.ProjectileEntityCode);
                return;
            }

            // Copies the damage settings from the config onto the projectile and records the sling
            // and the spent ammo stack on it.
            projectileEntity.FiredBy = byEntity;
            projectileEntity.Damage = config.ProjectileDamage;
            projectileEntity.DamageTier = config.ProjectileDamageTier;
            projectileEntity.DamageType = config.ProjectileDamageType;
            projectileEntity.WeaponStack = slot.Itemstack;
            projectileEntity.ProjectileStack = taken;
            projectileEntity.Collectible = config.ProjectileCollectible;

            // Launch speed is the configured multiplier times the holder's blended SpeedStat. For
            // example, with the default 0.5 and a stat that blends to 1, speedRate is 0.5.
            var speedRate = config.ProjectileSpeedMultiplier *
                byEntity.Stats.GetBlended(config.SpeedStat);

            Vintagestory.GameContent.EntityProjectileBase.SpawnProjectile(
                projectile,
                byEntity,
                speedRate,
                config.ProjectileAccuracy,
                config.ProjectileDrop,
                config.ProjectileDeviation,
                config.ProjectileSpread,
                config.ProjectileLifetime);

            // Each successful throw costs the sling one durability point.
            slot.Itemstack.Collectible.DamageItem(byEntity.World, byEntity, slot, 1, true);

            byEntity.AnimManager.StartAnimation(config.ThrowAnimation);

            // The throw animation has no natural end here, so a task keyed per entity stops it 400
            // ms later.
            QuestDeferred.Schedule(
                $"sling-throw-anim-{byEntity.EntityId}",
                () => byEntity.AnimManager.StopAnimation(config.ThrowAnimation),
                400);
        }

        /// <summary>
        /// Adds a damage line to the tooltip from the stack's own "damage" attribute, not from
        /// ProjectileDamage; a value of 0 adds nothing.
        /// </summary>
        public static void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc)
        {
            if (inSlot?.Itemstack == null || dsc == null)
                return;

            var config = GetConfig(inSlot);
            var damage = ItemAttributeUtils.GetAttributeFloat(
                inSlot.Itemstack,
                "damage",
                0f);

            if (damage != 0f)
                dsc.AppendLine(
                    Vintagestory.API.Config.Lang.Get(config.DamageInfoLangKey, damage));
        }

        /// <summary>
        /// Walks the holder's inventory and returns the first non-creative slot whose item path
        /// equals AmmoCode and holds at least AmmoQuantity items. Returning false from the callback
        /// stops the walk at that slot, and null means none qualified.
        /// </summary>
        public static ItemSlot FindMunitionSlot(EntityAgent byEntity, SlingConfig config)
        {
            if (byEntity == null || config == null)
                return null;

            ItemSlot slot = null;
            byEntity.WalkInventory(invslot =>
            {
                // Creative slots are skipped, so their infinite stacks are never counted as ammo.
                if (invslot is ItemSlotCreative)
                    return true;

                if (invslot.Itemstack != null &&
                    invslot.Itemstack.Collectible?.Code?.Path == config.AmmoCode &&
                    invslot.Itemstack.StackSize >= config.AmmoQuantity)
                {
                    slot = invslot;
                    return false;
                }
                return true;
            });

            return slot;
        }

        /// <summary>
        /// JSON read path: every key falls back to a literal that matches the SlingConfig property
        /// initializer, so a missing key and a missing attribute block give the same value.
        /// </summary>
        private static SlingConfig ReadConfig(JsonObject json)
        {
            var config = new SlingConfig();
            ReadInto(config, json);
            return config;
        }

        private static void ReadInto(SlingConfig config, JsonObject json)
        {
            config.AmmoCode = json["ammoCode"].AsString("bone");
            config.AmmoQuantity = json["ammoQuantity"].AsInt(10);
            config.ProjectileEntityCode = json["projectileEntityCode"].AsString("melnevio:ashbolt");
            config.AimAnimation = json["aimAnimation"].AsString("slingaimbalearic");
            config.ThrowAnimation = json["throwAnimation"].AsString("slingthrowbalearic");
            config.AimAnimationSpeed = json["aimAnimationSpeed"].AsFloat(0.5f);
            config.AimSound = json["aimSound"].AsString("game:sounds/bow-draw");
            config.ThrowSound = json["throwSound"].AsString("game:sounds/tool/sling1");
            config.AimSoundRange = json["aimSoundRange"].AsFloat(8);
            config.ThrowSoundRange = json["throwSoundRange"].AsFloat(8);
            config.ThrowSoundVolume = json["throwSoundVolume"].AsFloat(0.3f);
            config.MinChargeSeconds = json["minChargeSeconds"].AsFloat(5);
            config.ProjectileSpeedMultiplier = json["projectileSpeedMultiplier"].AsFloat(0.5f);
            config.ProjectileAccuracy = json["projectileAccuracy"].AsFloat(0.9f);
            config.ProjectileDrop = json["projectileDrop"].AsFloat(-0.2f);
            config.ProjectileDeviation = json["projectileDeviation"].AsFloat(0.1f);
            config.ProjectileSpread = json["projectileSpread"].AsFloat(0.4f);
            config.ProjectileLifetime = json["projectileLifetime"].AsInt(20);
            config.ProjectileDamage = json["projectileDamage"].AsFloat(0f);
            config.ProjectileDamageTier = json["projectileDamageTier"].AsInt(3);
            // An absent, blank or unrecognised damage type falls back to
            // SlingDefaults.ProjectileDamageType.
            config.ProjectileDamageType = ParseDamageType(json["projectileDamageType"].AsString(null), SlingDefaults.ProjectileDamageType);
            config.ProjectileCollectible = json["projectileCollectible"].AsBool(false);
            config.RenderVariantSpeed = json["renderVariantSpeed"].AsFloat(0f);
            config.RenderVariantMax = json["renderVariantMax"].AsInt(3);
            config.MaxChargeSound = json["maxChargeSound"].AsString("game:sounds/tick");
            config.MaxChargeSoundRange = json["maxChargeSoundRange"].AsFloat(8);
            config.MaxChargeSoundVolume = json["maxChargeSoundVolume"].AsFloat(0.5f);
            config.HeldHelpLangKey = json["heldHelpLangKey"].AsString("heldhelp-ashsling");
            config.DamageInfoLangKey = json["damageInfoLangKey"].AsString("sling-piercingdamage");
            config.SpeedStat = json["speedStat"].AsString("bowDrawingStrength");
            config.PostAimVariantSetMs = json["postAimVariantSetMs"].AsInt(250);
            config.PostAimRenderClearMs = json["postAimRenderClearMs"].AsInt(450);
            config.ThrowAnimationStopMs = json["throwAnimationStopMs"].AsInt(400);
        }

        /// <summary>
        /// Tree read path: each key falls back to the value already in config, so this layers over
        /// whatever was read before rather than resetting to the literals.
        /// </summary>
        private static void ReadInto(SlingConfig config, ITreeAttribute tree)
        {
            config.AmmoCode = tree.GetString("ammoCode", config.AmmoCode);
            config.AmmoQuantity = tree.GetInt("ammoQuantity", config.AmmoQuantity);
            config.ProjectileEntityCode = tree.GetString("projectileEntityCode", config.ProjectileEntityCode);
            config.AimAnimation = tree.GetString("aimAnimation", config.AimAnimation);
            config.ThrowAnimation = tree.GetString("throwAnimation", config.ThrowAnimation);
            config.AimAnimationSpeed = tree.GetFloat("aimAnimationSpeed", config.AimAnimationSpeed);
            config.AimSound = tree.GetString("aimSound", config.AimSound);
            config.ThrowSound = tree.GetString("throwSound", config.ThrowSound);
            config.AimSoundRange = tree.GetFloat("aimSoundRange", config.AimSoundRange);
            config.ThrowSoundRange = tree.GetFloat("throwSoundRange", config.ThrowSoundRange);
            config.ThrowSoundVolume = tree.GetFloat("throwSoundVolume", config.ThrowSoundVolume);
            config.MinChargeSeconds = tree.GetFloat("minChargeSeconds", config.MinChargeSeconds);
            config.ProjectileSpeedMultiplier = tree.GetFloat("projectileSpeedMultiplier", config.ProjectileSpeedMultiplier);
            config.ProjectileAccuracy = tree.GetFloat("projectileAccuracy", config.ProjectileAccuracy);
            config.ProjectileDrop = tree.GetFloat("projectileDrop", config.ProjectileDrop);
            config.ProjectileDeviation = tree.GetFloat("projectileDeviation", config.ProjectileDeviation);
            config.ProjectileSpread = tree.GetFloat("projectileSpread", config.ProjectileSpread);
            config.ProjectileLifetime = tree.GetInt("projectileLifetime", config.ProjectileLifetime);
            config.ProjectileDamage = tree.GetFloat("projectileDamage", config.ProjectileDamage);
            config.ProjectileDamageTier = tree.GetInt("projectileDamageTier", config.ProjectileDamageTier);
            config.ProjectileDamageType = ParseDamageType(tree.GetString("projectileDamageType", null), config.ProjectileDamageType);
            config.ProjectileCollectible = tree.GetBool("projectileCollectible", config.ProjectileCollectible);
            config.RenderVariantSpeed = tree.GetFloat("renderVariantSpeed", config.RenderVariantSpeed);
            config.RenderVariantMax = tree.GetInt("renderVariantMax", config.RenderVariantMax);
            config.MaxChargeSound = tree.GetString("maxChargeSound", config.MaxChargeSound);
            config.MaxChargeSoundRange = tree.GetFloat("maxChargeSoundRange", config.MaxChargeSoundRange);
            config.MaxChargeSoundVolume = tree.GetFloat("maxChargeSoundVolume", config.MaxChargeSoundVolume);
            config.HeldHelpLangKey = tree.GetString("heldHelpLangKey", config.HeldHelpLangKey);
            config.DamageInfoLangKey = tree.GetString("damageInfoLangKey", config.DamageInfoLangKey);
            config.SpeedStat = tree.GetString("speedStat", config.SpeedStat);
            config.PostAimVariantSetMs = tree.GetInt("postAimVariantSetMs", config.PostAimVariantSetMs);
            config.PostAimRenderClearMs = tree.GetInt("postAimRenderClearMs", config.PostAimRenderClearMs);
            config.ThrowAnimationStopMs = tree.GetInt("throwAnimationStopMs", config.ThrowAnimationStopMs);
        }

        /// <summary>
        /// Parses the name case-insensitively. Because Enum.TryParse is used, numeric strings are
        /// also accepted, and any text that fails to parse returns defaultValue.
        /// </summary>
        private static EnumDamageType ParseDamageType(string value, EnumDamageType defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            if (Enum.TryParse<EnumDamageType>(value, true, out var parsed))
                return parsed;

            return defaultValue;
        }
    }

    /// <summary>
    /// Settings for one sling. The initializers here are the values used when no attributes are
    /// present and must stay in step with the fallback literals in the JSON ReadInto.
    /// </summary>
    public class SlingConfig
    {
        /// <summary>
        /// Matched against the item code's path only; AmmoQuantity is both the minimum stack size
        /// required and the amount taken per throw.
        /// </summary>
        public string AmmoCode { get; set; } = "bone";
        public int AmmoQuantity { get; set; } = 10;
        public string ProjectileEntityCode { get; set; } = "melnevio:ashbolt";

        public float ProjectileSpeedMultiplier { get; set; } = 0.5f;
        public float ProjectileAccuracy { get; set; } = 0.9f;
        public float ProjectileDrop { get; set; } = -0.2f;
        public float ProjectileDeviation { get; set; } = 0.1f;
        public float ProjectileSpread { get; set; } = 0.4f;
        public int ProjectileLifetime { get; set; } = 20;
        public float ProjectileDamage { get; set; } = 0f;
        public int ProjectileDamageTier { get; set; } = 3;
        public EnumDamageType ProjectileDamageType { get; set; } = Constants.SlingDefaults.ProjectileDamageType;
        public bool ProjectileCollectible { get; set; } = false;

        public string AimAnimation { get; set; } = "slingaimbalearic";
        public string ThrowAnimation { get; set; } = "slingthrowbalearic";
        public float AimAnimationSpeed { get; set; } = 0.5f;
        public string AimSound { get; set; } = "game:sounds/bow-draw";
        public string ThrowSound { get; set; } = "game:sounds/tool/sling1";
        public float AimSoundRange { get; set; } = 8f;
        public float ThrowSoundRange { get; set; } = 8f;
        public float ThrowSoundVolume { get; set; } = 0.3f;
        /// <summary>
        /// Seconds of draw needed before Stop will throw; it also scales the aim animation speed
        /// and the charge-based render variant in Step.
        /// </summary>
        public float MinChargeSeconds { get; set; } = 5f;
        /// <summary>
        /// A value above 0 switches Step to time-based variants and overrides the charge-based
        /// formula.
        /// </summary>
        public float RenderVariantSpeed { get; set; } = 0f;
        public int RenderVariantMax { get; set; } = 3;

        public string MaxChargeSound { get; set; } = "game:sounds/tick";
        public float MaxChargeSoundRange { get; set; } = 8f;
        public float MaxChargeSoundVolume { get; set; } = 0.5f;

        public string HeldHelpLangKey { get; set; } = "heldhelp-ashsling";
        public string DamageInfoLangKey { get; set; } = "sling-piercingdamage";
        /// <summary>
        /// Name of the entity stat blended into launch speed in Stop.
        /// </summary>
        public string SpeedStat { get; set; } = "bowDrawingStrength";

        public int PostAimVariantSetMs { get; set; } = 250;
        public int PostAimRenderClearMs { get; set; } = 450;
        public int ThrowAnimationStopMs { get; set; } = 400;
    }
}
