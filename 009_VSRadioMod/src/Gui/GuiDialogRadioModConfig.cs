/*
 * Builds the client's own radio settings dialog from a ConfigPOCO. ComposeDialog must run before
 * the dialog is used: it stores the config that every handler writes to. It lays out a volume row
 * of six step buttons around a number display and three labelled switches, then sets the switches
 * from the config after Compose. Each button or switch changes the config at once and saves it.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VSRadioMod.Gui;

/// <summary>
/// The client's own settings (ConfigPOCO): the volume of all radios and when to show stream errors.
/// Each change is written to the config at once and saved.
/// </summary>
public class GuiDialogRadioModConfig(string DialogTitle, ICoreClientAPI capi) : GuiDialogGeneric(Lang.Get(DialogTitle), capi)
{
    /// <summary>
    /// Null until ComposeDialog runs; every handler writes to it.
    /// </summary>
    ConfigPOCO Config { get; set; }

    public void ComposeDialog(ConfigPOCO config)
    {
        Config = config;

        var width = 450;
        var height = 170;

        ElementBounds eBackground = ElementBounds.Fixed(0, 0, width, height);

        // The same row of seven controls as the radio's volume.
        ElementBounds eVolume = ElementBounds.Fixed(10, 40, 100, 25);
        // Each RightCopy starts where the previous box ended: buttons at 210, 235 and 260, the
        // 40-wide number at 285, then buttons at 325, 350 and 375, ending at 400 inside the
        // 450-wide background.
        ElementBounds eVolume1 = ElementBounds.Fixed(210, 40, 25, 25);
        ElementBounds eVolume2 = eVolume1.RightCopy();
        ElementBounds eVolume3 = eVolume2.RightCopy();
        ElementBounds eVolume4 = eVolume3.RightCopy().WithFixedWidth(40);
        ElementBounds eVolume5 = eVolume4.RightCopy().WithFixedWidth(25);
        ElementBounds eVolume6 = eVolume5.RightCopy();
        ElementBounds eVolume7 = eVolume6.RightCopy();

        // The three switch rows sit 30 apart below the volume row, each switch 10 to the right of
        // its 280-wide label box.
        ElementBounds eShowExceptions = ElementBounds.Fixed(10, 70, 280, 25);
        ElementBounds eShowExceptionsWithAutoReconnect = ElementBounds.Fixed(10, 100, 280, 25);
        ElementBounds eShowHelpMessageOnEnter = ElementBounds.Fixed(10, 130, 280, 25);

        var fontS = CairoFont.WhiteSmallText();
        var fontCentered = CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center);

        SingleComposer = capi.Gui.CreateCompo("GuiDialogRadioModConfig", ElementStdBounds.AutosizedMainDialog)
        .AddShadedDialogBG(eBackground)
        .AddDialogTitleBar(Lang.Get("vsradiomod:Mod-config"), () => { TryClose(); })

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Volume"), fontS, EnumTextOrientation.Left, eVolume)
        .AddSmallButton("---", new ActionConsumable(() => ChangeVolume(-10)), eVolume1)
        .AddSmallButton("--", new ActionConsumable(() => ChangeVolume(-5)), eVolume2)
        .AddSmallButton("-", new ActionConsumable(() => ChangeVolume(-1)), eVolume3)
        .AddDynamicText(config.Volume.ToString(), fontCentered, eVolume4, "volumeText")
        .AddSmallButton("+", new ActionConsumable(() => ChangeVolume(1)), eVolume5)
        .AddSmallButton("++", new ActionConsumable(() => ChangeVolume(5)), eVolume6)
        .AddSmallButton("+++", new ActionConsumable(() => ChangeVolume(10)), eVolume7)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Show-exceptions"), fontS, EnumTextOrientation.Left, eShowExceptions)
        .AddSwitch(value => { Config.ShowExceptions = value; Config.Save(); }, eShowExceptions.RightCopy(dx: 10).WithFixedWidth(25), "showExceptionsSwitch", 25, 4)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Show-exceptions-with-auto-reconnect"), fontS, EnumTextOrientation.Left, eShowExceptionsWithAutoReconnect)
        .AddSwitch(value => { Config.ShowExceptionsWithAutoReconnect = value; Config.Save(); }, eShowExceptionsWithAutoReconnect.RightCopy(dx: 10).WithFixedWidth(25), "showExceptionsWithAutoReconnectSwitch", 25, 4)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Show-help-message-on-enter"), fontS, EnumTextOrientation.Left, eShowHelpMessageOnEnter)
        .AddSwitch(value => { Config.ShowHelpMessageOnEnter = value; Config.Save(); }, eShowHelpMessageOnEnter.RightCopy(dx: 10).WithFixedWidth(25), "showHelpMessageOnEnterSwitch", 25, 4)

        .Compose();

        // Switches get their starting state only after Compose, from the config passed in.
        SingleComposer.GetSwitch("showExceptionsSwitch").SetValue(config.ShowExceptions);
        SingleComposer.GetSwitch("showExceptionsWithAutoReconnectSwitch").SetValue(config.ShowExceptionsWithAutoReconnect);
        SingleComposer.GetSwitch("showHelpMessageOnEnterSwitch").SetValue(config.ShowHelpMessageOnEnter);
    }

    /// <summary>The volume of every radio on this client, in percent of the radio's own volume: 0 to 100.</summary>
    private bool ChangeVolume(int change)
    {
        // Clamped to 0 to 100: 97 plus 10 gives 100, and 3 minus 5 gives 0.
        Config.Volume = Math.Clamp(Config.Volume + change, 0, 100);
        // Saved on every step, not on closing.
        Config.Save();
        SingleComposer.GetDynamicText("volumeText").SetNewText(Config.Volume.ToString());
        // True tells the button that the click was handled.
        return true;
    }
}
