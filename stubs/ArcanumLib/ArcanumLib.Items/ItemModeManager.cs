// Stand-in of the maker's library type ArcanumLib.Items.ItemModeManager: reads the modes and the active mode of an item stack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ArcanumLib.Items
{
    public static class ItemModeManager
    {
        /// <summary>The mode ids stored on the stack's attributes.</summary>
        public static bool TryGetModes(ITreeAttribute attrs, out List<string> modes, ItemModeConfig config)
        {
            modes = null;
            var attr = attrs?[config.ModesAttributeKey];
            if (attr is StringArrayAttribute sa) modes = sa.value?.ToList();
            else if (attr is TreeArrayAttribute ta) modes = ta.value?.Select(t => t?.GetString("id")).ToList();
            return modes != null && modes.Count > 0;
        }

        public static int GetActiveModeIndex(ITreeAttribute attrs, ItemModeConfig config) => attrs?.GetInt(config.ModeIndexAttributeKey, 0) ?? 0;

        /// <summary>The active index clamped into a list of <paramref name="modeCount"/> modes.</summary>
        public static int GetActiveModeIndex(ITreeAttribute attrs, int modeCount, ItemModeConfig config) => Math.Clamp(GetActiveModeIndex(attrs, config), 0, Math.Max(0, modeCount - 1));

        public static void SetActiveModeIndex(ITreeAttribute attrs, int index, ItemModeConfig config) => attrs?.SetInt(config.ModeIndexAttributeKey, index);

        public static void SetActiveModeIndex(ItemSlot slot, int index, ItemModeConfig config)
        {
            if (slot?.Itemstack == null) return;
            SetActiveModeIndex(slot.Itemstack.Attributes, index, config);
            slot.MarkDirty();
        }

        /// <summary>One tool-mode entry per mode, named through the config's resolver.</summary>
        public static SkillItem[] GetToolModeSkillItems(ICoreClientAPI capi, IReadOnlyList<string> modes, ItemModeConfig config)
            => (modes ?? Array.Empty<string>()).Select(m => new SkillItem { Code = new AssetLocation(m ?? ""), Name = config?.NameResolver?.Invoke(m) ?? m }).ToArray();

        /// <summary>The id of the active mode; false when the stack has no modes.</summary>
        public static bool TryGetActiveModeId(ITreeAttribute attrs, out string modeId, ItemModeConfig config)
        {
            modeId = null;
            if (!TryGetModes(attrs, out var modes, config)) return false;
            int index = Math.Clamp(GetActiveModeIndex(attrs, config), 0, modes.Count - 1);
            modeId = modes[index];
            return modeId != null;
        }

        /// <summary>An effect without a mode runs in every mode; one with a mode only while that mode is active.</summary>
        public static bool ShouldRunForMode(string effectMode, string activeMode)
            => string.IsNullOrWhiteSpace(effectMode) || string.Equals(effectMode, activeMode, StringComparison.OrdinalIgnoreCase);
    }
}
