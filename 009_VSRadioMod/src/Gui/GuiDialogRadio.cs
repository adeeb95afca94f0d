/*
 * Builds and drives the settings window for one radio block entity, found by its position.
 * ComposeDialog lays the widgets out at fixed coordinates inside a 450 by 290 area. The Set
 * methods only write values into those widgets, and the button, switch and text-input handlers
 * only send block entity packets to the server. A stepper button reads the number on screen, adds
 * its step and sends the result as an absolute value. The number shown changes only when a caller
 * pushes a value back through the matching Set method.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using VSRadioMod.Utils;

namespace VSRadioMod.Gui;

/// <summary>
/// The title goes through Lang.Get before it reaches the base dialog, so it may be a language key.
/// The capi from the primary constructor is what the sending methods below use.
/// </summary>
public class GuiDialogRadio(string DialogTitle, BlockPos blockEntityPos, ICoreClientAPI capi) : GuiDialogGeneric(Lang.Get(DialogTitle), capi)
{
    /// <summary>
    /// Every packet this dialog sends is addressed to the block entity at this position.
    /// </summary>
    BlockPos Pos { get; set; } = blockEntityPos;

    public override double DrawOrder => 0.2;

    /// <summary>
    /// Must run before any Set or Send method, because they all look up their widgets in
    /// SingleComposer by the string keys given here, such as volumeText or urlInput.
    /// </summary>
    public void ComposeDialog()
    {
        var width = 450;
        var height = 290;

        // The background spans the whole 450 by 290 area, and every bound below is an offset
        // inside it.
        ElementBounds eBackground = ElementBounds.Fixed(0, 0, width, height);

        // The volume steppers sit at y 40 around the centre x 225. The minus buttons are at 138,
        // 163 and 188 and the plus buttons at 238, 263 and 288, each 25 wide, stepping 25 outward
        // from 213.
        ElementBounds eVol1 = ElementBounds.Fixed(width / 2 - 12 - 75, 40, 25, 25);
        ElementBounds eVol2 = ElementBounds.Fixed(width / 2 - 12 - 50, 40, 25, 25);
        ElementBounds eVol3 = ElementBounds.Fixed(width / 2 - 12 - 25, 40, 25, 25);
        // The 40-wide value box starts at 205, so its centre lands on 225.
        ElementBounds eVol4 = ElementBounds.Fixed(width / 2 - 20, 40, 40, 25);
        ElementBounds eVol5 = ElementBounds.Fixed(width / 2 - 12 + 25, 40, 25, 25);
        ElementBounds eVol6 = ElementBounds.Fixed(width / 2 - 12 + 50, 40, 25, 25);
        ElementBounds eVol7 = ElementBounds.Fixed(width / 2 - 12 + 75, 40, 25, 25);

        // 90 percent of 450 is 405, so the URL box runs from x 22.5 to 427.5 and is centred.
        ElementBounds eUrlBox = ElementBounds.Fixed(width / 2 - (width * 0.90) / 2, 70, width * 0.90, 25);

        // Play starts at 225 - 50 - 160 = 15 and Pause at 335. Both are 100 wide, leaving a 15 px
        // margin at each side.
        ElementBounds ePlayButton = ElementBounds.Fixed(width / 2 - 50 - 160, 100, 100, 25);
        ElementBounds ePauseButton = ElementBounds.Fixed(width / 2 - 50 + 160, 100, 100, 25);

        // The status lines span the full width with centred text, so the server line at y 100
        // falls between the Play and Pause buttons.
        ElementBounds eServerStatus = ElementBounds.Fixed(0, 100, width, 25);
        ElementBounds eClientStatus = ElementBounds.Fixed(0, 120, width, 25);

        // The switch is placed by RightCopy(dx: 10) of this label box, so it starts at x 120. The
        // auto-reconnect label is 140 wide, which puts its switch at 160.
        ElementBounds eForceStereo = ElementBounds.Fixed(10, 140, 100, 25);

        ElementBounds eAutoReconnect = ElementBounds.Fixed(10, 170, 140, 25);

        ElementBounds eRolloffFactor = ElementBounds.Fixed(10, 200, 100, 25);
        // RightCopy places each copy at the previous box's x plus its width. This gives buttons at
        // 210, 235 and 260, a 40-wide value box at 285, then buttons at 325, 350 and 375.
        // WithFixedWidth is applied after the copy, which narrows the box after the value box back
        // to 25.
        ElementBounds eRolloffFactor1 = ElementBounds.Fixed(210, 200, 25, 25);
        ElementBounds eRolloffFactor2 = eRolloffFactor1.RightCopy();
        ElementBounds eRolloffFactor3 = eRolloffFactor2.RightCopy();
        ElementBounds eRolloffFactor4 = eRolloffFactor3.RightCopy().WithFixedWidth(40);
        ElementBounds eRolloffFactor5 = eRolloffFactor4.RightCopy().WithFixedWidth(25);
        ElementBounds eRolloffFactor6 = eRolloffFactor5.RightCopy();
        ElementBounds eRolloffFactor7 = eRolloffFactor6.RightCopy();


        // Same columns as the rolloff row, one row lower at y 230; only the label box is wider.
        ElementBounds eReferenceDistance = ElementBounds.Fixed(10, 230, 140, 25);
        ElementBounds eReferenceDistance1 = ElementBounds.Fixed(210, 230, 25, 25);
        ElementBounds eReferenceDistance2 = eReferenceDistance1.RightCopy();
        ElementBounds eReferenceDistance3 = eReferenceDistance2.RightCopy();
        ElementBounds eReferenceDistance4 = eReferenceDistance3.RightCopy().WithFixedWidth(40);
        ElementBounds eReferenceDistance5 = eReferenceDistance4.RightCopy().WithFixedWidth(25);
        ElementBounds eReferenceDistance6 = eReferenceDistance5.RightCopy();
        ElementBounds eReferenceDistance7 = eReferenceDistance6.RightCopy();


        // Repeats the same columns at y 260, the last row inside the 290-high background.
        ElementBounds eMaxDistance = ElementBounds.Fixed(10, 260, 100, 25);
        ElementBounds eMaxDistance1 = ElementBounds.Fixed(210, 260, 25, 25);
        ElementBounds eMaxDistance2 = eMaxDistance1.RightCopy();
        ElementBounds eMaxDistance3 = eMaxDistance2.RightCopy();
        ElementBounds eMaxDistance4 = eMaxDistance3.RightCopy().WithFixedWidth(40);
        ElementBounds eMaxDistance5 = eMaxDistance4.RightCopy().WithFixedWidth(25);
        ElementBounds eMaxDistance6 = eMaxDistance5.RightCopy();
        ElementBounds eMaxDistance7 = eMaxDistance6.RightCopy();

        var fontS = CairoFont.WhiteSmallText();
        var fontCentered = CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center);

        // Each stepper button passes a signed step to its Send method through ActionConsumable,
        // and the method's true result marks the click as handled. The value boxes start as "0",
        // which is what the Send methods parse until a Set method overwrites it.
        SingleComposer = capi.Gui.CreateCompo("GuiDialogRadio", ElementStdBounds.AutosizedMainDialog)
        .AddShadedDialogBG(eBackground)
        .AddDialogTitleBar(Lang.Get("vsradiomod:Radio-config"), () => { TryClose(); })

        .AddSmallButton("---", new ActionConsumable(() => SendVolume(-10)), eVol1)
        .AddSmallButton("--", new ActionConsumable(() => SendVolume(-5)), eVol2)
        .AddSmallButton("-", new ActionConsumable(() => SendVolume(-1)), eVol3)
        .AddDynamicText("0", fontCentered, eVol4, "volumeText")
        .AddSmallButton("+", new ActionConsumable(() => SendVolume(1)), eVol5)
        .AddSmallButton("++", new ActionConsumable(() => SendVolume(5)), eVol6)
        .AddSmallButton("+++", new ActionConsumable(() => SendVolume(10)), eVol7)
        .AddTextInput(eUrlBox, SendNewUrl, fontS, "urlInput")

        .AddButton(Lang.Get("vsradiomod:Play"), new ActionConsumable(() => PlayPauseButtonClicked(true)), ePlayButton, EnumButtonStyle.Normal)
        .AddButton(Lang.Get("vsradiomod:Pause"), new ActionConsumable(() => PlayPauseButtonClicked(false)), ePauseButton, EnumButtonStyle.Normal)

        .AddDynamicText(Lang.Get("vsradiomod:Server-status", "none"), fontCentered, eServerStatus, "serverStatusText")
        .AddDynamicText(Lang.Get("vsradiomod:Client-status", "none"), fontCentered, eClientStatus, "clientStatusText")

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Force-stereo"), fontS, EnumTextOrientation.Left, eForceStereo)
        .AddSwitch(SendForceStereoSwitchClicked, eForceStereo.RightCopy(dx: 10), "forceStereoSwitch", 25, 4)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Auto-reconnect"), fontS, EnumTextOrientation.Left, eAutoReconnect)
        .AddSwitch(SendAutoReconnect, eAutoReconnect.RightCopy(dx: 10), "autoReconnectSwitch", 25, 4)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Rolloff-Factor"), fontS, EnumTextOrientation.Left, eRolloffFactor)
        .AddSmallButton("---", new ActionConsumable(() => SendRolloffFactor(-10)), eRolloffFactor1)
        .AddSmallButton("--", new ActionConsumable(() => SendRolloffFactor(-5)), eRolloffFactor2)
        .AddSmallButton("-", new ActionConsumable(() => SendRolloffFactor(-1)), eRolloffFactor3)
        .AddDynamicText("0", fontCentered, eRolloffFactor4, "rolloffFactorText")
        .AddSmallButton("+", new ActionConsumable(() => SendRolloffFactor(1)), eRolloffFactor5)
        .AddSmallButton("++", new ActionConsumable(() => SendRolloffFactor(5)), eRolloffFactor6)
        .AddSmallButton("+++", new ActionConsumable(() => SendRolloffFactor(10)), eRolloffFactor7)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Reference-distance"), fontS, EnumTextOrientation.Left, eReferenceDistance)
        .AddSmallButton("---", new ActionConsumable(() => SendReferenceDistance(-10)), eReferenceDistance1)
        .AddSmallButton("--", new ActionConsumable(() => SendReferenceDistance(-5)), eReferenceDistance2)
        .AddSmallButton("-", new ActionConsumable(() => SendReferenceDistance(-1)), eReferenceDistance3)
        .AddDynamicText("0", fontCentered, eReferenceDistance4, "referenceDistanceText")
        .AddSmallButton("+", new ActionConsumable(() => SendReferenceDistance(1)), eReferenceDistance5)
        .AddSmallButton("++", new ActionConsumable(() => SendReferenceDistance(5)), eReferenceDistance6)
        .AddSmallButton("+++", new ActionConsumable(() => SendReferenceDistance(10)), eReferenceDistance7)

        .AddStaticTextAutoBoxSize(Lang.Get("vsradiomod:Max-distance"), fontS, EnumTextOrientation.Left, eMaxDistance)
        .AddSmallButton("---", new ActionConsumable(() => SendMaxDistance(-10)), eMaxDistance1)
        .AddSmallButton("--", new ActionConsumable(() => SendMaxDistance(-5)), eMaxDistance2)
        .AddSmallButton("-", new ActionConsumable(() => SendMaxDistance(-1)), eMaxDistance3)
        .AddDynamicText("0", fontCentered, eMaxDistance4, "maxDistanceText")
        .AddSmallButton("+", new ActionConsumable(() => SendMaxDistance(1)), eMaxDistance5)
        .AddSmallButton("++", new ActionConsumable(() => SendMaxDistance(5)), eMaxDistance6)
        .AddSmallButton("+++", new ActionConsumable(() => SendMaxDistance(10)), eMaxDistance7)


        .Compose();
    }

    /// <summary>
    /// The Set methods only refresh widgets and send nothing. The text they write is what the
    /// matching Send method will parse on the next click.
    /// </summary>
    public void SetVolume(int volume)
        => SingleComposer.GetDynamicText("volumeText").SetNewText(volume.ToString());

    public void SetForceStereo(bool value)
        => SingleComposer.GetSwitch("forceStereoSwitch").SetValue(value);

    public void SetStationUrl(string url)
        => SingleComposer.GetTextInput("urlInput").SetValue(url, true);

    public void SetRolloffFactor(int rolloffFactor)
        => SingleComposer.GetDynamicText("rolloffFactorText").SetNewText(rolloffFactor.ToString());

    public void SetReferenceDistance(int referenceDistance)
        => SingleComposer.GetDynamicText("referenceDistanceText").SetNewText(referenceDistance.ToString());

    public void SetMaxDistanceText(int maxDistance)
        => SingleComposer.GetDynamicText("maxDistanceText").SetNewText(maxDistance.ToString());

    /// <summary>
    /// Fills the localized word for playing or stopped into the same Server-status key that
    /// ComposeDialog first shows with none.
    /// </summary>
    public void SetServerStatus(bool isRunning)
        => SingleComposer.GetDynamicText("serverStatusText").SetNewText(Lang.Get("vsradiomod:Server-status", isRunning ? Lang.Get("vsradiomod:playing") : Lang.Get("vsradiomod:stopped")));

    /// <summary>
    /// Shows the localized ok for true and error for false inside the Client-status text.
    /// </summary>
    public void SetClientStatus(bool isRunning)
        => SingleComposer.GetDynamicText("clientStatusText").SetNewText(Lang.Get("vsradiomod:Client-status", isRunning ? Lang.Get("vsradiomod:ok") : Lang.Get("vsradiomod:error")));

    public void SetAutoReconnect(bool value)
        => SingleComposer.GetSwitch("autoReconnectSwitch").SetValue(value);

    /// <summary>
    /// Worked case: with volumeText showing 100, the -- button sends 95 as four bytes from
    /// BitConverter in this machine's byte order. The screen keeps showing 100 until SetVolume is
    /// called.
    /// </summary>
    private bool SendVolume(int change)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetValume,
            BitConverter.GetBytes(int.Parse(SingleComposer.GetDynamicText("volumeText").Text) + change));
        return true;
    }

    /// <summary>
    /// Play and Pause share one packet id and differ only in the single bool byte: true for Play,
    /// false for Pause.
    /// </summary>
    private bool PlayPauseButtonClicked(bool play)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetPlaying,
            BitConverter.GetBytes(play));
        return true;
    }

    /// <summary>
    /// Switch callback: it receives the switch's new state and sends it as a one-byte bool.
    /// </summary>
    private void SendForceStereoSwitchClicked(bool value)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetForceStereo,
            BitConverter.GetBytes(value));
    }

    /// <summary>
    /// Called by the text input with its current text. The whole string goes as UTF-8 bytes with
    /// nothing else in the payload, so an empty box sends an empty payload.
    /// </summary>
    private void SendNewUrl(string url)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetStationUrl,
            System.Text.Encoding.UTF8.GetBytes(url));
    }

    /// <summary>
    /// Same pattern as SendVolume: parse the shown rolloff value, add the step and send the
    /// absolute result. For example, a shown 3 plus 10 sends 13.
    /// </summary>
    private bool SendRolloffFactor(int change)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetRolloffFactor,
            BitConverter.GetBytes(int.Parse(SingleComposer.GetDynamicText("rolloffFactorText").Text) + change));
        return true;
    }

    /// <summary>
    /// The value shown is 0 until SetReferenceDistance runs, so pressing - first sends -1. The
    /// dialog applies no limit before sending.
    /// </summary>
    private bool SendReferenceDistance(int change)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetReferenceDistance,
            BitConverter.GetBytes(int.Parse(SingleComposer.GetDynamicText("referenceDistanceText").Text) + change));
        return true;
    }

    /// <summary>
    /// Sends the number shown in maxDistanceText plus the step, like the other steppers.
    /// </summary>
    private bool SendMaxDistance(int change)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetMaxDistance,
            BitConverter.GetBytes(int.Parse(SingleComposer.GetDynamicText("maxDistanceText").Text) + change));
        return true;
    }

    /// <summary>
    /// Uses the same one-byte bool encoding as the force-stereo switch, under its own packet id.
    /// </summary>
    private void SendAutoReconnect(bool value)
    {
        capi.Network.SendBlockEntityPacket(Pos, RadioModPacketsIds.ClientSetAutoReconnect, BitConverter.GetBytes(value));
    }
}
