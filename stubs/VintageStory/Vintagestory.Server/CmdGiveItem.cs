// Stand-in of the game's /giveitem command in its plain form: 'giveitem <code> [quantity] [player]' puts a stack of an item or block in a player's inventory (admins, the give privilege).
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Server
{
    public class CmdGiveItem
    {
        readonly ServerMain server;
        public CmdGiveItem(ServerMain server)
        {
            this.server = server;
            var api = server.ServerApi;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("giveitem")
                .WithDescription("Gives an item or block to a player")
                .RequiresPrivilege(Privilege.give)
                .WithArgs(parsers.Word("item code"), parsers.OptionalInt("quantity", 1), parsers.OptionalWord("target player"))
                .HandleWith(args => Give(args.Caller.Player, (string)args[0], (int)args[1], (string)args[2]));
        }

        /// <summary>Gives the stack to the named player, or the caller; what does not fit is not given.</summary>
        TextCommandResult Give(IPlayer caller, string code, int quantity, string target)
        {
            var player = string.IsNullOrEmpty(target) ? caller : server.AllOnlinePlayers.FirstOrDefault(p => p.PlayerName == target);
            if (player == null) return TextCommandResult.Error("No player " + (target ?? "") + " online");
            var loc = new AssetLocation(code);
            CollectibleObject collectible = (CollectibleObject)server.GetItem(loc) ?? server.GetBlock(loc);
            if (collectible == null || quantity <= 0) return TextCommandResult.Error("No such item or block: " + code);
            if (!player.InventoryManager.TryGiveItemstack(new ItemStack(collectible, quantity))) return TextCommandResult.Error(player.PlayerName + " has no room for it");
            return TextCommandResult.Success(string.Format("{0}x {1} given to {2}", quantity, collectible.Code, player.PlayerName));
        }
    }
}
