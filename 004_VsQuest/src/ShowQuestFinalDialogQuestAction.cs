/*
 * Sends a dialog packet on the "brinevan" channel to the acting player, carrying a title, a body
 * text and up to two option keys. The static SingleOptionDialogs list names title and text pairs
 * that always show a single option. When the requested pair is in that list, the second option is
 * dropped before sending.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;


namespace VsQuest
{
    public class ShowQuestFinalDialogQuestAction : IQuestAction
    {
        /// <summary>
        /// Static and mutable, so it is shared by every instance; an entry matches only when both
        /// keys match, ignoring case.
        /// </summary>
        public static List<(string titleKey, string textKey)> SingleOptionDialogs = new();

        public void Execute(ICoreServerAPI api, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            // Fewer than two arguments throw a QuestException instead of sending a partial dialog.
            if (args.Length < 2) throw new QuestException("The 'showquestfinaldialog' action requires at least 2 arguments: titleLangKey, textLangKey.");

            string titleKey = args[0];
            string textKey = args[1];

            // Missing option arguments stay null in the message.
            string option1Key = args.Length >= 3 ? args[2] : null;
            string option2Key = args.Length >= 4 ? args[3] : null;

            // Example: with ("a","b") listed and args "A","B","yes","no", both keys match, so only
            // "yes" is sent.
            foreach ((string titleKeysEntry, string textKeysEntry) in SingleOptionDialogs)
            {
                if (!string.Equals(titleKey, titleKeysEntry, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(textKey, textKeysEntry, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Option1 is kept, so a listed pair still shows its first option.
                option2Key = null;
                break;
            }

            ShowQuestDialogMessage showMessage = new ShowQuestDialogMessage
            {
                TitleLangKey = titleKey,
                TextLangKey = textKey,
                Option1LangKey = option1Key,
                Option2LangKey = option2Key
            };

            api.Network
                .GetChannel("brinevan")
                .SendPacket(showMessage, byPlayer);
        }
    }
}
