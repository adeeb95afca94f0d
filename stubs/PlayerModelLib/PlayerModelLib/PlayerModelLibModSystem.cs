// Stand-in of the player model mod PlayerModelLib's start (the mod can't be had): the client command .playermodel opens its model picker;
// on the server, /player <name> enablePlayerModel <model> lets that player choose the model (the server log tells of each).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace PlayerModelLib
{
    public class PlayerModelLibModSystem : ModSystem
    {
        /// <summary>Registers .playermodel, which opens the model picker on the player's own entity.</summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            api.ChatCommands.Create("playermodel").WithDescription("Choose your player model")
                .HandleWith(_ => { new GuiDialogPlayerModelPicker(api).TryOpen(); return TextCommandResult.Success(); });
        }

        /// <summary>Registers /player &lt;name&gt; enablePlayerModel &lt;model&gt;, which grants the player that model.</summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("player").WithDescription("Player model grants").RequiresPrivilege(Privilege.grantrevoke)
                .WithArgs(parsers.Word("name"), parsers.Word("action"), parsers.Word("model"))
                .HandleWith(args =>
                {
                    if ((string)args[1] != "enablePlayerModel") return TextCommandResult.Error("Unknown action " + args[1]);
                    api.Logger.Notification("[PlayerModelLib] {0} may now choose the model {1}", args[0], args[2]);
                    return TextCommandResult.Success("Model " + args[2] + " enabled for " + args[0]);
                });
        }
    }
}
