// Stand-in of the player model mod PlayerModelLib's start (the mod can't be had): the client command .playermodel opens its model picker.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace PlayerModelLib
{
    public class PlayerModelLibModSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        /// <summary>Registers .playermodel, which opens the model picker on the player's own entity.</summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            api.ChatCommands.Create("playermodel").WithDescription("Choose your player model")
                .HandleWith(_ => { new GuiDialogPlayerModelPicker(api).TryOpen(); return TextCommandResult.Success(); });
        }
    }
}
