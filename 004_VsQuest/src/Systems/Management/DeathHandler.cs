/*
 * Passes an entity death, with the player and the active quests, unchanged to
 * QuestDeathUtil.HandleEntityDeath and returns nothing itself.
 */
using Vintagestory.API.Server;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest.Systems.Management
{
    public static class DeathHandler
    {
        /// <summary>Forwards entity-death handling to the quest death utility.</summary>
        public static void HandleEntityDeath(
            ICoreServerAPI sapi,
            List<ActiveQuest> quests,
            EntityPlayer player,
            Entity entity)
        {
            // No arguments are checked here; nulls reach the utility as given.
            QuestDeathUtil.HandleEntityDeath(sapi, quests, player, entity);
        }
    }
}
