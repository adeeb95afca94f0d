// Stand-in of the game's player group commands: /gcreate makes a group (its maker the owner and first member), /ginvite invites an online player
// to it, /gjoin takes up an invitation. The groups are kept in the server's group list (sapi.Groups) and in each member's data (IPlayer.Groups), both kept with the save game.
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
    public class CmdPlayerGroups
    {
        readonly ServerMain server;
        readonly HashSet<(string playerUid, int groupUid)> invitations = new HashSet<(string, int)>();
        public CmdPlayerGroups(ServerMain server)
        {
            this.server = server;
            var api = server.ServerApi;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("gcreate")
                .WithDescription("Creates a player group")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .WithArgs(parsers.Word("group name"))
                .HandleWith(args => Create((IServerPlayer)args.Caller.Player, (string)args[0]));
            api.ChatCommands.Create("ginvite")
                .WithDescription("Invites a player to your group")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .WithArgs(parsers.Word("group name"), parsers.Word("player name"))
                .HandleWith(args => Invite((IServerPlayer)args.Caller.Player, (string)args[0], (string)args[1]));
            api.ChatCommands.Create("gjoin")
                .WithDescription("Joins a group you were invited to")
                .RequiresPrivilege(Privilege.chat)
                .RequiresPlayer()
                .WithArgs(parsers.Word("group name"))
                .HandleWith(args => Join((IServerPlayer)args.Caller.Player, (string)args[0]));
        }

        /// <summary>Makes a group of a name no group has; the caller owns it and is its first member.</summary>
        TextCommandResult Create(IServerPlayer player, string name)
        {
            var groups = server.ServerApi.Groups;
            if (groups.GetPlayerGroupByName(name) != null) return TextCommandResult.Error("This group name already exists");
            var group = new PlayerGroup { Uid = ++server.SaveGameNative.LastPlayerGroupUid, Name = name, OwnerUID = player.PlayerUID };
            groups.PlayerGroupsById[group.Uid] = group;
            AddMember(player, group, EnumPlayerGroupMemberShip.Owner);
            return TextCommandResult.Success("Group " + name + " created");
        }

        /// <summary>The group's owner or an op invites an online player who is not in it yet; the player is told how to join.</summary>
        TextCommandResult Invite(IServerPlayer player, string groupName, string playerName)
        {
            var group = server.ServerApi.Groups.GetPlayerGroupByName(groupName);
            if (group == null || !player.Groups.Any(g => g.GroupUid == group.Uid && g.Level >= EnumPlayerGroupMemberShip.Op)) return TextCommandResult.Error("You are not an owner or op of a group " + groupName);
            var invitee = server.Players.FirstOrDefault(p => string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));
            if (invitee == null) return TextCommandResult.Error("No player " + playerName + " online");
            if (invitee.Groups.Any(g => g.GroupUid == group.Uid)) return TextCommandResult.Error(invitee.PlayerName + " is already in " + group.Name);
            invitations.Add((invitee.PlayerUID, group.Uid));
            invitee.SendMessage(GlobalConstants.GeneralChatGroup, player.PlayerName + " invites you to the group " + group.Name + ": /gjoin " + group.Name, EnumChatType.GroupInvite);
            return TextCommandResult.Success("Invited " + invitee.PlayerName + " to " + group.Name);
        }

        /// <summary>A player invited to the group becomes its member.</summary>
        TextCommandResult Join(IServerPlayer player, string groupName)
        {
            var group = server.ServerApi.Groups.GetPlayerGroupByName(groupName);
            if (group == null || !invitations.Remove((player.PlayerUID, group.Uid))) return TextCommandResult.Error("You have no invitation to a group " + groupName);
            AddMember(player, group, EnumPlayerGroupMemberShip.Member);
            return TextCommandResult.Success("You joined " + group.Name);
        }

        /// <summary>The player becomes a member of the group at that level.</summary>
        void AddMember(IServerPlayer player, PlayerGroup group, EnumPlayerGroupMemberShip level)
        {
            ((ServerPlayer)player).ServerDataNative.PlayerGroupMemberships[group.Uid] = new PlayerGroupMembership { GroupUid = group.Uid, GroupName = group.Name, Level = level };
            server.SetGroups((ServerPlayer)player);
        }
    }
}
