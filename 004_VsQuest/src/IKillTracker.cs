/*
 * Objective tracker fed kills by entity code and player; passing the killed entity itself is
 * optional.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    public interface IKillTracker : IObjectiveTracker
    {
        void OnEntityKilled(string entityCode, IPlayer byPlayer, Entity? killedEntity = null);
    }
}
