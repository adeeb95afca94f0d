using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    // =====================================================================
    // Chat-notify categories: one place that decides "where does the player
    // want to hear about what".
    //
    // Categories are loaded from assets under config/chatnotify.
    //
    // Match fields:
    //   events       notification event ids.
    //   entityTags   the source entity has one of these tags.
    //   targetIds    the source entity's quest target id. Wildcards are allowed.
    //   encounterIds the source encounter id. Wildcards are allowed.
    // =====================================================================

    public class ChatNotifyPrefs : ModSystem
    {
        /// <summary>
        /// Each category's mode is stored under this prefix plus the category code, e.g.
        /// "brinevan:chatnotify:" + "bounty".
        /// </summary>
        public const string AttrPrefix = "brinevan:chatnotify:";   // SyncedTreeAttribute path on the player entity
        public const string ChannelName = "brinevan:chatnotify";

        ICoreClientAPI capi;

        static List<ChatNotifyCategoryDef> categories = new List<ChatNotifyCategoryDef>();
        static Dictionary<string, ChatNotifyCategoryDef> byCode = new Dictionary<string, ChatNotifyCategoryDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Nearby radius from the config files, fallback 150.</summary>
        public static double NearbyRadius { get; private set; } = 150.0;

        public static IReadOnlyList<ChatNotifyCategoryDef> Categories { get { return categories; } }
        static readonly Dictionary<string, Regex> wildcardCache = new Dictionary<string, Regex>(StringComparer.OrdinalIgnoreCase);

        // ---------------- asset loading ----------------

        public override void AssetsLoaded(ICoreAPI api)
        {
            var files = api.Assets.GetMany<ChatNotifyConfigFile>(api.Logger, "config/chatnotify")
                .Select(kv => new KeyValuePair<string, ChatNotifyConfigFile>(kv.Key.ToString(), kv.Value));
            Load(files, msg => api.Logger.Warning(msg));
        }

        /// <summary>Builds the category catalog from the config files, ordered by order. Replaces the previous catalog
        /// and radius. Invalid or duplicate categories are reported through <paramref name="warn"/>.</summary>
        public static void Load(IEnumerable<KeyValuePair<string, ChatNotifyConfigFile>> files, Action<string> warn = null)
        {
            var list = new List<ChatNotifyCategoryDef>();
            var byCodeTmp = new Dictionary<string, ChatNotifyCategoryDef>(StringComparer.OrdinalIgnoreCase);
            double radius = 150.0;

            foreach (var f in files)
            {
                // Only a positive radius counts, and a later file overrides an earlier one; with
                // none, 150 stays.
                if (f.Value?.nearbyRadius is double r && r > 0) radius = r;

                foreach (var c in f.Value?.categories ?? new List<ChatNotifyCategoryDef>())
                {
                    // Matches rejects any entry without events, so a category lacking them could
                    // never resolve and is dropped.
                    if (string.IsNullOrWhiteSpace(c?.code) || c.matches == null || !c.matches.Any(m => m?.events != null && m.events.Length > 0))
                    {
                        warn?.Invoke("[ChatNotify] " + f.Key + ": category without code or matches[].events, skipped");
                        continue;
                    }
                    c.Default = ParseMode(c.defaultMode);

                    ChatNotifyCategoryDef prev;
                    if (byCodeTmp.TryGetValue(c.code, out prev))
                    {
                        warn?.Invoke($"[ChatNotify] {f.Key}: category '{c.code}' defined twice, the later one wins");
                        // Removing the earlier definition keeps exactly one entry per code in the
                        // list.
                        list.Remove(prev);
                    }
                    list.Add(c);
                    byCodeTmp[c.code] = c;
                }
            }
            // The catalog is swapped for new collections rather than edited in place, so a list
            // already handed out through Categories keeps its old contents.
            categories = list.OrderBy(d => d.order).ToList();
            byCode = byCodeTmp;
            NearbyRadius = radius;
        }

        static ChatNotifyMode ParseMode(string s)
        {
            // Null, blank or unknown text falls back to All.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "nearby": return ChatNotifyMode.Nearby;
                case "off": return ChatNotifyMode.Off;
                default: return ChatNotifyMode.All;
            }
        }

        public static ChatNotifyCategoryDef Find(string code)
        {
            ChatNotifyCategoryDef d;
            return code != null && byCode.TryGetValue(code, out d) ? d : null;
        }

        /// <summary>Category of the notification: the matching one with the highest priority, tie-breaker by order. Returns null when none matches.</summary>
        public static ChatNotifyCategoryDef Resolve(ChatNotifyScope scope)
        {
            ChatNotifyCategoryDef best = null;
            foreach (var c in categories)
            {
                bool match = c.matches.Any(m => Matches(m, scope));
                if (!match) continue;
                // Strict greater-than keeps the first of equal priorities, and the list is sorted
                // by order, so the lower order wins ties.
                if (best == null || c.priority > best.priority) best = c;
            }
            return best;
        }

        static bool Matches(ChatNotifyMatch m, ChatNotifyScope scope)
        {
            if (m?.events == null || !m.events.Contains(scope.Event, StringComparer.OrdinalIgnoreCase)) return false;

            // An empty or missing filter list places no restriction; only events is always
            // required.
            if (m.entityTags != null && m.entityTags.Length > 0 && !m.entityTags.Any(t => HasTag(scope.Source, t))) return false;
            if (m.targetIds != null && m.targetIds.Length > 0)
            {
                // A source with no quest target behaviour gives a null id, which never matches a
                // pattern.
                string targetId = scope.Source?.GetBehavior<EntityBehaviorQuestTarget>()?.TargetId;
                if (!m.targetIds.Any(p => WildcardMatch(p, targetId))) return false;
            }
            if (m.encounterIds != null && m.encounterIds.Length > 0 && !m.encounterIds.Any(p => WildcardMatch(p, scope.EncounterId))) return false;
            return true;
        }

        static bool HasTag(Entity entity, string tag)
        {
            // An unregistered tag yields an empty set and counts as no match.
            if (string.IsNullOrWhiteSpace(tag) || entity?.Api?.EntityTagRegistry is not { } registry) return false;
            TagSetFast set = default;
            registry.TryCreateTagSet(ref set, new ReadOnlySpan<string>(ref tag));
            return !set.IsEmpty && entity.Tags.Overlaps(ref set);
        }

        static bool WildcardMatch(string pattern, string value)
        {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(value)) return false;
            // The cache is a plain Dictionary shared by every caller, so reads and inserts are
            // serialized.
            lock (wildcardCache)
            {
                Regex regex;
                if (!wildcardCache.TryGetValue(pattern, out regex))
                {
                    // Only * is a wildcard; everything else is literal and the whole value must
                    // match, so "boss*" matches "Boss_Bear" but not "miniboss".
                    regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    wildcardCache[pattern] = regex;
                }
                return regex.IsMatch(value);
            }
        }

        /// <summary>Value of the player entity's SyncedTreeAttribute. Unset is the category default. "nearby" is not defined for non-nearby categories, so fall back to all for the sake of safety.</summary>
        public static ChatNotifyMode GetMode(Entity playerEntity, ChatNotifyCategoryDef def)
        {
            if (def == null) return ChatNotifyMode.All;
            // Zero means unset and maps to the category default, so a stored 0 resets the choice.
            int v = (playerEntity?.WatchedAttributes as TreeAttribute)?.GetInt(AttrPrefix + def.code, 0) ?? 0;
            ChatNotifyMode m = (v >= 1 && v <= 3) ? (ChatNotifyMode)v : def.Default;
            if (m == ChatNotifyMode.Nearby && !def.nearby) m = ChatNotifyMode.All;
            return m;
        }

        /// <summary>Should <paramref name="sp"/> receive this? Involved players bypass the mode and nearby checks.</summary>
        public static bool ShouldReceive(IServerPlayer sp, ChatNotifyScope scope)
        {
            if (scope == null) return true;              // no scope: sent to everyone
            if (sp == null) return false;
            if (scope.InvolvedUids != null && scope.InvolvedUids.Contains(sp.PlayerUID)) return true;

            var def = scope.Category;
            if (def == null) return true;                // uncategorized: sent to everyone

            var playerEntity = sp.Entity;
            switch (GetMode(playerEntity, def))
            {
                case ChatNotifyMode.Off:
                    return false;
                case ChatNotifyMode.Nearby:
                    // An event with no position is delivered rather than silently dropped.
                    if (scope.Origin == null) return true; // position unknown → do not suppress
                    if (playerEntity?.Pos == null || playerEntity.Pos.Dimension != scope.Dimension) return false;
                    // Distance is horizontal only; height is ignored.
                    double dx = playerEntity.Pos.X - scope.Origin.X, dz = playerEntity.Pos.Z - scope.Origin.Z;
                    // Squared comparison avoids a square root and includes the edge: with radius
                    // 150, dx 90 and dz 120 give 22500, exactly 150², so the player receives it.
                    return dx * dx + dz * dz <= NearbyRadius * NearbyRadius;
                default:
                    return true;
            }
        }

        // ---------------- networking ----------------

        public override void Start(ICoreAPI api)
        {
            // Registered in Start so client and server share the same channel and message type.
            api.Network.RegisterChannel(ChannelName).RegisterMessageType<ChatNotifySetPacket>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            api.Network.GetChannel(ChannelName).SetMessageHandler<ChatNotifySetPacket>((player, packet) =>
            {
                var def = Find(packet?.Category);
                // Unknown categories and out-of-range modes are ignored without a reply; 0 is
                // accepted and clears the choice.
                if (def == null || packet.Mode < 0 || packet.Mode > 3) return;
                var tree = player?.Entity?.WatchedAttributes;
                if (tree == null) return;
                string path = AttrPrefix + def.code;
                tree.SetInt(path, packet.Mode);
                // Without marking the path the new value is not sent to the client.
                tree.MarkPathDirty(path);                 // sync to the client
            });
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
        }

        /// <summary>Client side: asks the server to store the mode for the category.</summary>
        public void SetMode(ChatNotifyCategoryDef def, ChatNotifyMode mode)
        {
            if (def == null) return;
            // Does nothing until StartClientSide has set capi.
            capi?.Network.GetChannel(ChannelName).SendPacket(new ChatNotifySetPacket { Category = def.code, Mode = (int)mode });
        }
    }
}
