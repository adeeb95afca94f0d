/*
 * Builds the guidepoints chat command tree on the server and hands each subcommand to
 * GuidePointManager, GuideTeleportEffects or GuideNetwork. The bare command replies with usage
 * text; reload, list and tp need server control privilege, while gui and check need a player
 * caller. Replies are localized through Lang keys, and point names and lock reasons go through
 * Localize so prefixed keys resolve. Handlers that need the server API take it from the calling
 * player's world, so without a player entity they return an error instead of acting.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Guide
{
    public static class GuideCommands
    {
        private const string LangPrefix = "";

        /// <summary>
        /// Strips a leading "melnevio:" case-insensitively before lookup, so "melnevio:foo" and "foo"
        /// map to the same key.
        /// </summary>
        private static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key.StartsWith("melnevio:", System.StringComparison.OrdinalIgnoreCase))
            {
                key = key.Substring("melnevio:".Length);
            }
            return Vintagestory.API.Config.Lang.Get(key);
        }

        public static void Register(ICoreServerAPI sapi)
        {
            var root = sapi.ChatCommands.Create("guidepoints")
                .WithDescription(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-desc"))
                .RequiresPrivilege(Privilege.chat);

            root.HandleWith(OnDefault);

            root.BeginSubCommand("reload")
                .WithDescription(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-reload-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnReload)
                .EndSubCommand();

            root.BeginSubCommand("list")
                .WithDescription(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-list-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnList)
                .EndSubCommand();

            root.BeginSubCommand("tp")
                .WithDescription(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-tp-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("pointId"))
                .HandleWith(OnTp)
                .EndSubCommand();

            root.BeginSubCommand("gui")
                .WithDescription(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-gui-desc"))
                .RequiresPlayer()
                .HandleWith(OnGui)
                .EndSubCommand();

            root.BeginSubCommand("check")
                .WithDescription(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-check-desc"))
                .RequiresPlayer()
                .HandleWith(OnCheck)
                .EndSubCommand();
        }

        private static TextCommandResult OnDefault(TextCommandCallingArgs args)
        {
            string usage = Vintagestory.API.Config.Lang.Get("guidepoints-cmd-usage");
            return TextCommandResult.Success(usage);
        }

        private static TextCommandResult OnReload(TextCommandCallingArgs args)
        {
            // The count in the reply is read after Load, so it reflects the reloaded point list.
            ICoreServerAPI sapi = args.Caller.Player?.Entity?.World?.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-api"));

            GuidePointManager.Load(sapi);
            return TextCommandResult.Success(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-reloaded", GuidePointManager.AllPoints.Count));
        }

        private static TextCommandResult OnList(TextCommandCallingArgs args)
        {
            // An empty point list gets its own message instead of an empty reply.
            if (GuidePointManager.AllPoints.Count == 0)
                return TextCommandResult.Success(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-list-empty"));

            var sb = new StringBuilder();
            foreach (GuidePoint p in GuidePointManager.AllPoints)
            {
                // Each line passes the id, the localized name, the cost and the currency
                // GuidePointManager resolves for the point, in that order, to the line template.
                sb.AppendLine(Vintagestory.API.Config.Lang.Get(
                    "guidepoints-cmd-list-line",
                    p.Id,
                    Localize(p.Name),
                    p.Cost,
                    GuidePointManager.GetCurrency(p)));
            }

            return TextCommandResult.Success(sb.ToString());
        }

        private static TextCommandResult OnTp(TextCommandCallingArgs args)
        {
            // Parsers[0] is the pointId word parser set up in Register.
            string id = args.Parsers[0].GetValue() as string;
            if (string.IsNullOrWhiteSpace(id))
                return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-tp-no-id"));

            if (!GuidePointManager.TryGetPoint(id, out GuidePoint point))
                return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-not-found"));

            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player?.Entity == null)
                return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-player"));

            ICoreServerAPI sapi = player.Entity.World.Api as ICoreServerAPI;
            if (sapi == null)
                return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-api"));

            // Checks run in order: id, then player, then API, then position. The first failure
            // decides the error message.
            if (!GuidePointManager.TryGetPosition(point, out var pos))
                return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-no-position"));

            // The destination is the block centre one block above the stored position, so (10, 64,
            // -3) becomes (10.5, 65.0, -2.5). The dimension comes from the point, and the player's
            // current pitch and yaw are kept.
            EntityPos destination = new EntityPos
            {
                X = pos.X + 0.5,
                Y = pos.Y + 1.0,
                Z = pos.Z + 0.5,
                Dimension = point.Dimension,
                Pitch = player.Entity.Pos.Pitch,
                Yaw = player.Entity.Pos.Yaw
            };
            // The command returns success with an empty message right after handing off to
            // GuideTeleportEffects.Begin.
            GuideTeleportEffects.Begin(sapi, player, point, destination);
            return TextCommandResult.Success("");
        }

        private static TextCommandResult OnGui(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player?.Entity == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-player"));

            ICoreServerAPI sapi = player.Entity.World.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-api"));

            // Passes the player to GuideNetwork.SendGuidePoints; nothing else happens, and the
            // reply text is empty.
            GuideNetwork.SendGuidePoints(player, sapi);
            return TextCommandResult.Success("");
        }

        private static TextCommandResult OnCheck(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player?.Entity == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-player"));

            ICoreServerAPI sapi = player.Entity.World.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error(Vintagestory.API.Config.Lang.Get("guidepoints-cmd-no-api"));

            var sb = new StringBuilder();
            foreach (GuidePoint p in GuidePointManager.AllPoints)
            {
                // Evaluates every point for this caller. A locked point with no reason falls back
                // to the guidepoints-locked key, and reasons are localized so a prefixed key still
                // resolves.
                bool ok = GuidePointManager.IsAvailable(p, player, sapi, out string reason);
                sb.AppendLine(Vintagestory.API.Config.Lang.Get(
                    "guidepoints-cmd-check-line",
                    Localize(p.Name),
                    ok ? Vintagestory.API.Config.Lang.Get("guidepoints-cmd-check-yes") : Localize(reason ?? "guidepoints-locked")));
            }

            return TextCommandResult.Success(sb.ToString());
        }
    }
}
