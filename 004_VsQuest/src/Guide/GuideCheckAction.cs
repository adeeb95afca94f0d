/*
 * Quest action that recomputes whether a player may teleport to guide points and publishes each
 * result as "1" or "0" under a per-point key, plus one summary key. With no arguments it checks
 * every configured point; otherwise it checks only the listed ids and skips unknown ones silently.
 * Values go to the player's watched attributes and, when the variables mod system is loaded, to
 * its player variables, which are then sent to that player.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Guide
{
    public class GuideCheckAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            if (sapi == null || player?.Entity == null) return;

            // The summary is "1" when at least one checked point is available; if no known point
            // is checked, it stays "0".
            bool anyAvailable = false;

            if (args == null || args.Length == 0)
            {
                foreach (GuidePoint point in GuidePointManager.AllPoints)
                {
                    if (SetAvailability(point, player, sapi)) anyAvailable = true;
                }
            }
            else
            {
                foreach (string id in args)
                {
                    if (!GuidePointManager.TryGetPoint(id, out GuidePoint point)) continue;
                    if (SetAvailability(point, player, sapi)) anyAvailable = true;
                }
            }

            SetPlayerAttribute(player, sapi, "melnevio_teleport_any_available", anyAvailable ? "1" : "0");
        }

        private bool SetAvailability(GuidePoint point, IServerPlayer player, ICoreServerAPI sapi)
        {
            bool available = GuidePointManager.IsAvailable(point, player, sapi, out _);
            SetPlayerAttribute(player, sapi, "melnevio_teleport_" + point.Id, available ? "1" : "0");
            return available;
        }

        internal static void SetPlayerAttribute(IServerPlayer player, ICoreServerAPI sapi, string key, string value)
        {
            SyncedTreeAttribute list = player.Entity.WatchedAttributes;
            if (list == null) return;

            list.SetString(key, value);
            // Marking the path dirty lets the changed attribute sync to clients.
            list.MarkPathDirty(key);

            try
            {
                VariablesModSystem vmod = sapi.ModLoader.GetModSystem<VariablesModSystem>();
                if (vmod != null)
                {
                    vmod.SetPlayerVariable(player.PlayerUID, key, value);

                    var channel = sapi.Network.GetChannel("variable");
                    // The whole variable data set goes to this player only; a failure here is
                    // logged and does not undo the watched attribute already set.
                    channel?.SendPacket(vmod.VarData, new IServerPlayer[] { player });
                }
            }
            catch (System.Exception ex)
            {
                sapi.Logger.Warning("[GuideCheckAction] Failed to sync variable '{0}': {1}", key, ex);
            }
        }
    }
}
