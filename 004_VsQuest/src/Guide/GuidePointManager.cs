/*
 * Loads guide point definitions from every matching JSON asset, merges them into one configuration
 * and indexes the points by id. Callers then look points up, resolve their world positions and ask
 * whether a player may use one. IsAvailable runs its checks in a fixed order (dimension, position,
 * distance, visibility, quests, currency, items, cooldown) and reports the first one that fails as
 * a lang key. The config and the point index are static state that Load replaces, so queries made
 * before Load find no points. The availability checks read player state but do not deduct money or
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Systems.Reputation;

namespace VsQuest.Guide
{
    /// <summary>
    /// Loads guide points from every config/guidepoints.json asset and answers
    /// lookup + gating queries. Stateless-per-player; gating reads the player's
    /// watched attributes at call time so adding a matching attribute elsewhere
    /// unlocks the point without coordination here.
    /// </summary>
    public static class GuidePointManager
    {
        /// <summary>
        /// Keyed case-insensitively, so ids such as "Harbor" and "harbor" collide and the later one
        /// wins.
        /// </summary>
        private static readonly Dictionary<string, GuidePoint> points =
            new Dictionary<string, GuidePoint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaced as a whole by each Load; until then it holds a default instance.
        /// </summary>
        public static GuideConfig Config { get; private set; } = new GuideConfig();

        /// <summary>
        /// A live view over the index, so it reflects the next Load without being fetched again.
        /// </summary>
        public static IReadOnlyCollection<GuidePoint> AllPoints => points.Values;

        /// <summary>
        /// Points from all assets are appended in the order the assets are returned, while each
        /// scalar setting is overwritten by any later asset that sets it. Any exception discards
        /// the whole merge, and Config falls back to defaults.
        /// </summary>
        public static void Load(ICoreAPI api)
        {
            try
            {
                var merged = new GuideConfig();
                var data = api.Assets.GetMany("config/guidepoints.json", null, true);
                foreach (var asset in data)
                {
                    string json = Encoding.UTF8.GetString(asset.Data);
                    var parsed = JsonSerializer.Deserialize<GuideConfig>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = JsonCommentHandling.Skip
                    });
                    if (parsed == null) continue;
                    if (parsed.Points != null) merged.Points.AddRange(parsed.Points);
                    // An asset counts as setting a value only when it differs from a fresh
                    // default, so an asset that explicitly writes the default cannot undo an
                    // earlier override.
                    if (parsed.DefaultTooCloseRadius != new GuideConfig().DefaultTooCloseRadius)
                        merged.DefaultTooCloseRadius = parsed.DefaultTooCloseRadius;
                    if (!string.IsNullOrEmpty(parsed.Currency))
                        merged.Currency = parsed.Currency;
                    if (parsed.CooldownSeconds != new GuideConfig().CooldownSeconds)
                        merged.CooldownSeconds = parsed.CooldownSeconds;
                }
                Config = merged;
            }
            catch (Exception e)
            {
                api.Logger.Error("[GuidePointManager] Failed to load config: {0}", e);
                Config = new GuideConfig();
            }

            // The index is rebuilt from the current Config after every load attempt, including a
            // failed one, so it never mixes points from two loads.
            points.Clear();
            if (Config.Points != null)
            {
                foreach (var p in Config.Points)
                {
                    if (string.IsNullOrWhiteSpace(p.Id)) continue;
                    // Entries with blank ids are skipped; a duplicate id overwrites the earlier
                    // entry.
                    points[p.Id] = p;
                }
            }
        }

        public static bool TryGetPoint(string id, out GuidePoint point)
        {
            // id must not be null, because the dictionary lookup throws on a null key.
            return points.TryGetValue(id, out point);
        }

        /// <summary>
        /// Resolve the point's world position. If an anchor is set, read the live
        /// block position from GuideAnchorManager; returns false until the anchor
        /// has been discovered. Otherwise returns the coordinates on the point itself.
        /// </summary>
        public static bool TryGetPosition(GuidePoint point, out Vec3d position)
        {
            position = null;
            if (point == null) return false;

            if (!string.IsNullOrWhiteSpace(point.AnchorBlockCode))
            {
                if (GuideAnchorManager.TryGetPosition(point.AnchorBlockCode, out var bp))
                {
                    // Adds 0.5 to X and Z to aim at the block's horizontal centre while keeping Y
                    // at block level, for example block (10, 64, -3) becomes (10.5, 64, -2.5).
                    position = new Vec3d(bp.X + 0.5, bp.Y, bp.Z + 0.5);
                    return true;
                }
                return false;
            }

            // Fixed coordinates are centred the same way as anchored ones.
            position = new Vec3d(point.X + 0.5, point.Y, point.Z + 0.5);
            return true;
        }

        /// <summary>
        /// Evaluate all gates. Returns true iff the player can currently use the
        /// point. <paramref name="reason"/> is set to the first failing gate's
        /// lang key (e.g. 'guidepoints-too-close'), else null.
        /// </summary>
        public static bool IsAvailable(GuidePoint point, IServerPlayer player, ICoreServerAPI sapi, out string reason)
        {
            // Starts as the locked key, so the early exit for a null point or player reports
            // "locked".
            reason = "guidepoints-locked";
            if (point == null || player?.Entity == null) return false;

            // Dimension + position: fail soft so a point whose anchor hasn't
            // been found yet simply isn't available.
            if (player.Entity.Pos.Dimension != point.Dimension)
            {
                reason = "guidepoints-wrong-dimension";
                return false;
            }
            if (!TryGetPosition(point, out var pos))
            {
                reason = "guidepoints-no-position";
                return false;
            }

            // A per-point radius overrides the config default. Because the comparison is
            // inclusive, a radius of 5 rejects a player who is exactly 5 blocks away.
            float radius = point.TooCloseRadius ?? Config.DefaultTooCloseRadius;
            var playerPos = player.Entity.Pos.XYZ;
            if (playerPos.DistanceTo(pos) <= radius)
            {
                reason = "guidepoints-too-close";
                return false;
            }

            // Holding this privilege skips only the visibility and quest checks. Distance, cost,
            // item and cooldown checks still apply.
            bool hasPriv = player.HasPrivilege(Privilege.controlserver);

            // Visibility gate: attribute-flag path first, falling back to Public
            // for points without an attribute key.
            if (!hasPriv && !string.IsNullOrWhiteSpace(point.RequiredAttributeKey))
            {
                string current = player.Entity.WatchedAttributes.GetString(point.RequiredAttributeKey, "");
                // With no required value, any non-empty attribute value unlocks the point.
                // Otherwise the value must match exactly, case included.
                if (string.IsNullOrWhiteSpace(point.RequiredAttributeValue))
                {
                    if (string.IsNullOrEmpty(current))
                    {
                        reason = "guidepoints-locked";
                        return false;
                    }
                }
                else if (!string.Equals(current, point.RequiredAttributeValue, StringComparison.Ordinal))
                {
                    reason = "guidepoints-locked";
                    return false;
                }
            }
            else if (!point.Public && !hasPriv)
            {
                reason = "guidepoints-locked";
                return false;
            }

            // The quest check runs only when at least one quest list has entries.
            if (!hasPriv && (point.RequiredCompletedQuests?.Count > 0 || point.RequiredCompletedQuestContains?.Count > 0))
            {
                if (!HasCompletedRequiredQuests(player, point))
                {
                    reason = "guidepoints-quest-locked";
                    return false;
                }
            }

            if (point.Cost > 0)
            {
                string currency = GetCurrency(point);
                if (string.IsNullOrWhiteSpace(currency))
                {
                    sapi.Logger.Warning("[GuidePointManager] Point '{0}' has cost {1} but no currency configured — treating as free.",
                        point.Id, point.Cost);
                }
                else
                {
                    var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
                    // If the progression system is not loaded, the balance counts as 0, so any
                    // positive cost fails.
                    int balance = progression?.GetCurrency(player.PlayerUID, currency) ?? 0;
                    if (balance < point.Cost)
                    {
                        reason = "guidepoints-no-money";
                        return false;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(point.ItemCost) && point.ItemCostCount > 0)
            {
                if (!HasItem(player, point.ItemCost, point.ItemCostCount))
                {
                    reason = "guidepoints-no-gear";
                    return false;
                }
            }

            // The cooldown attribute holds an absolute end time in Unix milliseconds of wall-clock
            // time. A missing attribute reads as 0, which means no cooldown.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long cooldownEnd = player.Entity.WatchedAttributes.GetLongSafe("melnevio_teleport_cooldown_until", 0L);
            if (cooldownEnd > now)
            {
                reason = "guidepoints-cooldown";
                return false;
            }

            reason = null;
            return true;
        }

        private static bool HasCompletedRequiredQuests(IServerPlayer player, GuidePoint point)
        {
            // If the player has no completed quests, this returns false even when every
            // requirement entry is blank.
            var completed = player.Entity.WatchedAttributes.GetStringArray("brinevan:playercompleted", Array.Empty<string>());
            if (completed == null || completed.Length == 0) return false;

            if (point.RequiredCompletedQuests != null)
            {
                // Every exact-name requirement must appear among the completed quests. Blank
                // entries are ignored.
                foreach (var req in point.RequiredCompletedQuests)
                {
                    if (string.IsNullOrWhiteSpace(req)) continue;
                    if (!completed.Any(q => string.Equals(q, req, StringComparison.Ordinal))) return false;
                }
            }

            if (point.RequiredCompletedQuestContains != null)
            {
                // Each substring only needs to match some completed quest, and different
                // substrings may match different quests. For example, "wolf" is satisfied by
                // "hunt-wolf-1".
                foreach (var sub in point.RequiredCompletedQuestContains)
                {
                    if (string.IsNullOrWhiteSpace(sub)) continue;
                    if (!completed.Any(q => q.Contains(sub, StringComparison.Ordinal))) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sums matching stack sizes across the hotbar, backpack and character inventories, and
        /// returns as soon as the total reaches count. For example, with count 5, stacks of 3 and 4
        /// succeed on the second slot with a total of 7.
        /// </summary>
        private static bool HasItem(IServerPlayer player, string itemCode, int count)
        {
            if (count <= 0) return true;
            var code = new AssetLocation(itemCode);
            var inventories = new[]
            {
                player.InventoryManager.GetHotbarInventory(),
                player.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName),
                player.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName),
            };
            int total = 0;
            foreach (var inv in inventories)
            {
                // An inventory the player does not have is skipped rather than failing the check.
                if (inv == null) continue;
                foreach (var slot in inv)
                {
                    // Matching uses the full collectible code, so item variants with different
                    // codes count separately.
                    if (slot?.Itemstack?.Collectible?.Code?.Equals(code) == true)
                    {
                        total += slot.Itemstack.StackSize;
                        if (total >= count) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Point's currency → config default → built-in default. Never returns null.
        /// </summary>
        public static string GetCurrency(GuidePoint point)
        {
            // Whitespace-only currency strings are treated as unset at both levels.
            if (!string.IsNullOrWhiteSpace(point.Currency)) return point.Currency;
            if (!string.IsNullOrWhiteSpace(Config.Currency)) return Config.Currency;
            return "melnevio:currency:wayfare";
        }
    }
}
