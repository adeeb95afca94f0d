/*
 * Defines the configurable look of encounter effects and turns colour strings into packed integer
 * colours. An EncounterFxStyle is named by styleId and holds one EncounterFxStateStyle for each
 * phase: ready, dormant, active, summon, summon complete and collapse. Each phase has its own
 * particle, orbit, vortex, burst, pillar, collapse and sound settings. The Resolve*Color helpers
 * pass each colour field through ParseColor with a fallback supplied by the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using Vintagestory.API.MathTools;
using VsQuest;
using VsQuest.Constants;

namespace VsQuest.Systems.EncounterEngine
{
    public class EncounterFxStyle
    {
        public string styleId = "";
        public float yOffset = 0f;
        public bool enableAmbientParticles = true;
        public bool enableServerAmbientParticles = true;

        public EncounterFxStateStyle ready = new EncounterFxStateStyle();
        public EncounterFxStateStyle dormant = new EncounterFxStateStyle();
        public EncounterFxStateStyle active = new EncounterFxStateStyle();
        public EncounterFxStateStyle summon = new EncounterFxStateStyle();
        public EncounterFxStateStyle summonComplete = new EncounterFxStateStyle();
        public EncounterFxStateStyle collapse = new EncounterFxStateStyle();

        /// <summary>
        /// Formats are tried in a fixed order. Strings starting with '#' are read by length: 9 as
        /// #AARRGGBB, 7 as #RRGGBB, any other length through ColorUtil.Hex2Int. Next come comma
        /// lists, then a public static property of Colors matched without regard to case, then a
        /// plain integer. Anything else returns the fallback.
        /// </summary>
        internal static int ParseColor(string color, int fallback)
        {
            if (string.IsNullOrWhiteSpace(color)) return fallback;

            string trimmed = color.Trim();

            if (trimmed.StartsWith("#", StringComparison.OrdinalIgnoreCase))
            {
                // Any exception while parsing hex, such as a non-hex digit, returns the fallback
                // instead of escaping.
                try
                {
                    // Try 8-digit hex (#AARRGGBB - with alpha channel)
                    if (trimmed.Length == 9)
                    {
                        byte a = System.Convert.ToByte(trimmed.Substring(1, 2), 16);
                        byte r = System.Convert.ToByte(trimmed.Substring(3, 2), 16);
                        byte g = System.Convert.ToByte(trimmed.Substring(5, 2), 16);
                        byte b = System.Convert.ToByte(trimmed.Substring(7, 2), 16);
                        // Alpha comes first in the string and goes to ToRgba's alpha argument, so
                        // '#80FF0000' is alpha 0x80 with red 0xFF.
                        return ColorUtil.ToRgba(a, r, g, b);
                    }

                    // Try CSS6 (#RRGGBB)
                    if (trimmed.Length == 7)
                    {
                        byte r = System.Convert.ToByte(trimmed.Substring(1, 2), 16);
                        byte g = System.Convert.ToByte(trimmed.Substring(3, 2), 16);
                        byte b = System.Convert.ToByte(trimmed.Substring(5, 2), 16);
                        // Six-digit hex is treated as fully opaque.
                        return ColorUtil.ToRgba(255, r, g, b);
                    }

                    return ColorUtil.Hex2Int(trimmed);
                }
                catch (Exception)
                {
                    return fallback;
                }
            }
            else
            {
                // Try CSS color format (r,g,b or r,g,b,a)
                if (trimmed.IndexOf(',') > 0)
                {
                    // Entries are trimmed and empty ones dropped, so '10, 20, 30' and '10,,20,30'
                    // both give three parts.
                    var parts = trimmed.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (parts.Length >= 3)
                    {
                        // A part that doesn't parse as 0–255 becomes 255 instead of failing the
                        // whole colour, so '300,0,0' gives red 255; a missing fourth part leaves
                        // alpha at 255.
                        if (!byte.TryParse(parts[0], out byte r)) r = 255;
                        if (!byte.TryParse(parts[1], out byte g)) g = 255;
                        if (!byte.TryParse(parts[2], out byte b)) b = 255;
                        byte a = 255;
                        if (parts.Length >= 4 && !byte.TryParse(parts[3], out a))
                        {
                            a = 255;
                        }
                        return ColorUtil.ToRgba(a, r, g, b);
                    }
                }

                // Try named constant
                PropertyInfo prop = typeof(Colors).GetProperty(trimmed, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                // A named constant is used only if the matching Colors property holds an int;
                // other property types fall through to the integer attempt.
                if (prop != null)
                {
                    object value = prop.GetValue(null);
                    if (value is int intValue) return intValue;
                }

                // Try raw integer
                if (int.TryParse(trimmed, out int rawInt))
                {
                    // A raw integer is returned unchanged as the packed colour.
                    return rawInt;
                }

                return fallback;
            }
        }

        /// <summary>
        /// Gives the same result as ParseColor but handles blank input first; the per-phase helpers
        /// go through here.
        /// </summary>
        public static int ResolveColor(string color, int fallback)
        {
            if (string.IsNullOrWhiteSpace(color)) return fallback;
            return ParseColor(color, fallback);
        }
    }

    /// <summary>
    /// Settings for one phase. Field defaults apply to anything the asset leaves out, and enabled
    /// set to false makes every spawner method return without output.
    /// </summary>
    public class EncounterFxStateStyle
    {
        public bool enabled = true;
        public int clientTickMs = 300;
        public int serverTickMs = 250;

        // Color configuration
        // Type discrimination: 
        // - Named color from Colors.cs class: "AmbientBase", "White", "Cyan"
        // - Raw CSS6 Hex: "#RRGGBB"
        // - Raw 8-digit Hex: "#AARRGGBB"
        // - Raw CSS color: "r,g,b" or "r,g,b,a"
        public string color = null;
        public string secondaryColor = null;

        /// <summary>
        /// Each helper returns the fallback when its field is null or can't be parsed.
        /// </summary>
        public int ResolveColor(int fallback) => EncounterFxStyle.ResolveColor(color, fallback);
        public int ResolveSecondaryColor(int fallback) => EncounterFxStyle.ResolveColor(secondaryColor, fallback);
        public int ResolveOrbitColor(int fallback) => EncounterFxStyle.ResolveColor(orbitColor, fallback);
        public int ResolvePillarColor(int fallback) => EncounterFxStyle.ResolveColor(explosionPillarColor, fallback);

        public float yOffset = 0f;

        // Normal ambient particle configuration
        public int countMin = 1;
        public int countMax = 2;
        public float sizeMin = 0.2f;
        public float sizeMax = 0.45f;
        public float life = 2.0f;
        public float gravity = -0.005f;
        public float posRange = 0.25f;
        public float posRangeY = 0.3f;
        public float velMinY = 0.15f;
        public float velMaxY = 0.4f;
        public float velMinXZ = -0.08f;
        public float velMaxXZ = 0.08f;

        // Orbit particle configuration
        public bool orbitEnabled = false;
        public float orbitRadius = 0.6f;
        public float orbitYOffset = 0.5f;
        public float orbitSize = 0.2f;
        public float orbitLife = 0.5f;
        public float orbitPeriodMs = 600f;
        public string orbitColor = null;
        public float orbitGravity = -0.005f;

        // Vortex configuration (Summon)
        public float vortexRadius = 6.0f;
        public float vortexHeight = 3.5f;
        /// <summary>
        /// The vortex count rises from min to max as summon progress grows.
        /// </summary>
        public int vortexCountMin = 3;
        public int vortexCountMax = 9;
        public float vortexInwardSpeed = 0.3f;
        public float vortexUpwardSpeed = 0.1f;
        public float vortexSize = 0.8f;

        // Explosion configuration (Summon Complete)
        public int explosionBurstCountMin = 20;
        public int explosionBurstCountMax = 20;
        public float explosionBurstRadius = 3.0f;
        public float explosionBurstSpeed = 0.4f;
        public float explosionBurstSize = 0.6f;

        // Pillar configuration
        public int explosionPillarCount = 16;
        public float explosionPillarHeight = 3.0f;
        public float explosionPillarWidth = 1.0f;
        public string explosionPillarColor = null;
        public float explosionPillarLife = 2.5f;

        // Collapse configuration
        public int collapseCount = 8;
        public float collapseRadius = 2.0f;
        public float collapseInwardSpeed = 0.4f;
        public float collapseHeight = 2.0f;
        public float collapseSize = 0.6f;
        public float collapseSizeEnd = 1.2f;
        public float collapseLife = 1.0f;

        // Audio configuration
        public string sound = null;
        public float soundInterval = 2.0f;
        public float soundRange = 16.0f;
        public float soundVolume = 0.5f;
        public float soundPitch = 1.0f;
    }
}
