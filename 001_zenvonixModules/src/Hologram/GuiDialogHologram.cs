/*
 * Builds and runs the admin settings dialog of one hologram block entity. Compose rebuilds the
 * whole form from Data each time the dialog opens and each time the server sends its state through
 * UpdateFromServer. The dropdown and checkboxes write into Data as soon as they change, but the
 * text fields are only read back in OnSave. OnSave merges those fields into Data, so a value that
 * is blank or does not parse keeps what Data held, and then sends the result. Colours go through
 * ToHex and ParseHex as #RRGGBBAA text, so a colour that is saved without edits comes back
 * unchanged.
 */
using System;
using System.Globalization;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using zenvonix.Modules.Hologram;

namespace zenvonix.Gui;

/// <summary>
/// Admin settings dialog of a hologram block entity. Text holograms (isText) edit their text;
/// generated ones (POI, leaderboards) only edit the look, and a POI hologram picks its POI id.
/// Save sends the settings to the block entity (packet 5001); the server answers with the state
/// it applied, which arrives through <see cref="UpdateFromServer"/>.
/// </summary>
public class GuiDialogHologram : GuiDialog
{
    private const string LangPrefix = "zenvonix:";
    private const int PacketSave = 5001;

    private readonly BlockPos _bePos;
    private readonly bool _isText;

    public HologramConfigData Data { get; set; } = new HologramConfigData();

    public GuiDialogHologram(BlockPos bePos, ICoreClientAPI capi, bool isText) : base(capi)
    {
        _bePos = bePos;
        _isText = isText;
    }

    public override string ToggleKeyCombinationCode => null;

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        Compose();
    }

    public void UpdateFromServer(HologramConfigData data)
    {
        if (data == null) return;
        Data = data;
        Compose();
    }

    private void Compose()
    {
        var d = Data ?? new HologramConfigData();
        double y = 40;
        // Each call hands out the next row and moves the shared y down by 36, so rows appear in
        // the order Row() is called: the first row is at 40 and the second at 76.
        ElementBounds Row() { var b = ElementBounds.Fixed(0, y, 380, 30); y += 36; return b; }

        // The composer key contains the block position, so dialogs for different hologram blocks
        // get different keys.
        var composer = capi.Gui.CreateCompo("zenvonix-hologram-" + _bePos, ElementStdBounds.AutosizedMainDialog)
            .AddShadedDialogBG(ElementBounds.Fill)
            .AddDialogTitleBar(Lang.Get(LangPrefix + "hologram-dialog-title"), () => TryClose());

        if (_isText)
            AddField(composer, "text", d.Text, Row());
        if (d.KnownPoiIds != null && d.KnownPoiIds.Length > 0)
        {
            // IndexOf gives -1 when the stored PoiId is not in the list, and Math.Max then selects
            // the first entry.
            int selected = Math.Max(0, Array.IndexOf(d.KnownPoiIds, d.PoiId));
            // The selection goes straight into Data when it changes, so OnSave does not read it
            // back.
            composer.AddArcanumDropdown(d.KnownPoiIds, d.KnownPoiIds, selected, (value, _) => Data.PoiId = value, Row(), key: "poiid");
        }
        AddField(composer, "fontsize", F(d.FontSize), Row());
        AddField(composer, "color", ToHex(d.Color), Row());
        AddField(composer, "yoffset", F(d.YOffset), Row());
        AddField(composer, "linewidth", F(d.LineWidth), Row());
        AddField(composer, "scale", F(d.Scale), Row());
        AddField(composer, "lineheight", F(d.LineHeight), Row());
        AddField(composer, "renderradius", F(d.RenderRadius), Row());
        // The checkboxes also write into Data as soon as they are toggled.
        composer.AddArcanumCheckbox(Lang.Get(LangPrefix + "hologram-billboard"), d.Billboard, on => Data.Billboard = on, Row(), "billboard");
        composer.AddArcanumCheckbox(Lang.Get(LangPrefix + "hologram-seethroughwalls"), d.SeeThroughWalls, on => Data.SeeThroughWalls = on, Row(), "seethroughwalls");
        composer.AddArcanumButton(Lang.Get(LangPrefix + "hologram-save"), OnSave, Row(), ArcanumButtonStyle.Primary, "save");

        // The old composer is disposed before it is replaced, because Compose runs again on every
        // server update.
        SingleComposer?.Dispose();
        SingleComposer = composer.Compose();
    }

    private void AddField(GuiComposer composer, string key, string value, ElementBounds bounds)
    {
        composer.AddStaticText(Lang.Get(LangPrefix + "hologram-field-" + key), CairoFont.WhiteSmallText(), bounds.FlatCopy());
        // Label and input share the same bounds, and the label gets a flat copy so that the two
        // elements do not share one bounds object.
        composer.AddArcanumTextInput(bounds, null, CairoFont.WhiteSmallText(), key);
        composer.GetArcanumTextInput(key)?.SetValue(value);
    }

    /// <summary>
    /// Reads every field back into <see cref="Data"/> (a value that does not parse keeps the
    /// previous one) and sends it to the block entity.
    /// </summary>
    private bool OnSave()
    {
        var d = Data ?? new HologramConfigData();
        // Read gives null when the composer or the input is missing, and the text then stays as it
        // was.
        if (_isText) d.Text = Read("text") ?? d.Text;
        d.FontSize = ReadFloat("fontsize", d.FontSize);
        // A colour that ParseHex rejects, such as "red" or "#FFF", keeps the previous colour.
        d.Color = ParseHex(Read("color")) ?? d.Color;
        d.YOffset = ReadFloat("yoffset", d.YOffset);
        d.LineWidth = ReadFloat("linewidth", d.LineWidth);
        d.Scale = ReadFloat("scale", d.Scale);
        d.LineHeight = ReadFloat("lineheight", d.LineHeight);
        d.RenderRadius = ReadFloat("renderradius", d.RenderRadius);
        Data = d;
        // The whole config is serialized and sent with the block position, so the server always
        // receives every field and not only the edited ones.
        capi.Network.SendBlockEntityPacket(_bePos, PacketSave, SerializerUtil.Serialize(d));
        return true;
    }

    private string Read(string key) => SingleComposer?.GetArcanumTextInput(key)?.GetText();

    private float ReadFloat(string key, float fallback)
        => float.TryParse(Read(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

    /// <summary>
    /// Formats with the invariant culture so that ReadFloat can parse the same text back.
    /// </summary>
    private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>#RRGGBBAA of a colour packed as in <see cref="ColorUtil.ColorFromRgba"/>.</summary>
    private static string ToHex(int color)
        => $"#{ColorUtil.ColorR(color):X2}{ColorUtil.ColorG(color):X2}{ColorUtil.ColorB(color):X2}{ColorUtil.ColorA(color):X2}";

    /// <summary>Accepts #RRGGBB (opaque) and #RRGGBBAA; anything else gives null.</summary>
    internal static int? ParseHex(string hex)
    {
        // TrimStart removes every leading '#', and surrounding blanks are trimmed first.
        hex = hex?.Trim().TrimStart('#');
        if (hex == null || (hex.Length != 6 && hex.Length != 8)) return null;
        // The value is parsed as uint because eight hex digits can go above int's range.
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return null;
        // Six digits get an opaque alpha byte: "#FF0000" becomes 0xFF0000 and then 0xFF0000FF,
        // which gives R=255, G=0, B=0, A=255.
        if (hex.Length == 6) v = (v << 8) | 0xFF;
        return ColorUtil.ColorFromRgba((int)(v >> 24) & 0xFF, (int)(v >> 16) & 0xFF, (int)(v >> 8) & 0xFF, (int)v & 0xFF);
    }
}
