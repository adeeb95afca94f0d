/*
 * Client-side Chaos Arena match HUD. UpdateFromPacket caches each server packet, composes the
 * panel once, then opens or closes it by IsActive. OnDrawHud is a Cairo custom draw that paints a
 * rounded panel from the cached packet, with match info on the left and a leaderboard on the
 * right. OnRenderGUI repaints that draw at most every 500 ms while an active packet is held.
 * Closing clears the cached packet, but SetVisible hides the panel without dropping it, so it can
 * come back mid-match.
 */
using System;
using Cairo;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest.ChaosArena;

/// <summary>
/// In-match HUD panel displayed on the client during active Chaos Arena
/// matches. Shows elapsed timer, alive count, leaderboard, active mutator
/// name, and active hazard indicator. Composed with a dynamic custom draw
/// panel plus Cairo/Vintage style match-status HUD styling.
///
/// Client state arrives via infrequent <see cref="ChaosArenaHudPacket"/>
/// messages; the HUD caches the packet and redraws on the dynamic draw
/// helper. No direct server access — all data is packet-driven.
/// </summary>
public class ChaosArenaHud : HudElement
{
    /// <summary>
    /// Latest server state; null after TryClose, which stops both drawing and periodic redraws.
    /// </summary>
    private ChaosArenaHudPacket _lastPacket;
    /// <summary>
    /// Client elapsed-milliseconds time of the last repaint, compared in OnRenderGUI's throttle.
    /// </summary>
    private long _lastUpdateMs;
    private const int UpdateIntervalMs = 500; // Redraw at 2Hz max

    /// <summary>
    /// Set once ComposeHud has built SingleComposer; EnsureComposed rebuilds if either is missing.
    /// </summary>
    private bool _composed;
    /// <summary>
    /// Player's hide choice; while set, packets are still cached but the panel neither opens nor
    /// draws.
    /// </summary>
    private bool _userHidden;

    private const float HudPadding = 10f;
    private const float LineHeight = 16f;
    private const float MinHudWidth = 280f;
    private const float LeaderboardWidth = 160f;

    /// <summary>
    /// No hotkey toggles this HUD; its visibility comes from packets and SetVisible.
    /// </summary>
    public override string ToggleKeyCombinationCode => null;

    public override bool ShouldReceiveMouseEvents() => false;

    public ChaosArenaHud(ICoreClientAPI capi) : base(capi)
    {
    }

    /// <summary>Called from the network handler to update state.</summary>
    public void UpdateFromPacket(ChaosArenaHudPacket packet)
    {
        _lastPacket = packet;

        // Composed before any TryOpen so SingleComposer exists when the panel opens.
        EnsureComposed();

        if (!packet.IsActive)
        {
            // This is the overridden TryClose, so an inactive packet leaves _lastPacket null
            // rather than cached.
            TryClose();
        }
        else
        {
            if (_userHidden) return;
            if (!IsOpened())
            {
                TryOpen();
            }
        }
    }

    // ------------------------------------------------------------------
    // Compose (called once on first open to initialise the GUI element)
    // ------------------------------------------------------------------

    private void ComposeHud()
    {
        float width = 440f;
        float height = 108f;

        // Fixed 440x108 panel offset 10 units from the top-left; the inner draw bounds start at
        // 0,0 relative to it.
        ElementBounds bounds = ElementBounds.Fixed(HudPadding, HudPadding, width, height);
        ElementBounds innerBounds = ElementBounds.Fixed(0, 0, width, height);

        // The custom draw is keyed background, and OnRenderGUI looks it up by that key to repaint.
        SingleComposer = capi.Gui
            .CreateCompo("chaosarenahud", bounds)
            .AddDynamicCustomDraw(innerBounds, OnDrawHud, "background")
            .Compose(true);
        _composed = true;
    }

    private void EnsureComposed()
    {
        if (_composed && SingleComposer != null) return;
        ComposeHud();
    }

    // ------------------------------------------------------------------
    // Drawing (dynamic draw delegate)
    // ------------------------------------------------------------------

    private void OnDrawHud(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        // Packet cleared, match inactive or hidden by the player: leave the surface blank.
        if (_lastPacket == null || !_lastPacket.IsActive || _userHidden)
            return;

        // Scaling the context and dividing the bounds by the GUI scale keeps all coordinates below
        // in unscaled units, e.g. an InnerWidth of 880 at scale 2 gives w of 440.
        float scale = (float)RuntimeEnv.GUIScale;
        ctx.Scale(scale, scale);
        float w = (float)currentBounds.InnerWidth / scale;
        float h = (float)currentBounds.InnerHeight / scale;

        // Background panel
        LinearGradient bgGrad = new LinearGradient(0, 0, 0, h);
        // Vertical gradient, 0.12 more opaque at the top than at the bottom.
        bgGrad.AddColorStop(0, GuiThemeConfig.HexToColor(Theme.HudBg, Theme.HudBgAlpha + 0.12));
        bgGrad.AddColorStop(1, GuiThemeConfig.HexToColor(Theme.HudBg, Theme.HudBgAlpha));
        ctx.SetSource(bgGrad);
        RoundRectangle(ctx, 0, 0, w, h, 5);
        ctx.FillPreserve();

        // Border
        Color borderColor = GuiThemeConfig.HexToColor(Theme.HudBorder, 0.34);
        ctx.SetSourceRGBA(borderColor.R, borderColor.G, borderColor.B, borderColor.A);
        ctx.LineWidth = 1.2f;
        // Inset 0.75, more than half the 1.2 line width, so the stroke centred on the path stays
        // inside the filled panel.
        RoundRectangle(ctx, 0.75, 0.75, w - 1.5, h - 1.5, 5);
        ctx.Stroke();

        // Inner border
        ctx.SetSourceRGBA(1, 1, 1, 0.05);
        ctx.LineWidth = 1.0;
        RoundRectangle(ctx, 1.5, 1.5, w - 3, h - 3, 4);
        ctx.Stroke();

        float x = HudPadding;
        // Leaderboard column starts 160 units from the right edge; with w of 440, x2 is 280.
        float x2 = w - LeaderboardWidth;
        // MoveTo before ShowText sets the text baseline, so 24 is the first baseline, not the top
        // of the text.
        float y = 24f;

        // --- Left column: Match info ---

        // Title
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(14);
        string titleText = GetTitleText();
        Color titleColor = GuiThemeConfig.HexToColor(Theme.PrimaryAccent, 0.95);
        ctx.SetSourceRGBA(titleColor.R, titleColor.G, titleColor.B, titleColor.A);
        ctx.MoveTo(x, y);
        ctx.ShowText(titleText);
        y += 20;

        // Timer
        string timeStr = FormatTime(_lastPacket.ElapsedSeconds);
        Color timeColor = GuiThemeConfig.HexToColor(Theme.TextPrimary, 0.95);
        ctx.SetSourceRGBA(timeColor.R, timeColor.G, timeColor.B, timeColor.A);
        ctx.MoveTo(x, y);
        ctx.ShowText(timeStr);

        // Alive count — same line, right side of timer
        string aliveText = $"Alive: {_lastPacket.AliveCount}/{_lastPacket.TotalPlayers}";
        Color aliveColor = GuiThemeConfig.HexToColor(Theme.TextSecondary, 0.9);
        ctx.SetSourceRGBA(aliveColor.R, aliveColor.G, aliveColor.B, aliveColor.A);
        TextExtents timeExts = ctx.TextExtents(timeStr);
        // Alive count sits one LineHeight (16) past the measured end of the timer text, on the
        // same baseline.
        ctx.MoveTo(x + (float)timeExts.Width + LineHeight, y);
        ctx.ShowText(aliveText);
        y += LineHeight;

        // Active mutator
        if (!string.IsNullOrWhiteSpace(_lastPacket.ActiveMutator))
        {
            string mutText = "Mutator: " + _lastPacket.ActiveMutator;
            Color mutColor = GuiThemeConfig.HexToColor(Theme.Warning, 0.9);
            ctx.SetSourceRGBA(mutColor.R, mutColor.G, mutColor.B, mutColor.A);
            ctx.MoveTo(x, y);
            ctx.ShowText(mutText);
            y += LineHeight;
        }

        // Active hazard
        if (!string.IsNullOrWhiteSpace(_lastPacket.ActiveHazard))
        {
            string hazText = "Hazard: " + _lastPacket.ActiveHazard;
            Color hazColor = GuiThemeConfig.HexToColor(Theme.Danger, 0.9);
            ctx.SetSourceRGBA(hazColor.R, hazColor.G, hazColor.B, hazColor.A);
            ctx.MoveTo(x, y);
            ctx.ShowText(hazText);
            y += LineHeight;
        }

        // KOTH point holder
        if (!string.IsNullOrWhiteSpace(_lastPacket.KothHolderName))
        {
            // With title, timer, mutator and hazard all shown, this lands at baseline 92
            // (24+20+16+16+16), inside the 108 height; y is not advanced because the right column
            // resets it.
            string kothText = $"KOTH: {_lastPacket.KothHolderName} ({_lastPacket.KothPoints})";
            Color kothColor = GuiThemeConfig.HexToColor(Theme.Gold, 0.9);
            ctx.SetSourceRGBA(kothColor.R, kothColor.G, kothColor.B, kothColor.A);
            ctx.MoveTo(x, y);
            ctx.ShowText(kothText);
        }

        // --- Right column: Leaderboard ---

        y = 24f;

        // Right column restarts at the first baseline so the leaderboard header lines up with the
        // title.
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(13);
        Color lbTitleColor = GuiThemeConfig.HexToColor(Theme.TextPrimary, 0.95);
        ctx.SetSourceRGBA(lbTitleColor.R, lbTitleColor.G, lbTitleColor.B, lbTitleColor.A);
        ctx.MoveTo(x2, y);
        ctx.ShowText("Leaderboard");
        y += 18;

        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
        ctx.SetFontSize(12);

        if (_lastPacket.TopPlayerNames != null && _lastPacket.TopPlayerScores != null)
        {
            // Names and scores are paired by index; the shorter array sets the row count and extra
            // entries in the other are ignored.
            int count = Math.Min(_lastPacket.TopPlayerNames.Length, _lastPacket.TopPlayerScores.Length);
            for (int i = 0; i < count; i++)
            {
                string name = _lastPacket.TopPlayerNames[i] ?? "???";
                // Null names show as ???, and long names keep only their first 10 characters.
                if (name.Length > 10) name = name.Substring(0, 10);

                string entry = $"{i + 1}. {name}  {_lastPacket.TopPlayerScores[i]}";
                // First place is drawn in gold, the other rows in the secondary text colour.
                Color lbColor = i == 0
                    ? GuiThemeConfig.HexToColor(Theme.Gold, 0.95)
                    : GuiThemeConfig.HexToColor(Theme.TextSecondary, 0.85);
                ctx.SetSourceRGBA(lbColor.R, lbColor.G, lbColor.B, lbColor.A);
                ctx.MoveTo(x2, y);
                ctx.ShowText(entry);
                // Rows start at baseline 42 and step by 16, so a fifth row sits at 106 against a
                // panel height of 108.
                y += LineHeight;
            }
        }
    }

    private string GetTitleText()
    {
        // Null MatchMode falls back to Arena; the round counter is added only when TotalRounds
        // exceeds 1, e.g. round 2 of 3 gives Arena  |  Round 2/3.
        string mode = _lastPacket.MatchMode ?? "Arena";
        if (_lastPacket.TotalRounds > 1)
        {
            return $"{mode}  |  Round {_lastPacket.CurrentRound}/{_lastPacket.TotalRounds}";
        }
        return mode;
    }

    private static string FormatTime(float totalSeconds)
    {
        // Both parts truncate rather than round: 125.7 seconds gives 2 and 5, shown as 02:05; past
        // 99 minutes the minutes field just widens.
        int minutes = (int)(totalSeconds / 60f);
        int seconds = (int)(totalSeconds % 60f);
        return $"{minutes:D2}:{seconds:D2}";
    }

    /// <summary>Draw a rounded rectangle path (does NOT fill or stroke).</summary>
    private void RoundRectangle(Context ctx, double x, double y, double width, double height, double radius)
    {
        // Clearing the current path first means each call builds only this shape.
        ctx.NewPath();
        // Corners go top-left, top-right, bottom-right, bottom-left; with y pointing down the
        // angles run clockwise, and Cairo joins the arcs with straight edges.
        ctx.Arc(x + radius, y + radius, radius, Math.PI, 3.0 * Math.PI / 2.0);
        ctx.Arc(x + width - radius, y + radius, radius, 3.0 * Math.PI / 2.0, 0);
        ctx.Arc(x + width - radius, y + height - radius, radius, 0, Math.PI / 2.0);
        ctx.Arc(x + radius, y + height - radius, radius, Math.PI / 2.0, Math.PI);
        ctx.ClosePath();
    }

    // ------------------------------------------------------------------
    // Periodic redraw
    // ------------------------------------------------------------------

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);

        if (_lastPacket == null || !_lastPacket.IsActive)
            return;

        long now = capi.World.ElapsedMilliseconds;
        // Repaints only when more than 500 ms have passed since the last repaint, at most about
        // twice a second.
        if (now - _lastUpdateMs > UpdateIntervalMs)
        {
            _lastUpdateMs = now;
            SingleComposer?.GetCustomDraw("background")?.Redraw();
        }
    }

    public override bool TryClose()
    {
        // Dropping the packet here stops OnDrawHud and OnRenderGUI; SetVisible calls base.TryClose
        // instead so the packet is kept.
        _lastPacket = null;
        return base.TryClose();
    }

    /// <summary>Toggle visibility of the HUD (temporarily hide/show).</summary>
    public void SetVisible(bool visible)
    {
        // Hiding uses the base close so the cached packet survives; showing reopens only while
        // that packet is active.
        _userHidden = !visible;
        if (!visible)
        {
            base.TryClose();
        }
        else if (_lastPacket?.IsActive ?? false)
        {
            EnsureComposed();
            if (!IsOpened()) TryOpen();
        }
    }

    public override bool ShouldReceiveKeyboardEvents()
    {
        return false; // Non-interactive HUD element
    }

    /// <summary>
    /// Static, so every HUD instance shares the same theme colours.
    /// </summary>
    public static GuiThemeConfig Theme = new GuiThemeConfig();
}

// ------------------------------------------------------------------
// Packet
// ------------------------------------------------------------------

[ProtoContract]
public class ChaosArenaHudPacket
{
    /// <summary>
    /// These numbers are the protobuf field tags, and client and server must agree on them.
    /// </summary>
    [ProtoMember(1)] public bool IsActive;
    [ProtoMember(2)] public float ElapsedSeconds;
    [ProtoMember(3)] public int AliveCount;
    [ProtoMember(4)] public int TotalPlayers;
    /// <summary>
    /// Paired by index with TopPlayerScores; rows are drawn in array order, numbered from 1.
    /// </summary>
    [ProtoMember(5)] public string[] TopPlayerNames;
    [ProtoMember(6)] public int[] TopPlayerScores;
    [ProtoMember(7)] public string ActiveMutator;
    [ProtoMember(8)] public string ActiveHazard;
    [ProtoMember(9)] public string MatchMode;
    [ProtoMember(10)] public int CurrentRound;
    [ProtoMember(11)] public int TotalRounds;
    [ProtoMember(12)] public string KothHolderName;
    [ProtoMember(13)] public int KothPoints;

    public ChaosArenaHudPacket()
    {
    }
}
