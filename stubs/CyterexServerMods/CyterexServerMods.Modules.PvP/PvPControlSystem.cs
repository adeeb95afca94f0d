// Stand-in of the maker's type CyterexServerMods.Modules.PvP.PvPControlSystem: players hit each other only when both take part
// in political play.
using CyterexServerMods.Modules.Chat.PoliticalChat;
using Vintagestory.API.MathTools;

namespace CyterexServerMods.Modules.PvP
{
    public class PvPControlSystem
    {
        public PvPDecision ShouldAllowPvP(string attackerUid, string victimUid, BlockPos attackerPos, BlockPos victimPos)
        {
            bool attacker = PoliticalApi.IsPoliticalParticipant(attackerUid) || PoliticalApi.IsPlayerPolitical(attackerUid);
            bool victim = PoliticalApi.IsPoliticalParticipant(victimUid) || PoliticalApi.IsPlayerPolitical(victimUid);
            if (attacker && victim) return new PvPDecision { Allowed = true, Reason = "both political" };
            return new PvPDecision
            {
                Allowed = false,
                Reason = attacker ? "victim not political" : "attacker not political",
                BlockMessage = attacker ? "This player does not take part in combat." : "You do not take part in combat (/combat)."
            };
        }
    }
}
