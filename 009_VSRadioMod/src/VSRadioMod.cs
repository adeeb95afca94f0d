/*
 * Mod entry point. On both sides it registers the radio block and block entity classes. On the
 * client it loads the config, binds the L hotkey to the settings window and may print a help chat
 * message.
 */
using VSRadioMod.BE;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VSRadioMod.Blocks;
using Vintagestory.API.Config;
using VSRadioMod.Gui;

namespace VSRadioMod;

public class VSRadioMod : ModSystem
{
    public static ConfigPOCO? Config { get; set; }
    static GuiDialogRadioModConfig? dialogConfig;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);

        api.RegisterBlockClass("vsradiomod.BlockRadio", typeof(BlockRadio));
        api.RegisterBlockEntityClass("vsradiomod.BERadio", typeof(BERadio));
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        Config = ConfigPOCO.Load(api);
        // The settings window of an earlier world (the field outlives it) belongs to that world's client: this one makes its own.
        dialogConfig = null;

        api.Input.RegisterHotKey("VSRadioModConfigGui",
            Lang.Get("vsradiomod:Hotkey.Config-Gui"),
            GlKeys.L,
            HotkeyType.CharacterControls);

        api.Input.SetHotKeyHandler("VSRadioModConfigGui", m =>
            {
                // Pressing L while the window is open does nothing more and still reports the key
                // as handled.
                if (dialogConfig != null && dialogConfig.IsOpened()) return true;

                dialogConfig ??= new("GuiDialogRadioModConfig", api);

                // The window is recomposed on every opening with the current Config, so a reused
                // window shows fresh values.
                dialogConfig.ComposeDialog(Config);
                dialogConfig.TryOpen();

                return true;
            }
        );

        if (Config.ShowHelpMessageOnEnter)
            api.ShowChatMessage(Lang.Get("vsradiomod:Help-msg"));
    }
}
