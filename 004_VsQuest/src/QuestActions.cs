using VsQuest;
using VsQuest.Systems.Reputation;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using System;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.Common.Entities;
using System.Globalization;
using ArcanumLib.Data;

namespace VsQuest
{
    #region Concrete Actions

    /// <summary>
    /// Adds a core level to a player via quest/dialogue action.
    /// No vanilla xp points are awarded by this action.
    /// </summary>
    public class AddCoreLevelQuestAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            if (args == null || args.Length < 1 || string.IsNullOrWhiteSpace(args[0])) return;

            RuneSystem runeSystem = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            runeSystem?.AddCoreLevel(byPlayer, args[0].Trim());
        }
    }

    /// <summary>
    /// Adds an aspect level to a player via quest/dialogue action.
    /// No vanilla xp points are awarded by this action.
    /// </summary>
    public class AddAspectLevelQuestAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            if (args == null || args.Length < 1 || string.IsNullOrWhiteSpace(args[0])) return;

            RuneSystem runeSystem = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            runeSystem?.AddRuneLevel(byPlayer, args[0].Trim());
        }
    }

    /// <summary>
    /// Adds Concretum to a player via quest/dialogue action.
    /// </summary>
    public class AddRuneCurrencyAction : PlayerActionBase
    {
        protected override int MinArgs => 2;
        protected override string ActionName => "addrunecurrency";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string type = args[0];
            if (string.IsNullOrWhiteSpace(type)) return;
            // Only a positive integer amount is granted; zero, negative or non-numeric values end
            // the action.
            if (!int.TryParse(args[1], out int amount) || amount <= 0) return;

            RuneSystem rs = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            rs?.AddRuneCurrency(player, type, amount);
        }
    }

    /// <summary>
    /// Removes a player attribute by key.
    /// Args: key
    /// </summary>
    public class RemovePlayerAttributeAction : PlayerActionBase
    {
        protected override int MinArgs => 1;
        protected override string ActionName => "removeplayerattribute";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            player.Entity.WatchedAttributes.RemoveAttribute(args[0]);
        }
    }

    /// <summary>
    /// Adds a player attribute.
    /// Args: key, value
    /// </summary>
    public class AddPlayerAttributeAction : PlayerActionBase
    {
        protected override int MinArgs => 2;
        protected override string ActionName => "addplayerattribute";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string key = args[0];
            string value = args[1];
            
            if (string.IsNullOrWhiteSpace(key)) return;
            
            SyncedTreeAttribute attrs = player.Entity?.WatchedAttributes;
            if (attrs == null) return;
            
            attrs.SetString(key, value);
            // Marking the key dirty is what queues the new value for sync to clients; SetString
            // alone does not.
            attrs.MarkPathDirty(key);
            
            // Track attribute for automatic cleanup on quest abandon
            if (!string.IsNullOrWhiteSpace(QuestId) && QuestId.Contains(":"))
            {
                // Only quest ids containing a colon are recorded for cleanup; other ids leave the
                // attribute untracked.
                VsQuest.QuestAttributeTracker.Record(player, QuestId, key, null);
            }

            // Mirror into the VanillaDialogues variable scope so dialogue triggers resolve this as a
            // player variable even though the canonical store remains the WatchedAttributes tree.
            try
            {
                var varSys = sapi.ModLoader?.GetModSystem<VariablesModSystem>(true);
                if (varSys?.VarData != null)
                {
                    varSys.SetPlayerVariable(player.PlayerUID, key, value);
                    // The whole variable data set is sent, and only to this player.
                    sapi.Network?.GetChannel("variable")?.SendPacket(varSys.VarData, player);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("quests/quest-events", "[AddPlayerAttributeAction] Failed to sync dialogue variable '{0}' to {1}: {2}", key, player.PlayerName, ex);
            }
        }
    }

    /// <summary>
    /// Allows player to select character once.
    /// Args: none
    /// </summary>
    public class AllowCharSelOnceAction : PlayerActionBase
    {
        protected override int MinArgs => 0;
        protected override string ActionName => "allowcharselonce";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            player.Entity.SetAndMarkDirty("allowcharselonce", true);
        }
    }

    /// <summary>
    /// Adds currency to player.
    /// Args: currencyType, amount
    /// </summary>
    public class AddCurrencyAction : PlayerActionBase
    {
        protected override int MinArgs => 2;
        protected override string ActionName => "addcurrency";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string currencyType = args[0];
            if (string.IsNullOrWhiteSpace(currencyType)) return;
            // Zero, negative or non-integer amounts grant nothing.
            if (!int.TryParse(args[1], out int amount) || amount <= 0) return;

            // Optional chance arg (0..1). Lets one action entry roll many possible drops, e.g. a
            // stack of these with a low chance each — no scripting needed for a drop table.
            if (args.Length >= 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float chance)
                && sapi.World.Rand.NextDouble() >= chance)
            {
                return;
            }

            PlayerProgressionSystem progSys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (progSys == null) return;

            progSys.AddCurrency(player.PlayerUID, currencyType, amount);
            // With no quest id the log entry carries no quest context.
            RewardLog.Received(player, "Quest action", $"{amount} {currencyType}", string.IsNullOrEmpty(QuestId) ? null : "quest " + QuestId);
        }
    }

    /// <summary>
    /// Multiplies a numeric player attribute by a constant, with optional max/min clamp.
    /// Works on numeric top-level attributes and on nested paths (e.g. "Health.currenthealth") —
    /// touches ONLY the attribute itself, never base max values.
    ///
    /// Args: stat, multiplier, [max], [min]
    /// - stat       : attribute key of a number. Top-level or nested with dots
    ///                ("Health.currenthealth").
    /// - multiplier : float, culture-invariant (use "." as decimal separator in InvariantCulture).
    /// - max        : optional ceiling applied after multiplying.
    /// - min        : optional floor applied after multiplying.
    /// </summary>
    public class MultiplyPlayerStatAction : PlayerActionBase
    {
        protected override int MinArgs => 2;
        protected override string ActionName => "multiplystat";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string path = args[0];

            if (string.IsNullOrWhiteSpace(path))
            {
                QuestLog.Warning("quests/quest-events", "[MultiplyPlayerStatAction] Empty stat path for player '{0}'.", player?.PlayerUID ?? "unknown");
                return;
            }

            if (!TryParseFloat(args[1], out float multiplier))
            {
                QuestLog.Warning("quests/quest-events", "[MultiplyPlayerStatAction] Invalid multiplier '{0}' for player '{1}'.", args[1], player?.PlayerUID ?? "unknown");
                return;
            }

            float? max = null;
            // An unparseable max or min is dropped rather than aborting the action.
            if (args.Length >= 3 && TryParseFloat(args[2], out float maxValue)) max = maxValue;

            float? min = null;
            if (args.Length >= 4 && TryParseFloat(args[3], out float minValue)) min = minValue;

            SyncedTreeAttribute root = player.Entity.WatchedAttributes;
            if (root == null) return;

            string[] parts = path.Split('.');

            // Top-level: a numeric key directly under the watched attributes.
            if (parts.Length == 1)
            {
                MultiplyFloat(root, root, parts[0], multiplier, max, min, path);
                return;
            }

            // Nested: walk down TreeAttributes, accept the leaf wherever it lands.
            // The leaf write always goes through the parent TreeAttribute (SetFloat) which
            // ensures the dirty bit propagates the right way for nested behavior trees.
            TreeAttribute cursor = root;
            // Every segment except the last names an intermediate tree; the last is the float key.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var child = cursor.GetTreeAttribute(parts[i]) as TreeAttribute;
                // An intermediate key that yields no TreeAttribute gets a new empty tree written
                // in its place, which replaces whatever was stored there.
                if (child == null)
                {
                    // Create the missing intermediate tree so the leaf can be written.
                    child = new TreeAttribute();
                    cursor.SetAttribute(parts[i], child);
                }
                cursor = child;
            }

            MultiplyFloat(root, cursor, parts[parts.Length - 1], multiplier, max, min, path);
        }

        private void MultiplyFloat(SyncedTreeAttribute rootTree, TreeAttribute leafTree, string key, float multiplier, float? max, float? min, string originalPath)
        {
            // A key holding a subtree is not a number; leave the stored data untouched.
            if (leafTree[key] is ITreeAttribute)
            {
                QuestLog.Warning("quests/quest-events", "[MultiplyPlayerStatAction] Stat path '{0}' is a subtree, not a number.", originalPath);
                return;
            }

            // A missing key reads as 0, so the product is 0 and only a min can lift it.
            float current = leafTree.GetFloat(key, 0f);
            float result = current * multiplier;
            // For example, current 10 times 1.5 gives 15; with max 12 the result is 12.
            if (max.HasValue && result > max.Value) result = max.Value;
            // Min is applied after max, so when min exceeds max the result equals min.
            if (min.HasValue && result < min.Value) result = min.Value;

            leafTree.SetFloat(key, result);

            // Only the top-level key is marked dirty, which covers writes made deep inside its
            // subtree.
            string rootKey = originalPath.Split('.')[0];
            rootTree.MarkPathDirty(rootKey);
        }

        private bool TryParseFloat(string text, out float value)
        {
            // The invariant culture fixes "." as the decimal separator whatever the server locale.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
    #endregion
}
