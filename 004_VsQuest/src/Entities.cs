/*
 * Declares three entity quest actions, each named by its ActionName string. Each overrides
 * ExecuteAction, which receives the server API, the quest message and the acting player.
 */
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Common;

namespace VsQuest
{
    public class RecruitEntityAction : EntityActionBase
    {
        /// <summary>
        /// With MinArgs at 0, an empty argument array is accepted, so any code in these
        /// ExecuteAction bodies must check args.Length before reading an argument.
        /// </summary>
        protected override int MinArgs => 0;

        protected override string ActionName => "recruitentity";

        protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
        }
    }

    public class CooldownBlockAction : EntityActionBase
    {
        protected override int MinArgs => 0;

        protected override string ActionName => "cooldownblock";

        protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
        }
    }

    public class CycleEntityAnimationAction : EntityActionBase
    {
        protected override int MinArgs => 0;

        protected override string ActionName => "cycleentityanimation";

        protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
        }
    }
}
