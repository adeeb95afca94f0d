/*
 * Keeps display sizes and in-hand transforms edited in game, per item, category and optional type,
 * in a session dictionary, and after every recording rewrites a notes file as its earlier text
 * followed by freshly generated JSON-like patch blocks. EnsureFile loads the file's current text
 * into filePrefix, and each Save writes that prefix plus a timestamped block built from all
 * session entries. Entries without a type are merged into one block per item family and category,
 * with per-variant keys when the family has variants. Type-keyed entries follow in their own
 * section. Without EnsureFile the prefix is empty and Save writes only this session's blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    // Dev tool: sizes and in-hand transforms edited in game are collected here and written out
    // as pasteable patch blocks to a notes file in the mod config folder.
    public static partial class TuningFiles {
        /// <summary>
        /// Set by every successful record and cleared only after a write succeeds or the session is
        /// reset, so it stays true when the file could not be written.
        /// </summary>
        public static bool SizesDirty;
        /// <summary>
        /// Line ending used throughout, matching the "\r\n" written literally in the header and in
        /// SizeBody.
        /// </summary>
        const string NL = "\r\n";

        public static string LogDir => System.IO.Path.Combine(GamePaths.ModConfig, "universaldisplaylib");
        public static string LogPath => System.IO.Path.Combine(LogDir, "display-entries.txt");

        /// <summary>
        /// Writes at most five decimals with a '.' whatever the user's locale. For example
        /// 0.1234567 gives "0.12346" and 2 gives "2". A tiny negative such as -0.000001 can come
        /// out as "-0", which is turned into "0".
        /// </summary>
        public static string Fmt(float v) {
            string s = v.ToString("0.#####", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }
        // Forgets everything recorded this session. What is on disk is untouched.
        public static void ResetSession() {
            SizesDirty = false;
            entries.Clear();
            filePrefix = "";
        }
        /// <summary>
        /// The key is (collectible, type, category). A size and a transform recorded under the same
        /// key therefore land on one Entry and are written together. An empty type is folded into
        /// null, so "" and null share an entry.
        /// </summary>
        static Entry EntryFor(CollectibleObject c, string category, string type) {
            if (string.IsNullOrEmpty(category)) category = "shelf";          // the old default, for safety
            if (string.IsNullOrEmpty(type)) type = null;
            var key = (c, type, category);
            if (!entries.TryGetValue(key, out var e)) entries[key] = e = new Entry { Category = category, Type = type };
            return e;
        }

        /// <summary>
        /// Replaces any earlier size for this key and saves at once. Only this path can announce
        /// the write in chat.
        /// </summary>
        public static void RecordSize(ICoreClientAPI api, CollectibleObject c, Size3f size, string category, string type = null, bool announce = false) {
            if (c == null || size == null) return;
            EntryFor(c, category, type).Size = size;
            SizesDirty = true;
            Save(api, announce);
        }
        /// <summary>
        /// Like RecordSize, but it never announces.
        /// </summary>
        public static void RecordTransform(ICoreClientAPI api, CollectibleObject c, ModelTransform tf, string category, string type = null) {
            if (c == null || tf == null) return;
            EntryFor(c, category, type).Transform = tf;
            SizesDirty = true;
            Save(api, false);
        }
        // Records the transform of the item the editor was opened on, under the category remembered for it.
        public static void RecordTransformEdit(ICoreClientAPI api) {
            var slot = BlockBehaviorDisplaySurfaces.ResolveEditorTarget(api);
            var c = slot?.Itemstack?.Collectible;
            if (c == null) return;
            var category = BlockBehaviorDisplaySurfaces.ResolveEditorCategory(api);
            // Reads the transform the editor applied from the slot's displayable attributes for
            // that category, so it records what is currently shown rather than a value passed in.
            var tf = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, category)?.Transform;
            if (tf == null) return;
            RecordTransform(api, c, tf, category, BlockBehaviorDisplaySurfaces.TypedKeyOf(slot));
        }

        /// <summary>
        /// Clears the prefix first, so any failure below leaves it empty rather than stale.
        /// </summary>
        public static void EnsureFile(ICoreClientAPI api) {
            filePrefix = "";
            try {
                Directory.CreateDirectory(LogDir);
                if (!File.Exists(LogPath)) {
                    // The header is written only when the file does not exist yet; an existing
                    // file keeps its contents.
                    File.WriteAllText(LogPath,
                        "# Universal Display Lib - display entries from the in-game editor.\r\n" +
                        "# Type .udedit and point at an item. Paste a block into that item's\r\n" +
                        "# patch, under the category its surface declares.\r\n" +
                        "# NOTHING HERE IS READ BY THE MOD - it is notes. Delete freely.\r\n" +
                        "# Kept for ever and never tidied automatically; prune it by hand.\r\n\r\n", Encoding.UTF8);
                }
                filePrefix = File.ReadAllText(LogPath);
                // Guarantees the timestamp line of the next Save starts on a line of its own.
                if (filePrefix.Length > 0 && !filePrefix.EndsWith("\n")) filePrefix += NL;
            } catch (Exception ex) { api.Logger.Error("[UniversalDisplayLib] Could not create {0}: {1}", LogPath, ex.Message); }
        }

        // The file is REWRITTEN from the set every time, so an abrupt exit loses nothing already recorded.
        // filePrefix keeps everything else in the file intact.
        public static void Save(ICoreClientAPI api, bool announce) {
            // With nothing recorded the file is left alone and SizesDirty is not touched.
            if (entries.Count == 0) return;
            var sb = new StringBuilder();
            sb.Append("# ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(NL);

            foreach (var family in GroupByFamily()) {
                var members = family.Value;
                // Whether the whole family is keyed by variant is decided from its first member
                // alone.
                bool byType = VariantKey(members[0].Item1) != null;
                // Only the kind this item actually carried: a size-only edit has no transform to
                // contradict, and must not be told one.
                bool hasSize = members.Exists(m => m.Item2.Size != null);
                bool hasTransform = members.Exists(m => m.Item2.Transform != null);
                // A family whose members carry neither a size nor a transform produces no block at
                // all.
                if (!hasSize && !hasTransform) continue;

                sb.Append(family.Key.Item1);
                if (byType && members.Count > 1) sb.Append("   (").Append(members.Count).Append(" variants)");
                sb.Append(NL);
                // The category becomes the JSON key, one block per family and surface.
                sb.Append("\t\t\t\"").Append(family.Key.Item2).Append("\": {").Append(NL);
                if (hasSize) {
                    sb.Append("\t\t\t\t\"").Append(byType ? "sizeByType" : "size").Append("\": {").Append(NL);
                    WriteSection(sb, members, byType, e => e.Size == null ? null : SizeBody(e.Size));
                    // The comma is added only when a transform section follows, so the pasted
                    // object stays valid JSON.
                    sb.Append("\t\t\t\t}").Append(hasTransform ? "," : "").Append(NL);
                }
                if (hasTransform) {
                    sb.Append("\t\t\t\t\"").Append(byType ? "transformByType" : "transform").Append("\": {").Append(NL);
                    WriteSection(sb, members, byType, e => e.Transform == null ? null : TransformBody(e.Transform));
                    sb.Append("\t\t\t\t}").Append(NL);
                }
                sb.Append("\t\t\t}").Append(NL);
            }
            sb.Append(NL);
            // Type-keyed entries come after all family blocks and the blank line.
            WriteTypedEntries(sb);
            try {
                Directory.CreateDirectory(LogDir);
                // The prefix is the file as it was read by EnsureFile, not as last saved. Each
                // save therefore replaces this session's earlier block instead of stacking another
                // one under it.
                File.WriteAllText(LogPath, filePrefix + sb, Encoding.UTF8);
                // Cleared only here, after the write succeeded.
                SizesDirty = false;       // captured and on disk
                if (announce) {
                    api.Logger.Notification("[UniversalDisplayLib] display entries written to {0}", LogPath);
                    api.ShowChatMessage(Lang.Get("universaldisplaylib:size-edit-written", LogPath));
                }
            } catch (Exception ex) {
                api.Logger.Error("[UniversalDisplayLib] Could not write {0}: {1}", LogPath, ex.Message);
                if (announce) api.ShowChatMessage(Lang.Get("universaldisplaylib:size-edit-writefailed"));
            }
        }

        // Appended after the family blocks. These entries belong to a block's TypedDisplayableProps
        // behaviour, keyed by the stack's type, rather than to /attributes/displayable.
        static void WriteTypedEntries(StringBuilder sb) {
            // Only entries with a type and at least a size or a transform are listed here;
            // GroupByFamily skips every typed entry, so each entry is written in exactly one
            // section.
            var typed = new List<KeyValuePair<(CollectibleObject, string, string), Entry>>();
            foreach (var kv in entries)
                if (kv.Value.Type != null && (kv.Value.Size != null || kv.Value.Transform != null)) typed.Add(kv);
            if (typed.Count == 0) return;

            sb.Append(NL);
            sb.Append("# TYPE-KEYED ITEMS (clutter and the like)").Append(NL);
            sb.Append("# NOT patched at /attributes/displayable - these sizes live in the").Append(NL);
            sb.Append("# TypedDisplayableProps behaviour, keyed by the stack's own type.").Append(NL);
            sb.Append("# Keys wildcard-match, so \"pottery/*\" is legal and one entry can cover a family.").Append(NL);
            sb.Append("#   \"op\": \"addmerge\",").Append(NL);
            sb.Append("#   \"path\": \"/behaviors/<n>/properties/displayable/<type, with / written as ~1>\",").Append(NL);
            sb.Append("#   \"file\": \"<domain>:blocktypes/<block>\"").Append(NL);
            sb.Append("# <n> is the index of TypedDisplayableProps in that block's behaviors array.").Append(NL);

            foreach (var kv in typed) {
                var e = kv.Value;
                bool hasT = e.Transform != null;
                // Heading line giving the item code and its type, then the type as the outer JSON
                // key and the category inside it.
                sb.Append(NL).Append((string)kv.Key.Item1.Code).Append("   type: ").Append(e.Type).Append(NL);
                sb.Append("\t\t\t\"").Append(e.Type).Append("\": {").Append(NL);
                sb.Append("\t\t\t\t\"").Append(e.Category).Append("\": {").Append(NL);
                if (e.Size != null) {
                    sb.Append("\t\t\t\t\t\"size\": {").Append(NL);
                    sb.Append(SizeBody(e.Size));
                    // As in Save, the comma appears only when a transform section follows.
                    sb.Append("\t\t\t\t\t}").Append(hasT ? "," : "").Append(NL);
                }
                if (hasT) {
                    sb.Append("\t\t\t\t\t\"transform\": {").Append(NL);
                    sb.Append(TransformBody(e.Transform));
                    sb.Append("\t\t\t\t\t}").Append(NL);
                }
                sb.Append("\t\t\t\t}").Append(NL);
                sb.Append("\t\t\t}").Append(NL);
            }
        }

        // Groups the recorded items by family code (domain and code without variant parts) and category,
        // in the order they were first recorded.
        static List<KeyValuePair<(string, string), List<(CollectibleObject c, Entry e)>>> GroupByFamily() {
            // The order list fixes the output to the order in which groups are first met while
            // walking entries, independent of the groups dictionary.
            var order = new List<(string, string)>();
            var groups = new Dictionary<(string, string), List<(CollectibleObject, Entry)>>();
            foreach (var kv in entries) {
                // Type-keyed entries are written separately, for their behaviour's TypedDisplayableProps.
                if (kv.Value.Type != null) continue;
                // Keying by category as well means the same family edited on two surfaces gives
                // two separate blocks.
                var fam = (FamilyCode(kv.Key.Item1), kv.Value.Category);   // one block per surface too
                if (!groups.TryGetValue(fam, out var list)) { groups[fam] = list = new List<(CollectibleObject, Entry)>(); order.Add(fam); }
                list.Add((kv.Key.Item1, kv.Value));
            }
            var result = new List<KeyValuePair<(string, string), List<(CollectibleObject c, Entry e)>>>();
            foreach (var fam in order) result.Add(new KeyValuePair<(string, string), List<(CollectibleObject c, Entry e)>>(fam, groups[fam]));
            return result;
        }

        // Strip the trailing variant parts (count taken from the live item) so door-south and
        // door-north collect into one block.
        static string FamilyCode(CollectibleObject c) {
            // For example, path "door-south" with one variant splits to ["door","south"] and keeps
            // "door", giving "<domain>:door". When the path has no more parts than the variant
            // count, it is kept whole.
            string path = c.Code.Path;
            int vc = c.VariantStrict?.Count ?? 0;
            if (vc > 0) {
                var parts = path.Split('-');
                if (parts.Length > vc) path = string.Join("-", parts, 0, parts.Length - vc);
            }
            return c.Code.Domain + ":" + path;
        }

        // Without variants the first member's body alone; otherwise one "*-<variant>" block per distinct
        // variant, followed by a "*" fallback holding the first one.
        static void WriteSection(StringBuilder sb, List<(CollectibleObject c, Entry e)> members, bool byType, Func<Entry, string> body) {
            // Without variants only the first member's body is written, since all members share
            // the same unvaried code.
            if (!byType) { sb.Append(body(members[0].e)); return; }
            string first = null;
            var seen = new List<string>();
            // Members whose body is null, or whose variant key is missing or already written, are
            // skipped, so the first member with a given key wins.
            foreach (var (c, e) in members) {
                string text = body(e);
                if (text == null) continue;
                string key = VariantKey(c);
                if (key == null || seen.Contains(key)) continue;
                seen.Add(key);
                if (first == null) first = text;
                // Each entry ends with a comma because the "*" fallback always follows once
                // anything has been written.
                sb.Append("\t\t\t\t\t\"*-").Append(key).Append("\": {").Append(NL).Append(text).Append("\t\t\t\t\t},").Append(NL);
            }
            // For example, door-south then door-north give "*-south", "*-north", and "*" holding
            // the south body.
            if (first != null) {
                sb.Append("\t\t\t\t\t\"*\": {").Append(NL).Append(first).Append("\t\t\t\t\t}").Append(NL);
            }
        }

        /// <summary>
        /// Six tabs put the fields inside the "size" object at the depth used by both Save and
        /// WriteTypedEntries.
        /// </summary>
        static string SizeBody(Size3f s) => "\t\t\t\t\t\t\"width\": " + Fmt(s.Width) + ",\r\n" +
               "\t\t\t\t\t\t\"height\": " + Fmt(s.Height) + ",\r\n" +
               "\t\t\t\t\t\t\"length\": " + Fmt(s.Length) + "\r\n";

        // The item's non-empty variant values joined with '-', or null when it has none.
        static string VariantKey(CollectibleObject c) {
            // For example, variants type=oak and side=south give "oak-south", in the order
            // VariantStrict enumerates them. Empty values are dropped.
            var vs = c?.VariantStrict;
            if (vs == null || vs.Count == 0) return null;
            var parts = new List<string>(vs.Count);
            foreach (var kv in vs) if (!string.IsNullOrEmpty(kv.Value)) parts.Add(kv.Value);
            return parts.Count == 0 ? null : string.Join("-", parts);
        }

        // A uniform scaleXYZ is written as the plain "scale".
        static string ScaleJson(ModelTransform t) {
            // Axes within 0.0001 of each other count as uniform, so (1, 1, 1.00005) is written as
            // "scale": 1, using the X value.
            var s = t.ScaleXYZ;
            return System.Math.Abs(s.X - s.Y) < 0.0001f && System.Math.Abs(s.Y - s.Z) < 0.0001f
                ? string.Format(CultureInfo.InvariantCulture, "\"scale\": {0}", Fmt(s.X))
                : string.Format(CultureInfo.InvariantCulture, "\"scaleXYZ\": {{ \"x\": {0}, \"y\": {1}, \"z\": {2} }}", Fmt(s.X), Fmt(s.Y), Fmt(s.Z));
        }

        /// <summary>
        /// Session store keyed by (collectible, type, category) as built in EntryFor; nothing is
        /// removed except by ResetSession.
        /// </summary>
        static readonly Dictionary<(CollectibleObject, string, string), Entry> entries = new Dictionary<(CollectibleObject, string, string), Entry>();
        /// <summary>
        /// Text of the notes file as read by EnsureFile, written ahead of every session block.
        /// </summary>
        static string filePrefix = "";
        /// <summary>
        /// Category defaults to "shelf", though EntryFor always sets it explicitly. A null Type
        /// marks a family entry rather than a type-keyed one.
        /// </summary>
        sealed class Entry { public Size3f Size; public ModelTransform Transform; public string Type; public string Category = "shelf"; }
    }
}
