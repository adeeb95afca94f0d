using System;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Positions a player has used (interacted with), kept in the player's watched attributes for
    /// the interact-at-coordinate objectives. The quest system records each block the player uses.
    /// </summary>
    public static class QuestInteractAtUtil
    {
        public static string InteractionKey(int x, int y, int z) => $"vsquest:interactat:{x},{y},{z}";

        /// <summary>Parses "X Y Z" (blanks or commas between the numbers).</summary>
        public static bool TryParsePos(string text, out int x, out int y, out int z)
        {
            x = y = z = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var parts = text.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 3 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) && int.TryParse(parts[2], out z);
        }

        public static bool HasInteraction(IPlayer player, int x, int y, int z)
            => player?.Entity?.WatchedAttributes?.GetBool(InteractionKey(x, y, z), false) == true;

        public static void MarkInteraction(IPlayer player, int x, int y, int z)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (attrs == null) return;
            string key = InteractionKey(x, y, z);
            attrs.SetBool(key, true);
            attrs.MarkPathDirty(key);
        }
    }
}
