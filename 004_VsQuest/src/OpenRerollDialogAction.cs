/*
 * Reopens the quest selection dialog from a quest giver for a reroll. Execute first resolves the
 * QuestSystem and then tries to resend the quest giver's info to the player. Only when that
 * succeeds does it tell the reroll GUI handler to open its GUI, so the two dialogs never get out
 * of step.
 */
using System;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>
    /// Opens the QuestSelectGui for a quest reroll using the standard
    /// EntityBehaviorQuestGiver.SendQuestInfoMessageToClient path, then notifies the reroll GUI handler.
    /// </summary>
    public class OpenRerollDialogAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            var questSystem = sapi.ModLoader.GetModSystem<QuestSystem>();
            if (questSystem is null) return;
            // A false result (missing player, entity or behavior, or a caught exception) skips the
            // reroll handler entirely.
            if (TryOpenQuestSelectForReroll(sapi, message, byPlayer))
            {
                questSystem.RerollGuiNetworkHandler.OnOpenGuiMessage(byPlayer, new OpenRerollGuiMessage());
            }
        }

        private bool TryOpenQuestSelectForReroll(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer)
        {
            try
            {
                EntityPlayer? player = byPlayer?.Entity;
                if (player is null) return false;

                // The quest giver is looked up by the id carried in the message; an unknown or
                // unloaded id yields null and aborts.
                Entity? questGiverEntity = sapi.World.GetEntityById(message.questGiverId);
                if (questGiverEntity is null) return false;

                EntityBehaviorQuestGiver? behavior = questGiverEntity.GetBehavior<EntityBehaviorQuestGiver>();
                if (behavior is null) return false;

                // Takes the player's entity rather than the IServerPlayer, which is why the entity
                // was resolved above.
                behavior.SendQuestInfoMessageToClient(sapi, player, false, 6);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into false instead of propagating to the action
                // caller.
                QuestLog.Warning("system/errors", "[OpenRerollDialogAction] failed to open QuestSelectGui: {0}", ex);
                return false;
            }
        }
    }
}
