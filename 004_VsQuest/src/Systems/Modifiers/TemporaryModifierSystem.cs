using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using ArcanumLib.Randomization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Modifiers;

/// <summary>
/// Simple JSON-driven temporary modifier system.
/// Configs live under <c>config/modifiers</c> in mod assets.
/// </summary>
public class ModifierDefinition
{
    /// <summary>
    /// Key is required; definitions without one are dropped when loaded or registered. Keys compare
    /// case-insensitively.
    /// </summary>
    public string Key;
    public string NameKey;
    /// <summary>
    /// Values below 1 are treated as 1 when rolling, so no loaded modifier has zero chance.
    /// </summary>
    public int Weight = 1;
    public Dictionary<string, float> Multipliers = new Dictionary<string, float>();
    public Dictionary<string, bool> Flags = new Dictionary<string, bool>();
}

/// <summary>
/// Keeps definitions in load order for weighted rolls and byKey for lookups; both are filled
/// together.
/// </summary>
public class TemporaryModifierSystem
{
    private readonly ICoreServerAPI sapi;
    private readonly List<ModifierDefinition> definitions = new List<ModifierDefinition>();
    private readonly Dictionary<string, ModifierDefinition> byKey = new Dictionary<string, ModifierDefinition>(StringComparer.OrdinalIgnoreCase);

    public TemporaryModifierSystem(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
    }

    /// <summary>
    /// Loads modifier definitions from all mod config files under <c>config/modifiers</c>.
    /// </summary>
    public void LoadConfigs()
    {
        // Both collections are cleared first so a reload does not keep entries from a previous
        // load.
        definitions.Clear();
        byKey.Clear();

        try
        {
            var list = ModAssetLoader.LoadAll<JObject>(sapi, "config/modifiers");

            foreach (var asset in list)
            {
                // A broken file is logged and skipped; other files still load.
                try
                {
                    var wrapper = asset.Value.ToObject<ModifierConfigWrapper>();
                    var items = wrapper?.modifiers;
                    if (items == null) continue;

                    foreach (var def in items)
                    {
                        if (string.IsNullOrWhiteSpace(def?.Key)) continue;

                        definitions.Add(def);
                        // A duplicate key replaces the lookup entry but both copies stay in
                        // definitions, so duplicates are each rolled with their own weight.
                        byKey[def.Key] = def;
                    }

                    // This count includes entries skipped for having no Key.
                    QuestLog.Important("system/errors","[TemporaryModifierSystem] Loaded {0} modifiers from {1}", wrapper.modifiers.Count, asset.Location);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors","[TemporaryModifierSystem] Failed to load modifiers from {0}: {1}", asset.Location, ex);
                }
            }
        }
        catch (Exception ex)
        {
            QuestLog.Warning("system/errors","[TemporaryModifierSystem] Failed to scan modifier configs: {0}", ex);
        }
    }

    /// <summary>
    /// Rolls a random modifier key according to weights.
    /// </summary>
    public string Roll(Random random)
    {
        if (definitions.Count == 0) return null;

        // Example: weights 3, 1 and 0 count as 3, 1 and 1, giving chances of 3/5, 1/5 and 1/5.
        var picked = WeightedRandom.Pick(definitions, d => Math.Max(d.Weight, 1), random);
        return picked?.Key;
    }

    /// <summary>
    /// Gets a multiplier for a given modifier + effect key, defaulting to 1.
    /// </summary>
    public float GetMultiplier(string modifierKey, string effectKey)
    {
        if (string.IsNullOrWhiteSpace(modifierKey)) return 1f;
        if (!byKey.TryGetValue(modifierKey, out var def)) return 1f;
        if (def.Multipliers == null) return 1f;
        return def.Multipliers.TryGetValue(effectKey, out var mult) ? mult : 1f;
    }

    /// <summary>
    /// Gets a boolean flag for a given modifier + effect key, defaulting to false.
    /// </summary>
    public bool GetFlag(string modifierKey, string effectKey)
    {
        if (string.IsNullOrWhiteSpace(modifierKey)) return false;
        if (!byKey.TryGetValue(modifierKey, out var def)) return false;
        if (def.Flags == null) return false;
        return def.Flags.TryGetValue(effectKey, out var flag) && flag;
    }

    /// <summary>
    /// Lets other systems read a modifier's display name key (e.g., for HUD or showing a "Cursed" tag).
    /// </summary>
    public string GetNameKey(string modifierKey)
    {
        if (string.IsNullOrWhiteSpace(modifierKey)) return null;
        return byKey.TryGetValue(modifierKey, out var def) ? def.NameKey : null;
    }

    public IReadOnlyList<ModifierDefinition> GetDefinitions() => definitions;

    public bool HasDefinition(string key) => byKey.ContainsKey(key);

    /// <summary>
    /// External systems can register modifiers at runtime if needed.
    /// </summary>
    public void RegisterDefinition(ModifierDefinition def)
    {
        if (string.IsNullOrWhiteSpace(def?.Key)) return;

        if (byKey.ContainsKey(def.Key))
        {
            var index = definitions.IndexOf(byKey[def.Key]);
            if (index >= 0) definitions[index] = def;
            else definitions.Add(def);
            byKey[def.Key] = def;
        }
        else
        {
            definitions.Add(def);
            byKey[def.Key] = def;
        }
    }

    private class ModifierConfigWrapper
    {
        public List<ModifierDefinition> modifiers = new List<ModifierDefinition>();
    }
}
