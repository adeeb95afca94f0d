using System;
using System.Linq;
using System.Collections.Generic;
using ArcanumLib.PlayerTransfer;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Systems.PlayerTransfer
{
    // Registers everything VsQuest stores on players into ArcanumLib's PlayerDataTransfer: its attribute
    // prefixes (progress vs fill-only), its one dictionary-backed store (VariablesModSystem dialogue vars),
    // and custom-data keys whose values are maps that are MERGED on a transfer instead of overwritten.
    public class QuestPlayerTransferSetup : ModSystem
    {
        // Progression attribute prefixes carried across a transfer.
        public static readonly string[] ProgressAttributePrefixes =
        {
            "vsquest:ach",                  // unlocked achievements + per-achievement progress
            "vsquest:collectionmilestones", // collection-tally milestones claimed
            "vsquest:points",               // points store
            "vsquest:xp",                   // XP
            "vsquest:titles",               // unlocked + equipped titles
            "brinevan:titles",
            "vsquest:playercompleted",      // "trigger once / limited times" counters
            "brinevan:playercompleted",
            "vsquest:runes",                // collected rune stones
            "vsquest:seasonpass",           // season-pass XP/level/claimed
            // Per-player relationship scores.
            "brinevan:rep:",
            // Generic per-player quest flag store ("brinevan:questattrs:<flag>").
            "brinevan:questattrs:",
        };

        // Fill-only prefixes: only take the source's value when the target's is missing, so a re-transfer
        // can't wipe state the target already has.
        public static readonly string[] FillOnlyAttributePrefixes =
        {
            "vsquest:shop:pendingcaserewards",
            "vsquest:reroll:pendingreward",
            "brinevan:randkill:",
            "brinevan:chatnotify:",
        };

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            foreach (var p in ProgressAttributePrefixes) PlayerDataTransfer.RegisterEntityAttributePrefix(p);
            // Fill-only prefixes copy a value only when the target lacks it.
            foreach (var p in FillOnlyAttributePrefixes) PlayerDataTransfer.RegisterEntityAttributePrefix(p, fillOnly: true);

            // Extra attribute keys listed inside the quest flag store.
            PlayerDataTransfer.RegisterEntityAttributeSelector(QuestTrackedKeys);

            // Dialogue variables (the VariablesModSystem dictionary ArcanumLib deliberately won't own).
            PlayerDataTransfer.Register("dialogue-variables", ctx => TransferDialogueVariables(api, ctx));

            // Custom data with map-shaped values: merge instead of overwrite.
            PlayerDataTransfer.RegisterCustomDataPrefix("brinevan:");
            // These two keys also match the "brinevan:" prefix above; their mergers combine
            // source and target values.
            PlayerDataTransfer.RegisterCustomDataMerger("brinevan:deathcauses", MergeCountMap);
            PlayerDataTransfer.RegisterCustomDataMerger("brinevan:profileevents", MergeEventLog);
        }

        // Yields every entry of the string-array attributes stored under "brinevan:questattrs:" in the
        // source's snapshot, so keys recorded there are carried as well.
        private static IEnumerable<string> QuestTrackedKeys(ITreeAttribute wa)
        {
            // Iterates a snapshot list, so the tree is not enumerated directly while entries are
            // yielded.
            foreach (var kvp in wa.ToList())
            {
                if (!kvp.Key.StartsWith("brinevan:questattrs:", StringComparison.Ordinal)) continue;
                // Only string-array values are read; other attribute types and a null array yield
                // nothing.
                foreach (var line in kvp.Value is StringArrayAttribute sa ? sa.value ?? Array.Empty<string>() : Array.Empty<string>())
                    yield return line;
            }
        }

        // VariablesModSystem.VarData.PlayerVariables is a Dictionary<string uid, EntityVariables>. Moves the source's
        // variables to the target's entry (keeping the target's own on a key clash) and removes the source's entry.
        private static void TransferDialogueVariables(ICoreServerAPI api, PlayerTransferContext ctx)
        {
            // Skips silently when the variables system or its store is absent, so the other
            // transfer steps still run without dialogue variables.
            if (api.ModLoader.GetModSystem<VariablesModSystem>(true)?.VarData?.PlayerVariables is not Dictionary<string, EntityVariables> all) return;
            // Nothing to move when the source has no entry or a null variable map, and the
            // source's entry is then left in place.
            if (!all.TryGetValue(ctx.FromUid, out var from) || from?.Variables == null) return;
            if (!all.TryGetValue(ctx.ToUid, out var to) || to?.Variables == null)
            {
                // With no usable target entry, the source's whole object is reused for the target
                // rather than copied.
                all[ctx.ToUid] = from;
            }
            else
            {
                // Only keys missing on the target are added, so the target's own value wins on a
                // clash.
                foreach (var kvp in from.Variables) if (!to.Variables.ContainsKey(kvp.Key)) to.Variables[kvp.Key] = kvp.Value;
            }
            // The source entry is removed only after its variables reach the target, so the same
            // uid never appears under both keys.
            all.Remove(ctx.FromUid);
            // The count is of the source map; after a merge it can exceed the number of variables
            // actually added.
            ctx.Note("dialogue-variables", $"{from.Variables.Count} variables");
        }

        // "key=count;..." → per-key counts summed (brinevan:deathcauses).
        public static string MergeCountMap(string target, string source)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var str in new[] { target, source })
                foreach (var part in (str ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.LastIndexOf('=');
                    // A part with no '=' or starting with '=' is dropped, as is a non-integer
                    // count. LastIndexOf lets a key contain '=': "a=b=2" gives key "a=b" with
                    // count 2.
                    if (eq <= 0 || !int.TryParse(part[(eq + 1)..], out var n)) continue;
                    string key = part[..eq];
                    // Keys match case-insensitively, so "Fall=2" and "fall=3" become one entry.
                    // The casing seen first is kept, giving "Fall=5".
                    counts[key] = counts.TryGetValue(key, out var e) ? e + n : n;
                }
            // Output order follows the dictionary, not the input order; empty or null inputs give
            // "".
            return string.Join(";", counts.Select(kv => kv.Key + "=" + kv.Value));
        }

        // "number|text" lines → de-dup, ordered by the leading number, newest-20 (brinevan:profileevents).
        public static string MergeEventLog(string target, string source)
        {
            // Distinct drops only exact duplicate lines, so the same event with different text
            // stays twice.
            var merged = (target ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Concat((source ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                .Distinct()
                .OrderBy(l => long.TryParse(l.Split('|')[0], out var c) ? c : 0L)
                .ToList();
            const int logCap = 20;
            // Removes from the front, keeping the 20 highest-numbered lines. With 25 merged lines,
            // the first 5 go.
            if (merged.Count > logCap) merged.RemoveRange(0, merged.Count - logCap);
            return string.Join("\n", merged);
        }
    }
}
