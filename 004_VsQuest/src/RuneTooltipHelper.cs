/*
 * Turns rune ability parameter dictionaries into tooltip lines. Each line gets a localized or
 * humanized label, a unit inferred from the key's name, and a number scaled for display. Keys
 * listed in ParamOrder come first, and any other keys follow in dictionary order.
 * FormatAbilityParams renders base values unsigned in one fixed colour, while FormatParamMod and
 * FormatParamMods render signed modifiers coloured by GetParamColor, either as VTML font tags or
 * as plain text prefixed with a ^#RRGGBB marker. The only shared state is the static read-only
 * lookup sets, and IsPercentStat with FormatStat form a separate pair for formatting stat values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Shared formatting helpers for rune stat tooltips (Arts workbench + inventory rune
    /// tooltips).
    /// </summary>
    public static class RuneTooltipHelper
    {
        // Canonical display order for known ability params.
        private static readonly string[] ParamOrder =
        {
            // Damage/healing
            "damage", "damageTier", "dpsInZone", "explosionRadius", "maxRadius", "minRadius", "radius",
            "projectileCount", "projectileSpread", "projectileSpeed",
            // Movement-based effects
            "dashSpeed", "dashMs",
            "pullSpeed", "pullMs", "knockback", "stunMs", "maxRange", "travelSpeed", "grabMs",
            "victimWalkSpeedMult", "maxPlayerMotion", "damageIntervalMs",
            // Zone/area effects
            "lifetimeSec", "growDurationSec", "duration", "durationSec", "windupMs",
            // Misc
            "hoverHeight", "flightDurationSec", "flightMoveSpeed", "healPercent", "reduction", "distance", "directed",
            "anchorDurationSec",
            // v2 additions
            "homingStrength", "orbitDurationSec", "knockbackY", "slowMult", "slowDurationSec",
            "dotDamage", "dotDurationSec",
            // v3 additions
            "miniZoneRadius", "miniZoneDps", "miniZoneDurationSec", "miniZonePullStrength",
            "homingRadius",
            "pierceCount",
            "explodeDamage", "explodeRadiusMult",
            "snareRadius", "snareDurationSec", "snareSlowMult",
            "trailDotDps", "trailDurationSec",
            "echoDelaySec", "echoDamageMult",
            "speedBuff",
            "returnDamage", "returnRadius",
            "wallWidth", "wallHeight",
            "teleportToImpact"
        };

        /// <summary>Hidden params — UI-only, not relevant at runtime.</summary>
        private static readonly HashSet<string> HiddenParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // UI display scaling — not relevant at runtime
            "particleIntensity",
            // Shared UI fields — tooltip uses UniformSettings slots instead
            "charges", "maxTargets", "tickIntervalMs", "dashDamageRadius", "dashKnockback",
            "dashWallSlowThreshold"
        };

        /// <summary>Known params where lower is a buff.</summary>
        private static readonly HashSet<string> InvertedParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cooldownSeconds", "castTimeSec", "windupMs",
            // Lower cast time → you cast sooner → it's a buff (mirrors cooldown)
            "dashMs"  // Per-tile dash, lower = faster = buff
        };

        /// <summary>Params handled specially (bool/stack/boolean flags) — special colour when set, neutral otherwise.</summary>
        private static readonly HashSet<string> SpecialParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "directed", "allowJumpDuringCast", "attachToCaster", "coneDot", "jumpFromDash", "homingStrength",
            "healCasterPct", "teleportDamage", "pullStrength", "dashWallSlowMult", "grapple",
            "leaveZoneOnExplode", "leaveZoneAtOrigin", "leaveZoneAtDest", "impactAtOrigin", "explodeOnEnd",
            "teleportToImpact"
        };

        /// <summary>
        /// GetParamColor picks among these: buff and debuff depend on the sign and InvertedParams,
        /// special covers flag params and keys outside KnownParams, and neutral is for zero values.
        /// </summary>
        private static readonly RGBA ParamBuffColor = ArcanumGuiTheme.StatusComplete;
        private static readonly RGBA ParamDebuffColor = ArcanumGuiTheme.StatusFailed;
        private static readonly RGBA ParamSpecialColor = ArcanumGuiTheme.AccentBright;
        private static readonly RGBA ParamNeutralColor = ArcanumGuiTheme.TextSecondary;

        /// <summary>
        /// Resolves the display label. The two base timing keys use dedicated lang keys and every
        /// other key uses "brinevan:param-" plus the key. Null or whitespace input is returned
        /// unchanged.
        /// </summary>
        public static string GetParamName(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return key;
            string langKey;
            if (string.Equals(key, "cooldownSeconds", StringComparison.OrdinalIgnoreCase))
                langKey = "brinevan:rune-tooltip-cd";
            else if (string.Equals(key, "castTimeSec", StringComparison.OrdinalIgnoreCase))
                langKey = "brinevan:rune-tooltip-cast";
            else
                langKey = "brinevan:param-" + key;

            string localized = LocalizationUtils.GetSafe(langKey);
            
            // A lookup that comes back blank, or equal to the lang key itself ignoring case,
            // counts as untranslated and falls through to the humanized fallback.
            if (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, langKey, StringComparison.OrdinalIgnoreCase))
                return localized;
                
            // Fallback for unknown keys or untranslated fields
            if (key.EndsWith("Ms", StringComparison.OrdinalIgnoreCase) && key.Length > 2)
                return Humanize(key.Substring(0, key.Length - 2));
                
            // Example: "maxRange" becomes "Max Range". A key such as "stunMs" takes the branch
            // above and becomes "Stun", because BuildParamLine shows it in seconds and appends its
            // own unit.
            return Humanize(key);
        }

        /// <summary>
        /// Builds a readable label from a camelCase key. "dashSpeed" gains a space before each
        /// capital ("dash Speed"), is trimmed, then is title-cased to "Dash Speed".
        /// </summary>
        private static string Humanize(string value)
        {
            // A null value yields an empty string, while a blank value is returned as given.
            if (string.IsNullOrWhiteSpace(value)) return value ?? "";
            string text = Regex.Replace(value, "([A-Z])", " $1").Trim();
            if (string.IsNullOrWhiteSpace(text)) return value;
            // ToTitleCase uses the current culture, so the result can vary with the client's
            // locale.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. The order matters because many
        /// keys match several rules: "victimWalkSpeedMult" contains "Speed" but is caught by the
        /// "Mult" suffix first and gets "%".
        /// </summary>
        public static string GetParamUnit(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";

            if (string.Equals(key, "projectileSpread", StringComparison.OrdinalIgnoreCase))
                return LocalizationUtils.GetSafeMatching("brinevan:unit-deg", "°");
            // Ratio-style keys get "%", and BuildParamLine multiplies their value by 100 to match.
            // Example: "slowMult" 0.3 is shown as 30.0%. "homingStrength" and "healCasterPct" also
            // land here.
            if (key.EndsWith("Pct", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Percent", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Mult", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Chance", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Power", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Rate", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Buff", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Strength", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "reduction", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "healPercent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "speedBuff", StringComparison.OrdinalIgnoreCase))
            {
                return "%";
            }

            // Time keys get seconds. "*Ms" keys land here as well, which stays consistent because
            // BuildParamLine divides them by 1000 before display.
            if (key.EndsWith("Ms", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Sec", StringComparison.OrdinalIgnoreCase) ||
                key.EndsWith("Seconds", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Duration", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Cooldown", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("CastTime", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Lifetime", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Delay", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "duration", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
            }

            // Damage-per-second keys such as "miniZoneDps" and "trailDotDps" are unitless. This
            // check returns before the length rules below can match them.
            if (key.EndsWith("Dps", StringComparison.OrdinalIgnoreCase)) return "";
            // "projectileSpeed" and "dashSpeed" reach this rule. "speedBuff" would also contain
            // "Speed", but the "Buff" suffix has already claimed it.
            if (key.Contains("Speed", StringComparison.OrdinalIgnoreCase))
                return LocalizationUtils.GetSafeMatching("brinevan:unit-mps", "m/s");
            // Knockback-style keys ("knockback", "knockbackY", "maxPlayerMotion") share the speed
            // unit.
            if (key.Contains("Motion", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Knockback", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationUtils.GetSafeMatching("brinevan:unit-mps", "m/s");
            }

            // Length-like keys such as "explosionRadius", "maxRange" and "wallHeight" get metres.
            // "explodeRadiusMult" never reaches this rule because its "Mult" suffix already
            // returned "%".
            if (key.Contains("Radius", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Range", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Distance", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Width", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Height", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Length", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Depth", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Size", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationUtils.GetSafeMatching("brinevan:unit-m", "m");
            }

            // Counts and raw amounts such as "damage", "projectileCount" and "pierceCount" fall
            // through with no unit.
            return "";
        }

        /// <summary>
        /// Formats a rune's baked Ability params, optionally wrapped in VTML font colour tags.
        /// Uses ParamOrder for known keys first, then falls back to dictionary ordering for unknown keys.
        /// Returns null if p is null or empty.
        /// </summary>
        public static string FormatAbilityParams(IReadOnlyDictionary<string, float> p, bool html = false)
        {
            // Null or empty input yields null rather than an empty string, so callers can skip the
            // section entirely.
            if (p == null || p.Count == 0) return null;

            // Rebuilt on each call. It marks which keys the first loop owns, so the second loop
            // does not render them twice.
            var knownSet = new HashSet<string>(ParamOrder, StringComparer.OrdinalIgnoreCase);
            var ordered  = new List<string>();

            // Known params first — in canonical display order (skip hidden)
            foreach (string key in ParamOrder)
            {
                // The lookup uses the caller's dictionary comparer, while the known-key set
                // ignores case.
                if (!p.TryGetValue(key, out float val)) continue;
                if (HiddenParams.Contains(key)) continue;
                // Zero values are omitted. A parameter set to 0 produces no line at all.
                if (val == 0f) continue;
                ordered.Add(BuildParamLine(key, val, signed: false));
            }

            // Unknown params: iterate dictionary but skip keys already rendered above (skip hidden)
            foreach (var kv in p)
            {
                // Keys not in ParamOrder are appended in whatever order the dictionary enumerates
                // them.
                if (knownSet.Contains(kv.Key)) continue;
                if (HiddenParams.Contains(kv.Key)) continue;
                if (kv.Value == 0f) continue;
                ordered.Add(BuildParamLine(kv.Key, kv.Value, signed: false));
            }

            // Input whose entries are all zero or hidden also returns null, the same result as
            // empty input.
            if (ordered.Count == 0) return null;

            // In VTML mode every line, including the first, starts with a newline, so the result
            // begins with "\n". Plain mode joins the lines without a leading newline.
            if (html)
            {
                var html_sb = new StringBuilder();
                foreach (string line in ordered)
                    html_sb.Append($"\n<font color=\"#9CA3AF\">{line}</font>");
                return html_sb.ToString();
            }

            return string.Join("\n", ordered);
        }

        /// <summary>
        /// Formats a single signed param as a coloured VTML tooltip id line.
        /// </summary>
        public static string FormatParamMod(string key, float value, bool html = false)
        {
            // Unlike FormatParamMods, this formats the value as given, with no zero or hidden-key
            // filtering.
            string line = BuildParamLine(key, value, signed: true);
            RGBA color  = GetParamColor(key, value);
            // The VTML form starts with a newline so it can be appended directly after existing
            // tooltip text.
            if (html) return $"\n<font color=\"#{ToHex(color)}\">{line}</font>";
            // Plain text: prefix the line with a ^#RRGGBB colour marker.
            return GetColorMarker(color) + line;
        }

        /// <summary>
        /// Formats all signed modifier params in canonical display order, with unknown ability params
        /// appended after known ones.
        /// </summary>
        public static string FormatParamMods(IReadOnlyDictionary<string, float> mods, bool html = false)
        {
            // Follows the same order and filters as FormatAbilityParams, but each line is signed
            // and coloured by its own key and value.
            if (mods == null || mods.Count == 0) return null;
            var knownSet = new HashSet<string>(ParamOrder, StringComparer.OrdinalIgnoreCase);
            // The key and raw value are kept beside the built line because the colour is resolved
            // only after ordering.
            var ordered = new List<(string Key, float Value, string Line)>();

            // Known params first — in canonical display order (skip hidden)
            foreach (string key in ParamOrder)
            {
                if (!mods.TryGetValue(key, out float val)) continue;
                if (HiddenParams.Contains(key)) continue;
                if (val == 0f) continue;
                ordered.Add((key, val, BuildParamLine(key, val, signed: true)));
            }

            // Unknown params: iterate dictionary but skip keys already rendered above (skip hidden)
            foreach (var kv in mods)
            {
                if (knownSet.Contains(kv.Key)) continue;
                if (HiddenParams.Contains(kv.Key)) continue;
                if (kv.Value == 0f) continue;
                ordered.Add((kv.Key, kv.Value, BuildParamLine(kv.Key, kv.Value, signed: true)));
            }

            if (ordered.Count == 0) return null;

            var sb = new StringBuilder();

            foreach (var row in ordered)
            {
                RGBA color  = GetParamColor(row.Key, row.Value);
                // VTML rows start with a newline and plain rows end with one. The final TrimEnd
                // only removes the trailing newline of plain output, so VTML output keeps its
                // leading one.
                if (html) sb.Append($"\n<font color=\"#{ToHex(color)}\">{row.Line}</font>");
                else sb.Append(GetColorMarker(color) + row.Line + "\n");
            }

            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Resolves the buff/debuff/special/neutral colour for a ability param, using
        /// InvertedParams and SpecialParams sets.
        /// </summary>
        public static RGBA GetParamColor(string key, float value)
        {
            // Flag-like params get the special colour whenever they are nonzero, whatever their
            // sign. Example: "homingStrength" at -0.2 is still shown as special, not as a debuff.
            if (SpecialParams.Contains(key))
                return value != 0f ? ParamSpecialColor : ParamNeutralColor;
            if (value == 0f)
                return ParamNeutralColor;

            // Keys outside KnownParams have no known direction, so any nonzero value is shown in
            // the special colour.
            if (!KnownParams.Contains(key))
                return ParamSpecialColor;

            // A positive value is a buff unless the key is inverted. Example: "damage" +2 is a
            // buff and "damage" -2 a debuff, while "cooldownSeconds" -0.5 is a buff because a
            // lower cooldown helps.
            bool inverted = InvertedParams.Contains(key);
            bool isBuff = !inverted;
            if (value > 0f)
                return isBuff ? ParamBuffColor : ParamDebuffColor;
            return isBuff ? ParamDebuffColor : ParamBuffColor;
        }

        // Param keys known to the rune system: everything in ParamOrder plus the base timing keys.
        private static readonly HashSet<string> KnownParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "damage", "damageTier", "dpsInZone", "explosionRadius", "maxRadius", "minRadius", "radius",
            "projectileCount", "projectileSpread", "projectileSpeed",
            "dashSpeed", "dashMs",
            "pullSpeed", "pullMs", "knockback", "stunMs", "maxRange", "travelSpeed", "grabMs",
            "victimWalkSpeedMult", "maxPlayerMotion", "damageIntervalMs",
            "lifetimeSec", "growDurationSec", "duration", "durationSec", "windupMs",
            "hoverHeight", "flightDurationSec", "flightMoveSpeed", "healPercent", "reduction", "distance", "directed",
            "anchorDurationSec",
            "homingStrength", "orbitDurationSec", "knockbackY", "slowMult", "slowDurationSec",
            "dotDamage", "dotDurationSec",
            "miniZoneRadius", "miniZoneDps", "miniZoneDurationSec", "miniZonePullStrength",
            "homingRadius",
            "pierceCount",
            "explodeDamage", "explodeRadiusMult",
            "snareRadius", "snareDurationSec", "snareSlowMult",
            "trailDotDps", "trailDurationSec",
            "echoDelaySec", "echoDamageMult",
            "speedBuff",
            "returnDamage", "returnRadius",
            "wallWidth", "wallHeight",
            "teleportToImpact",
            "cooldownSeconds", "castTimeSec"
        };

        /// <summary>Hex "RRGGBB" for an RGBA colour.</summary>
        private static string ToHex(RGBA color)
        {
            // Expects channels in the 0–1 range and drops alpha. Example: R = 0.5 gives
            // Math.Round(127.5) = 128, which is "80" in hex.
            int r = (int)Math.Round(color.R * 255d);
            int g = (int)Math.Round(color.G * 255d);
            int b = (int)Math.Round(color.B * 255d);
            return $"{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>Plain-text colour marker (^#RRGGBB) for an RGBA colour.</summary>
        private static string GetColorMarker(RGBA color) => "^#" + ToHex(color);

        /// <summary>
        /// Decides whether a stat value is a fraction to show as a percentage. It uses
        /// case-insensitive suffixes plus two exact names, and its list differs from GetParamUnit's
        /// percent rules.
        /// </summary>
        public static bool IsPercentStat(string stat)
        {
            if (string.IsNullOrWhiteSpace(stat)) return false;
            if (stat.EndsWith("mult", StringComparison.OrdinalIgnoreCase)) return true;
            if (stat.EndsWith("chance", StringComparison.OrdinalIgnoreCase)) return true;
            if (stat.EndsWith("power", StringComparison.OrdinalIgnoreCase)) return true;
            if (stat.EndsWith("rate", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(stat, "protection", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(stat, "walkspeed", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Always uses invariant culture and shows up to two decimals. Example: 0.155 with percent
        /// gives "+15.5%", and -0.05 gives "-5%". Zero prints "0" with no sign, as does a value
        /// that rounds to zero, such as 0.001 without percent.
        /// </summary>
        public static string FormatStat(float value, bool percent)
        {
            if (percent)
            {
                float pct = value * 100f;
                return pct.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%";
            }
            return value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces "Label: numberunit". This is the single place where label, unit and display
        /// scaling come together for both the unsigned and signed formatters.
        /// </summary>
        private static string BuildParamLine(string key, float value, bool signed)
        {
            string label = GetParamName(key);
            string unit  = GetParamUnit(key);

            // Milliseconds are checked first, so a "*Ms" key is never also scaled by 100. Example:
            // "stunMs" 1500 becomes 1.5 with unit "s" and shows as "1.5s" after the label.
            float shown = value;
            // JSON ability params store *Ms keys in milliseconds. Convert to seconds
            // at display time only — the runtime stat itself stays in ms.
            if (key.EndsWith("Ms", StringComparison.OrdinalIgnoreCase)) shown /= 1000f;
            else if (string.Equals(unit, "%", StringComparison.Ordinal)) shown *= 100f;

            string numText;
            // These two keys are shown as whole numbers. "F0" rounds, so 2.6 becomes "3", and
            // signed mode gives "+3" or "-3".
            if (string.Equals(key, "projectileCount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "directed", StringComparison.OrdinalIgnoreCase))
            {
                numText = signed ? shown.ToString("+0;-0;0") : shown.ToString("F0");
            }
            else
            {
                // Shows at least one and at most three decimals. Example: 2 becomes "2.0" and 0.25
                // becomes "0.25". In signed mode, -1.5 becomes "-1.5" and zero becomes "0.0".
                string fmt = signed ? "+0.0##;-0.0##;0.0" : "0.0##";
                numText = shown.ToString(fmt, CultureInfo.InvariantCulture);
            }

            return label + ": " + numText + unit;
        }
    }
}
