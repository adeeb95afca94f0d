using ArcanumLib.Common;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Harmony.Items;
using VsQuest.Services;

namespace VsQuest
{
    /// <summary>
    /// Общая механика предметов с дебафом при удержании.
    /// При активации ставим stat-debuff (walkspeed/healingeffectivness/hungerrate/...).
    /// Дополнительно просим StatusEffectHelper показать HUD-иконку с таймером, чтобы игрок
    /// видел что и на сколько он потерял. Регистрация выполняется в дополнение к stat-change,
    /// так что сам механизм debuff'а не меняется.
    /// Через lingerSec — снимаем по времени.
    /// </summary>
    public static class HeldDebuffHelper
    {
        private const string AttrHeldDebuffs = "heldDebuffs";
        private const string AttrLingerSeconds = "lingerSeconds";
        private const string StatKey = "helddebuff";
        private const string EffectType = "helddebuff";

        /// <summary>WatchedAttributes key для момента окончания очистки эффекта.</summary>
        internal const string RegisteredUntilKey = "helddebuff:registereduntil";

        // Entities whose removal callback was scheduled in the current server session.
        private static readonly ConditionalWeakTable<EntityPlayer, object> ScheduledEntities = new ConditionalWeakTable<EntityPlayer, object>();

        /// <summary>
        /// Ленивая проверка истечения debuff'а: сравнение ElapsedMilliseconds
        /// с записанным «registereduntil» и снятие записей из EntityStats.
        /// </summary>
        public static void TryClearExpired(EntityPlayer playerEntity)
        {
            // The lazy clear needs both the watched attributes and the world clock, so it returns
            // early without either.
            if (playerEntity?.WatchedAttributes == null || playerEntity.World == null) return;
            // A value of zero means nothing is registered, because both the clear here and the
            // scheduled callback reset it to zero.
            long until = playerEntity.WatchedAttributes.GetLongSafe(RegisteredUntilKey);
            if (until <= 0) return; // ничего не зарегистрировано — ничего чистить
            long now = playerEntity.World.ElapsedMilliseconds;
            if (now < until && (playerEntity.World.Side != EnumAppSide.Server || ScheduledEntities.TryGetValue(playerEntity, out _))) return; // ещё действует, ничего не пересчитываем

            // This removes every known category rather than only the applied ones, because the
            // applied list is not stored on the player; a category missing from
            // KnownStatCategories stays set.
            foreach (string cat in KnownStatCategories)
            {
                playerEntity.Stats?.Remove(cat, StatKey);
            }
            // The walk speed is recomputed after the walkspeed stat is removed, otherwise the old
            // speed would stay in effect.
            playerEntity.UpdatePlayerWalkSpeed(0.001f);
            playerEntity.WatchedAttributes.SetLong(RegisteredUntilKey, 0L);
            // The path is marked dirty so the reset value is sent to clients.
            playerEntity.WatchedAttributes.MarkPathDirty(RegisteredUntilKey);
        }

        private static bool HasStatValue(EntityStats stats, string category, float value)
        {
            foreach (KeyValuePair<string, EntityFloatStats> categoryDebuffs in stats)
            {
                if (categoryDebuffs.Key != category)
                {
                    continue;
                }

                // This only checks the first entry whose key matches the category and compares
                // floats exactly, so the check succeeds only for the exact value already stored
                // under StatKey.
                return categoryDebuffs.Value.ValuesByKey.TryGetValue(StatKey, out EntityStat<float> value2) && value2.Value == value;
            }
            return false;
        }

        /// <summary>
        /// Прочитать список дебаффов из атрибутов предмета.
        /// </summary>
        public static List<HeldDebuffConfig> ParseDebuffs(Item item)
        {
            var list = new List<HeldDebuffConfig>();
            // With no heldDebuffs array the result is an empty list, and ApplyHeldDebuffs then
            // does nothing.
            var configs = item.Attributes?[AttrHeldDebuffs]?.AsArray();
            if (configs == null || configs.Length == 0) return list;
            foreach (var entry in configs)
            {
                string cat = entry["statCategory"]?.AsString();
                // Entries without a statCategory are skipped because Stats.Set needs a category.
                if (string.IsNullOrWhiteSpace(cat)) continue;
                list.Add(new HeldDebuffConfig
                {
                    StatCategory       = cat,
                    Value              = entry["value"]?.AsFloat(0f) ?? 0f,
                    DisplayNameLangKey = entry["displayNameLangKey"]?.AsString(),
                    DescriptionLangKey = entry["descriptionLangKey"]?.AsString(),
                    IconSymbol         = entry["iconSymbol"]?.AsString("◆") ?? "◆",
                    ColorHex           = entry["colorHex"]?.AsString("#9B2DFF") ?? "#9B2DFF"
                });
            }
            return list;
        }

        public class HeldDebuffConfig
        {
            public string StatCategory;
            public float Value;
            public string DisplayNameLangKey;
            public string DescriptionLangKey;
            public string IconSymbol;
            public string ColorHex;
        }

        public static float GetLingerSeconds(Item item)
        {
            // The linger time defaults to 7 seconds when the item sets no lingerSeconds.
            return item.Attributes?[AttrLingerSeconds]?.AsFloat(7f) ?? 7f;
        }

        /// <summary>
        /// Применить дебаффы удерживаемого предмета и запланировать их снятие.
        /// </summary>
        public static void ApplyHeldDebuffs(ItemSlot slot, EntityAgent byEntity, List<HeldDebuffConfig> debuffs, float lingerSec, string abilityCode)
        {
            // Stats and the removal schedule are only changed on the server; on the client this
            // returns at once.
            if (!byEntity.Api.IsServer()) return;
            var playerEntity = byEntity as EntityPlayer;
            if (playerEntity == null) return;
            var sapi = byEntity.Api as ICoreServerAPI;
            if (sapi == null) return;
            if (debuffs.Count == 0) return;

            // The cast truncates, so for example 7.5 s gives 7500 ms and 0.0005 s gives 0 ms.
            int lingerMs = (int)(lingerSec * 1000f);
            long nowMs = sapi.World.ElapsedMilliseconds;

            // Stats.Set вызываем только когда значение стата ещё не выставлено.
            bool anyStatChanged = false;
            foreach (var d in debuffs)
            {
                // A repeat call with the same value skips Set, which avoids recalculating stats
                // every tick while the item is held.
                if (HasStatValue(playerEntity.Stats, d.StatCategory, d.Value)) continue;
                playerEntity.Stats.Set(d.StatCategory, StatKey, d.Value, persistent: true);
                anyStatChanged = true;
            }
            IServerPlayer serverP = playerEntity.Player as IServerPlayer;
            // Wearable stats are recalculated only when a stat really changed, and only for a
            // server player.
            if (serverP != null && anyStatChanged) WearableStatsPatches.RecalculateWearableStats(serverP);
            if (anyStatChanged) playerEntity.UpdatePlayerWalkSpeed(0.001f);

            // Регистрация HUD-иконки через StatusEffectHelper.
            if (serverP != null && !string.IsNullOrEmpty(serverP.PlayerUID))
            {
                foreach (var d in debuffs)
                {
                    // When there is no lang key, the item code is used as the name, with "debuff"
                    // as a last fallback.
                    string displayName = d.DisplayNameLangKey != null
                        ? Lang.Get(d.DisplayNameLangKey)
                        : slot.Itemstack?.Collectible?.Code?.ToString() ?? "debuff";
                    string tooltip = d.DescriptionLangKey != null
                        ? Lang.Get(d.DescriptionLangKey)
                        : null;
                    StatusEffectHelper.Register(
                        sapi,
                        serverP.PlayerUID,
                        abilityCode,
                        displayName,
                        d.IconSymbol,
                        d.ColorHex,
                        lingerSec,
                        description: tooltip
                    );
                }
            }

            // Снятие планируем только когда прошлая отметка истекает менее чем через секунду.
            long currentUntil = playerEntity.WatchedAttributes.GetLongSafe(RegisteredUntilKey);
            // A new removal is scheduled only when the current deadline is less than a second
            // away. For example, with until at 10000 and now at 9500, 10500 is greater than 10000,
            // so it reschedules. While the item is held, the deadline keeps moving forward,
            // roughly every linger minus one second.
            if (nowMs + 1000 > currentUntil || !ScheduledEntities.TryGetValue(playerEntity, out _))
            {
                ScheduledEntities.GetValue(playerEntity, _ => new object());
                // The key is per entity and per StatKey, so a later call for the same player uses
                // the same key as the earlier callback.
                QuestDeferred.ScheduleCallback(
                    $"effect:{playerEntity.EntityId}:{StatKey}",
                    () =>
                    {
                        // The callback removes every known category, since a later call may
                        // have applied categories other than this call's debuffs list.
                        foreach (string cat in KnownStatCategories)
                        {
                            playerEntity.Stats.Remove(cat, StatKey);
                        }
                        string uid = (playerEntity.Player as IServerPlayer)?.PlayerUID;
                        if (!string.IsNullOrEmpty(uid))
                        {
                            StatusEffectHelper.RemoveByAbility(sapi, uid, abilityCode);
                        }
                        if (playerEntity.Player is IServerPlayer pp)
                            WearableStatsPatches.RecalculateWearableStats(pp);
                        playerEntity.UpdatePlayerWalkSpeed(0.001f);
                        playerEntity.WatchedAttributes.SetLong(RegisteredUntilKey, 0L);
                    },
                    lingerMs);
                // The deadline is written after the callback is scheduled. TryClearExpired
                // compares against this same value.
                playerEntity.WatchedAttributes.SetLong(RegisteredUntilKey, nowMs + lingerMs);
            }
        }

        /// <summary>
        /// Все известные StatCategory, которые снимает ленивая очистка в TryClearExpired.
        /// Дополнять при добавлении новой категории дебаффа.
        /// </summary>
        internal static readonly string[] KnownStatCategories = new string[]
        {
            "walkspeed",
            "healingeffectivness",
            "hungerrate",
            "hungermult",
            "rangedWeaponsAcc",
            "rangedWeaponsSpeed",
            "meleeWeaponsDamage",
            "rangedWeaponsDamage",
            "maxhealthExtraPoints",
            "miningSpeedMult"
        };
    }
}
