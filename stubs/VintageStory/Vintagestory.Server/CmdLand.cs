// Stand-in of the game's type Vintagestory.Server.CmdLand: the game's /land command: 'list' shows the player's claims with their sizes, 'free <n>' gives one up,
// 'claim new|start|end|add|save <description>' makes a block claim: its corners marked where the player stands, each area added, the claim saved.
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
            // Here /land has only list, free and claim new/start/end/add/save; the game's command
            // has more, such as claim cancel and claim grant.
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
                .EndSubCommand()
                .BeginSubCommand("claim")
                    .WithDescription("Make a new land claim, area by area")
                    .RequiresPrivilege(Privilege.claimland)
                    .BeginSubCommand("new").WithDescription("Start a new claim").HandleWith(args => NewClaim((IServerPlayer)args.Caller.Player)).EndSubCommand()
                    .BeginSubCommand("start").WithDescription("Mark where you stand as an area's first corner").HandleWith(args => Mark((IServerPlayer)args.Caller.Player, 0)).EndSubCommand()
                    .BeginSubCommand("end").WithDescription("Mark where you stand as an area's other corner").HandleWith(args => Mark((IServerPlayer)args.Caller.Player, 1)).EndSubCommand()
                    .BeginSubCommand("add").WithDescription("Add the area between the corners to the claim").HandleWith(args => AddArea((IServerPlayer)args.Caller.Player)).EndSubCommand()
                    .BeginSubCommand("save").WithDescription("Save the claim").WithArgs(parsers.All("description")).HandleWith(args => Save((IServerPlayer)args.Caller.Player, (string)args[0])).EndSubCommand()
                .EndSubCommand();
        }

        // The claim each player is making, and the corners marked.
        readonly Dictionary<string, (LandClaim claim, BlockPos[] corners)> making = new Dictionary<string, (LandClaim, BlockPos[])>();

        /// <summary>Begins a claim of the player's, with no area yet.</summary>
        TextCommandResult NewClaim(IServerPlayer player)
        {
            making[player.PlayerUID] = (LandClaim.CreateClaim(player, player.Role.PrivilegeLevel), new BlockPos[2]);
            return TextCommandResult.Success("New claim started: mark an area with /land claim start and end, then /land claim add");
        }

        /// <summary>Marks the block the player stands in as the first (0) or the other (1) corner of an area.</summary>
        TextCommandResult Mark(IServerPlayer player, int corner)
        {
            if (!making.TryGetValue(player.PlayerUID, out var m)) return TextCommandResult.Error("No claim started, use /land claim new");
            var pos = m.corners[corner] = player.Entity.Pos.AsBlockPos;
            return TextCommandResult.Success(string.Format("{0} marked at {1} {2} {3}", corner == 0 ? "Start" : "End", pos.X, pos.Y, pos.Z));
        }

        /// <summary>Adds the area from corner to corner, both inside, unless it overlaps another player's claim.</summary>
        TextCommandResult AddArea(IServerPlayer player)
        {
            if (!making.TryGetValue(player.PlayerUID, out var m)) return TextCommandResult.Error("No claim started, use /land claim new");
            if (m.corners.Contains(null)) return TextCommandResult.Error("Mark both corners first, with /land claim start and end");
            BlockPos a = m.corners[0], b = m.corners[1];
            var area = new Cuboidi(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z), Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1, Math.Max(a.Z, b.Z) + 1);
            var other = server.Claims.All.FirstOrDefault(c => c.OwnedByPlayerUid != player.PlayerUID && c.Areas.Any(area.Intersects));
            if (other != null) return TextCommandResult.Error("This area overlaps the claim of " + other.LastKnownOwnerName);
            // Here nothing limits a claim's size or its number of areas; the game checks each area
            // against the role's land claim allowance, maximum area count and minimum size before
            // adding it.
            m.claim.Areas.Add(area);
            m.corners[0] = m.corners[1] = null;
            return TextCommandResult.Success(string.Format("Area of {0} m³ added, the claim has {1} m³", area.SizeXYZ, m.claim.SizeXYZ));
        }

        /// <summary>Saves the claim being made, with its description, as one of the world's claims.</summary>
        TextCommandResult Save(IServerPlayer player, string description)
        {
            if (!making.TryGetValue(player.PlayerUID, out var m) || m.claim.Areas.Count == 0) return TextCommandResult.Error("No area to claim, use /land claim add");
            making.Remove(player.PlayerUID);
            m.claim.Description = description;
            server.Claims.Add(m.claim);
            return TextCommandResult.Success(string.Format("Claim {0} saved ({1} m³)", description, m.claim.SizeXYZ));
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
