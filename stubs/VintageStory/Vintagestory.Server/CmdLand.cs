// Stand-in of the game's type Vintagestory.Server.CmdLand: the game's /land command: 'list' shows the player's claims with their sizes, 'free <n>' gives one up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    public class CmdLand
    {
        readonly ServerMain server;
        public CmdLand(ServerMain server)
        {
            this.server = server;
            var api = server.ServerApi;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("land")
                .WithDescription("Manage your land claims")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .BeginSubCommand("list")
                    .WithDescription("List your land claims")
                    .HandleWith(args => landList((IServerPlayer)args.Caller.Player))
                .EndSubCommand()
                .BeginSubCommand("free")
                    .WithDescription("Give up one of your land claims")
                    .WithArgs(parsers.Int("claim index"))
                    .HandleWith(args => Free((IServerPlayer)args.Caller.Player, (int)args[0]))
                .EndSubCommand();
        }

        List<LandClaim> OwnClaims(IServerPlayer player) => server.Claims.All.Where(c => c.OwnedByPlayerUid == player.PlayerUID).ToList();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private TextCommandResult landList(IServerPlayer player)
        {
            var claims = OwnClaims(player);
            if (claims.Count == 0) return TextCommandResult.Success("You don't have any land claims");
            var lines = claims.Select((c, i) => string.Format("{0}: {1} ({2} m³)", i, c.Description, c.SizeXYZ));
            return TextCommandResult.Success("Your claims:\n" + string.Join("\n", lines));
        }

        /// <summary>The answer (freeLand, which mods patch) is made while the claim still stands; then the claim goes.</summary>
        TextCommandResult Free(IServerPlayer player, int claimIndex)
        {
            var claims = OwnClaims(player);
            var result = freeLand(player, claimIndex);
            if (result.Status == EnumCommandStatus.Success) server.Claims.Remove(claims[claimIndex]);
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private TextCommandResult freeLand(IServerPlayer player, int claimIndex)
        {
            var claims = OwnClaims(player);
            if (claimIndex < 0 || claimIndex >= claims.Count) return TextCommandResult.Error("Incorrect claim number, use /land list");
            var claim = claims[claimIndex];
            return TextCommandResult.Success(string.Format("Ok, claim {0} ({1} m³) removed", claim.Description, claim.SizeXYZ));
        }
    }
}
