/*
 * Stores each player's mount ownership in the entity's watched attributes under RootKey. The data
 * is one subtree per mount id holding skin, unlocked skins, distance and an optional name, plus
 * the active mount id under "@active". Read rebuilds a MountPlayerState from that tree, and Write
 * replaces the tree from a state and marks it dirty. ToJson and FromJson carry the same state as
 * JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Mounts.Data
{
    public class MountEntry
    {
        public string Skin = "";
        public List<string> Skins = new();
        public double Distance;
        public string Name = "";
    }

    public class MountPlayerState
    {
        public Dictionary<string, MountEntry> Mounts = new();
        public string Active = "";
        public bool Owns(string mountId) => Mounts.ContainsKey(mountId);
    }

    public static class MountStateStore
    {
        public const string RootKey = "cyterexmounts";
        private const string ActiveKey = "@active";

        public static MountPlayerState Read(IPlayer? player)
        {
            var root = player?.Entity?.WatchedAttributes?.GetTreeAttribute(RootKey);
            var result = new MountPlayerState();
            // A player with no entity or no stored tree reads as an empty state with no active
            // mount.
            if (root == null) return result;
            result.Active = root.GetString(ActiveKey, "") ?? "";
            foreach (var kvp in root)
            {
                var t = root.GetTreeAttribute(kvp.Key);
                // The "@active" entry is a string rather than a tree, so this skip keeps it from
                // becoming a mount.
                if (t == null) continue;
                result.Mounts[kvp.Key] = new MountEntry
                {
                    Skin = t.GetString("skin", "") ?? "",
                    Skins = t["skins"] is StringArrayAttribute a && a.value != null ? a.value.ToList() : new(),
                    Distance = t.GetDouble("distance"),
                    Name = t.GetString("name", "") ?? ""
                };
            }
            return result;
        }

        public static void Write(IPlayer player, MountPlayerState state)
        {
            var wa = player.Entity.WatchedAttributes;
            // A new tree replaces the whole root on each write, so mounts removed from the state
            // vanish from storage.
            var t = new TreeAttribute();
            foreach (var (mountId, e) in state.Mounts)
            {
                TreeAttribute m = new();
                m.SetString("skin", e.Skin);
                // Duplicate skins are removed on save.
                m["skins"] = new StringArrayAttribute(e.Skins.Distinct().ToArray());
                m.SetDouble("distance", e.Distance);
                if (!string.IsNullOrEmpty(e.Name)) m.SetString("name", e.Name);
                t[mountId] = m;
            }
            // The active id is stored only when it names an owned mount; otherwise Read will see
            // "".
            if (!string.IsNullOrEmpty(state.Active) && state.Mounts.ContainsKey(state.Active))
                t.SetString(ActiveKey, state.Active);
            wa[RootKey] = t;
            // Marking the path dirty is what lets the replaced tree be sent to clients.
            wa.MarkPathDirty(RootKey);
        }

        public static string ToJson(MountPlayerState s) => JsonConvert.SerializeObject(s);

        public static MountPlayerState FromJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return new();
            // Malformed JSON, or JSON that deserializes to null, yields an empty state instead of
            // an exception.
            try { return JsonConvert.DeserializeObject<MountPlayerState>(json) ?? new(); } catch { return new(); }
        }
    }
}
