/*
 * Quest action that adds a player's karma from an old export onto their current karma, once per
 * player. Execute checks a watched-attribute flag and fetches the karma manager and the old-karma
 * cache from the service registry. It looks the player up by UID, then by name, and writes the
 * summed total back. The flag is set both after a merge and when there is nothing to import, so
 * later runs only report that the import already happened.
 */
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Karma;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;

namespace zenvonix.Systems.Actions.Karma
{
    /// <summary>
    /// Import karma from ModConfig/old_karma.json into the player's current karma.
    /// </summary>
    public class ImportKarmaAction : IQuestAction
    {
        private const string ImportedFlagKey = "cyterex:karma-imported";
        private const string LangPrefix = "zenvonix:";

        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            // Returns without any message when the API, player, entity or watched attributes are
            // missing.
            if (sapi == null || byPlayer?.Entity?.WatchedAttributes == null) return;

            // Check if already imported
            if (byPlayer.Entity.WatchedAttributes.GetBool(ImportedFlagKey, false))
            {
                byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get($"{LangPrefix}karma-import-already"),
                    Vintagestory.API.Common.EnumChatType.Notification);
                return;
            }

            var karmaMgr = ModServices.Get<KarmaManager>();
            if (karmaMgr == null)
            {
                byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get($"{LangPrefix}karma-import-unavailable"),
                    Vintagestory.API.Common.EnumChatType.Notification);
                return;
            }

            var oldKarmaCache = ModServices.Get<OldKarmaCache>();
            // The cache counts as loaded only if at least one record with a UID was read.
            if (oldKarmaCache == null || !oldKarmaCache.IsLoaded)
            {
                byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get($"{LangPrefix}karma-import-cache-unavailable"),
                    Vintagestory.API.Common.EnumChatType.Notification);
                return;
            }

            // Lookup old karma by UID, fallback to name
            int oldKarma = 0;
            // The name lookup runs only after a UID miss; both lookups ignore case.
            bool found = oldKarmaCache.TryGetByUid(byPlayer.PlayerUID, out oldKarma);
            if (!found)
                found = oldKarmaCache.TryGetByName(byPlayer.PlayerName, out oldKarma);

            // A found value of 0 is treated the same as no data.
            if (!found || oldKarma == 0)
            {
                // Mark as imported anyway so player doesn't see repeated messages
                // But only if genuinely zero or not found
                byPlayer.Entity.WatchedAttributes.SetBool(ImportedFlagKey, true);
                // MarkPathDirty queues the changed flag so it syncs like other watched attributes.
                byPlayer.Entity.WatchedAttributes.MarkPathDirty(ImportedFlagKey);

                byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get($"{LangPrefix}karma-import-no-data"),
                    Vintagestory.API.Common.EnumChatType.Notification);
                return;
            }

            // Get player's current game karma
            int gameKarma = karmaMgr.GetPlayerKarmaPoints(byPlayer.PlayerUID);

            // Add old karma to game karma
            int newTotal = gameKarma + oldKarma;

            // Set the new karma total
            karmaMgr.SetPlayerKarmaPoints(byPlayer.PlayerUID, newTotal);

            // Mark as imported
            byPlayer.Entity.WatchedAttributes.SetBool(ImportedFlagKey, true);
            // The flag is set only after the new total has been stored; for example, game karma 40
            // plus old karma -15 stores 25 and reports 40, -15 and 25.
            byPlayer.Entity.WatchedAttributes.MarkPathDirty(ImportedFlagKey);

            // Notify
            byPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.Get($"{LangPrefix}karma-import-success", gameKarma, oldKarma, newTotal),
                Vintagestory.API.Common.EnumChatType.Notification);

            // Log
            sapi.Logger.Notification("[ImportKarma] {0} ({1}): game={2}, old={3}, merged={4}",
                byPlayer.PlayerName, byPlayer.PlayerUID, gameKarma, oldKarma, newTotal);
        }
    }
}
