// Stand-in of the game's player commands /gamemode (the caller's game mode) and /tp (the caller's position, and yaw in degrees); each tells the client too.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Server
{
    public class CmdPlayerState
    {
        readonly ServerMain server;
        public CmdPlayerState(ServerMain server)
        {
            this.server = server;
            var api = server.ServerApi;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("gamemode")
                .WithDescription("Shows or sets your game mode")
                .RequiresPrivilege(Privilege.gamemode)
                .RequiresPlayer()
                .WithArgs(parsers.OptionalWordRange("mode", "survival", "creative"))
                .HandleWith(args => GameMode((IServerPlayer)args.Caller.Player, (string)args[0]));
            api.ChatCommands.Create("tp")
                .WithDescription("Teleports you to a position")
                .RequiresPrivilege(Privilege.tp)
                .RequiresPlayer()
                .WithArgs(parsers.Float("x"), parsers.Float("y"), parsers.Float("z"), parsers.OptionalFloat("yaw", float.NaN))
                .HandleWith(args => Teleport((IServerPlayer)args.Caller.Player, new Vec3d((float)args[0], (float)args[1], (float)args[2]), (float)args[3]));
        }

        /// <summary>Without a mode, tells the current one; else sets it on the server and on the player's client.</summary>
        TextCommandResult GameMode(IServerPlayer player, string mode)
        {
            if (string.IsNullOrEmpty(mode)) return TextCommandResult.Success("Your game mode is " + player.WorldData.CurrentGameMode);
            var value = mode == "creative" ? EnumGameMode.Creative : EnumGameMode.Survival;
            player.WorldData.CurrentGameMode = value;
            server.Connection.SendToPlayer(player, () => { if (server.Connection.Client?.Player is IPlayer p) p.WorldData.CurrentGameMode = value; });
            return TextCommandResult.Success("Game mode set to " + value);
        }

        /// <summary>Moves the player's entity, on the server and on the player's client; with a yaw (degrees), turns it too.</summary>
        TextCommandResult Teleport(IServerPlayer player, Vec3d pos, float yawDeg)
        {
            void Move(Vintagestory.API.Common.Entities.Entity e)
            {
                e.TeleportTo(pos);
                if (!float.IsNaN(yawDeg)) e.Pos.Yaw = e.ServerPos.Yaw = yawDeg * GameMath.DEG2RAD;
            }
            Move(player.Entity);
            server.Connection.SendToPlayer(player, () => { if (server.Connection.Client?.Player?.Entity is { } e) Move(e); });
            return TextCommandResult.Success(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Teleported to {0:0.##} {1:0.##} {2:0.##}", pos.X, pos.Y, pos.Z));
        }
    }
}
