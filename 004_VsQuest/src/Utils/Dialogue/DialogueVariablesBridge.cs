using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Utils.Dialogue
{
    /// <summary>
    /// Pumps quest / relationship state into <see cref="VariableData"/> the dialogue
    /// expression evaluator actually reads.
    ///
    /// The server keeps <see cref="VariableData.PlayerVariables"/>
    /// (keyed by player UID), which is what the expression evaluator looks up for the
    /// player side.
    /// </summary>
    public static class DialogueVariablesBridge
    {
        /// <summary>
        /// Projects every leaf attribute of <paramref name="watchedAttributes"/>
        /// into the server's PlayerVariables
        /// dictionary so dialogue expressions can reference them directly.
        /// </summary>
        public static void Apply(VariableData varData, string playerUid, ITreeAttribute watchedAttributes)
        {
            // Null data, a blank uid or no attributes cause a silent return without creating any
            // variables.
            if (varData == null || string.IsNullOrEmpty(playerUid) || watchedAttributes == null) return;

            if (!varData.PlayerVariables.TryGetValue(playerUid, out EntityVariables vars))
            {
                // The player's variable set is created on first use so later lookups by uid
                // succeed.
                vars = varData.PlayerVariables[playerUid] = new EntityVariables();
            }

            // Only a concrete TreeAttribute is enumerated; other ITreeAttribute implementations
            // are ignored.
            if (watchedAttributes is TreeAttribute tree)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, IAttribute> kv in tree)
                {
                    // Skip nested TreeAttributes and string arrays.
                    if (kv.Value is TreeAttribute || kv.Value is StringArrayAttribute) continue;
                    // Only top-level entries are copied, as strings; a null value is stored as
                    // null.
                    vars[kv.Key] = kv.Value?.ToString();
                }
            }
        }
    }
}
