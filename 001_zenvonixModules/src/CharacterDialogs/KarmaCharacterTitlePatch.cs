/*
 * Adds the player's karma to the client character dialog title. It rewrites
 * GuiDialogCharacter.ComposeGuis with a manually applied Harmony transpiler. The transpiler finds
 * the local that receives the value built from the "characterdialog-title-nameandclass" key. After
 * each store into that local, it inserts a call that runs the value and the dialog through
 * WithKarmaInTitle and stores the result back. That helper reads the client API from the dialog by
 * reflection, reads the "karmaPoints" watched attribute, formats it and appends the localized
 * text. If the type or method cannot be found, nothing is patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.CharacterDialogs
{
    /// <summary>
    /// Prepends Karma to the existing Character dialog title header.
    /// </summary>
    internal static class KarmaCharacterTitlePatch
    {
        private const string LangPrefix = "zenvonix:";

        /// <summary>
        /// The target type and method are resolved by name through AccessTools, and a failed lookup
        /// leaves the game code unpatched.
        /// </summary>
        internal static void ApplyManualPatches(Harmony harmony)
        {
            Type? targetType = AccessTools.TypeByName("Vintagestory.Client.NoObf.GuiDialogCharacter");
            if (targetType == null)
            {
                return;
            }

            MethodInfo? target = AccessTools.Method(targetType, "ComposeGuis");
            if (target == null)
            {
                return;
            }

            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(KarmaCharacterTitlePatch), nameof(ComposeGuisTranspiler)));
        }

        private static IEnumerable<CodeInstruction> ComposeGuisTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo? helper = AccessTools.Method(typeof(KarmaCharacterTitlePatch), nameof(WithKarmaInTitle));
            if (helper == null)
            {
                return code;
            }

            // Set from the first successful match and never changed after that.
            int? titleLocalIndex = null;
            for (int i = 0; i < code.Count; i++)
            {
                if (!titleLocalIndex.HasValue &&
                    code[i].opcode == OpCodes.Ldstr &&
                    string.Equals(code[i].operand as string, "characterdialog-title-nameandclass", StringComparison.Ordinal))
                {
                    // Starting at the key literal, up to 30 instructions are scanned for the first
                    // local store, and that slot becomes the title local. If none is found, a
                    // later matching literal can retry.
                    for (int j = i; j < Math.Min(code.Count, i + 30); j++)
                    {
                        int? localIndex = GetStlocIndex(code[j]);
                        if (localIndex.HasValue)
                        {
                            titleLocalIndex = localIndex;
                            break;
                        }
                    }
                }

                // The current instruction is tested on the same pass. So every store into the
                // title slot from the first one on is wrapped, including later reassignments.
                int? storedIndex = GetStlocIndex(code[i]);
                if (titleLocalIndex.HasValue && storedIndex.HasValue && storedIndex.Value == titleLocalIndex.Value)
                {
                    // This inserts: load the title, load the dialog instance, call the helper,
                    // then store the result back. The i += 4 step skips the inserted store;
                    // without it, the loop would match its own store and keep inserting.
                    code.Insert(i + 1, EmitLdloc(titleLocalIndex.Value));
                    code.Insert(i + 2, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(i + 3, new CodeInstruction(OpCodes.Call, helper));
                    code.Insert(i + 4, EmitStloc(titleLocalIndex.Value));
                    i += 4;
                }
            }

            return code;
        }

        /// <summary>
        /// Maps every stloc form to its slot number, reading either a LocalBuilder or an int
        /// operand. Any other instruction gives null.
        /// </summary>
        private static int? GetStlocIndex(CodeInstruction instr)
        {
            if (instr == null)
            {
                return null;
            }

            OpCode opcode = instr.opcode;
            if (opcode == OpCodes.Stloc_0) return 0;
            if (opcode == OpCodes.Stloc_1) return 1;
            if (opcode == OpCodes.Stloc_2) return 2;
            if (opcode == OpCodes.Stloc_3) return 3;

            if (opcode == OpCodes.Stloc || opcode == OpCodes.Stloc_S)
            {
                if (instr.operand is LocalBuilder lb)
                {
                    return lb.LocalIndex;
                }

                if (instr.operand is int n)
                {
                    return n;
                }
            }

            return null;
        }

        private static CodeInstruction EmitLdloc(int index)
        {
            if (index == 0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (index == 1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (index == 2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (index == 3) return new CodeInstruction(OpCodes.Ldloc_3);
            // Slots 0 to 3 use the short opcodes. Higher slots use long-form Ldloc with an int
            // operand, and EmitStloc below follows the same rule.
            return new CodeInstruction(OpCodes.Ldloc, index);
        }

        private static CodeInstruction EmitStloc(int index)
        {
            if (index == 0) return new CodeInstruction(OpCodes.Stloc_0);
            if (index == 1) return new CodeInstruction(OpCodes.Stloc_1);
            if (index == 2) return new CodeInstruction(OpCodes.Stloc_2);
            if (index == 3) return new CodeInstruction(OpCodes.Stloc_3);
            return new CodeInstruction(OpCodes.Stloc, index);
        }

        /// <summary>
        /// Returns the title with karma appended. It returns the title unchanged whenever the
        /// client API, attributes or karma value cannot be read.
        /// </summary>
        private static string WithKarmaInTitle(string title, object dialog)
        {
            if (title == null)
            {
                // Match vanilla behavior (`title + ...`): null behaves like empty string.
                title = string.Empty;
            }

            ICoreClientAPI? capi = TryGetClientApi(dialog);
            SyncedTreeAttribute? watched = capi?.World?.Player?.Entity?.WatchedAttributes;
            if (watched == null)
            {
                return title;
            }

            int karma;
            try
            {
                karma = capi!.World.Player.Entity.WatchedAttributes.GetInt("karmaPoints", 0);
            }
            catch
            {
                // If watched attribute shape/key changes in updates, preserve original title.
                return title;
            }

            string karmaStr = FormatKarmaPoints(karma);
            string localized = Lang.Get($"{LangPrefix}karma-points-display", karmaStr);
            // The text is appended only if the title does not already contain it (ignoring case).
            // This keeps repeated stores or repeated composes from adding karma twice.
            if (title.IndexOf(localized, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return title;
            }

            // A blank title becomes just the karma text. Otherwise the two are joined with " | ".
            return string.IsNullOrWhiteSpace(title)
                ? localized
                : title + " | " + localized;
        }

        /// <summary>Abbreviates values at or above 1000: 1000 → 1k, 1200 → 1.2k (no decimal when whole).</summary>
        private static string FormatKarmaPoints(int points)
        {
            // The absolute value decides whether to abbreviate, so negative values are shortened
            // too. For example, -1500 gives -1.5 and then "-1.5k", and 1999 rounds to "2k".
            int abs = Math.Abs(points);
            if (abs < 1000)
            {
                return points.ToString();
            }

            double asK = points / 1000.0;
            // Invariant culture keeps a dot as the decimal mark whatever the client's locale.
            string s = asK.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            return s + "k";
        }

        private static ICoreClientAPI? TryGetClientApi(object dialog)
        {
            try
            {
                Type dialogType = dialog.GetType();
                // Looks for a field named capi or Capi, then a property with either name. Any
                // reflection exception returns null, which leaves the title unchanged.
                FieldInfo? field = AccessTools.Field(dialogType, "capi") ?? AccessTools.Field(dialogType, "Capi");
                object? raw = field?.GetValue(dialog);
                if (raw is ICoreClientAPI fromField)
                {
                    return fromField;
                }

                PropertyInfo? prop = AccessTools.Property(dialogType, "capi") ?? AccessTools.Property(dialogType, "Capi");
                raw = prop?.GetValue(dialog);
                return raw as ICoreClientAPI;
            }
            catch
            {
                return null;
            }
        }

    }
}
