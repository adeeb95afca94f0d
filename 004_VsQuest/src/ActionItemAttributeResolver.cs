using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Brings a stack that carries an action item id up to the action item's configured
    /// attributes, so stacks made before a config change read the current values.
    /// </summary>
    public class ActionItemAttributeResolver
    {
        private readonly Dictionary<string, ActionItem> registry;

        public ActionItemAttributeResolver(Dictionary<string, ActionItem> registry)
        {
            this.registry = registry;
        }

        public void EnsureActionItemAttributes(ItemSlot slot)
        {
            var stack = slot?.Itemstack;
            string id = stack?.Attributes?.GetString(ItemAttributeUtils.ActionItemIdKey, null);
            if (string.IsNullOrWhiteSpace(id) || registry == null || !registry.TryGetValue(id, out var actionItem)) return;
            ItemAttributeUtils.ApplyActionItemAttributes(stack, actionItem);
        }
    }
}
