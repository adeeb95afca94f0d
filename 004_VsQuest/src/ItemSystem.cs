using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Loads the action items of every mod's "config/itemconfig.json" ({ "actionItems": [ ... ] }) into the
    /// registry, keyed by id; a later mod's entry with the same id replaces an earlier one.
    /// </summary>
    public class ItemSystem : ModSystem
    {
        public Dictionary<string, ActionItem> ActionItemRegistry { get; private set; } = new Dictionary<string, ActionItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The registry of the last side that loaded it, for code that has no API at hand.</summary>
        public static Dictionary<string, ActionItem> StaticActionItemRegistry { get; private set; }

        /// <summary>Rolls and applies the quality of action item stacks.</summary>
        public ItemQualityService QualityService { get; } = new ItemQualityService();

        public override void AssetsLoaded(ICoreAPI api)
        {
            var registry = LoadConfigList<ActionItem>(api, "itemconfig", "actionItems", item => string.IsNullOrWhiteSpace(item.itemCode) ? null : item.id);
            ActionItemRegistry = registry;
            StaticActionItemRegistry = registry;
            ItemQualityService.Load(api);
        }

        /// <summary>
        /// Reads the list under <paramref name="key"/> of every mod's "config/&lt;file&gt;.json" into a registry keyed by
        /// <paramref name="idOf"/> (entries without an id are skipped; a later mod's entry replaces an earlier one).
        /// </summary>
        internal static Dictionary<string, T> LoadConfigList<T>(ICoreAPI api, string file, string key, Func<T, string> idOf) where T : class
        {
            var path = "config/" + file + ".json";
            var registry = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var asset in api.Assets.GetMany(path).Where(a => a.Location.Path == path))
            {
                try
                {
                    foreach (var entry in JObject.Parse(asset.ToText())[key]?.ToObject<List<T>>() ?? new List<T>())
                    {
                        var id = entry == null ? null : idOf(entry);
                        if (!string.IsNullOrWhiteSpace(id)) registry[id] = entry;
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Error("[vsquest] Could not read {0}: {1}", asset.Location, ex.Message);
                }
            }
            return registry;
        }
    }
}
