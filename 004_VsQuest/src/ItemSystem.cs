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
            var registry = new Dictionary<string, ActionItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var asset in api.Assets.GetMany("config/itemconfig.json").Where(a => a.Location.Path == "config/itemconfig.json"))
            {
                try
                {
                    var items = JObject.Parse(asset.ToText())["actionItems"]?.ToObject<List<ActionItem>>() ?? new List<ActionItem>();
                    foreach (var item in items)
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.id) || string.IsNullOrWhiteSpace(item.itemCode)) continue;
                        registry[item.id] = item;
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Error("[vsquest] Could not read {0}: {1}", asset.Location, ex.Message);
                }
            }
            ActionItemRegistry = registry;
            StaticActionItemRegistry = registry;
            ItemQualityService.Load(api);
        }
    }
}
