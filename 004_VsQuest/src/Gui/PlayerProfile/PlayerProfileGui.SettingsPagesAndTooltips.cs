/*
 * Builds and paints the settings pages that replace the profile list, turns clicks on their
 * buttons into setting changes, and draws tooltips, scrollbars, stat cards and tab labels for the
 * profile dialog. BuildSettingsPage is rebuilt every frame by DrawNotifySettings, which records
 * each visible button's rectangle and action in _settingsBtns; HandleNotifyClick can only hit
 * buttons that a previous draw recorded. Chat notify choices are kept in _notifyPending until the
 * confirmed preference catches up. The discord page subscribes to link changes once and asks for
 * status lazily. SetTooltip stores positions shifted by the content origin, and
 * DrawCustomTabTooltip undoes that shift before DrawTooltip paints.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace VsQuest.Gui.PlayerProfile;

/// <summary>
/// Player profile GUI using Cairo rendering.
/// </summary>
public partial class PlayerProfileGui : GuiDialog
{
    /// <summary>
    /// Returning null leaves no key combination bound to toggling this dialog.
    /// </summary>
    public override string ToggleKeyCombinationCode => null;
    public override double DrawOrder => 0.25;

    public override bool PrefersUngrabbedMouse => true;
    public bool SuppressMouseInput { get; set; }
    /// <summary>
    /// SuppressMouseInput lets other code mute mouse handling while the dialog stays open.
    /// </summary>
    public override bool ShouldReceiveMouseEvents() => IsOpened() && !SuppressMouseInput;

    /// <summary>
    /// Prefers a locally pending choice over the confirmed one, so a click shows at once. Example:
    /// confirmed is All and the user picks Off; Off is returned from pending until the confirmed
    /// mode also reads Off, at which point the pending entry is dropped and later reads fall back
    /// to the confirmed value.
    /// </summary>
    ChatNotifyMode CurrentNotifyMode(ChatNotifyCategoryDef def)
    {
        var confirmed = ChatNotifyPrefs.GetMode(capi.World.Player?.Entity, def);
        if (_notifyPending.TryGetValue(def.code, out var pending))
        {
            // Drop the pending choice once the confirmed value matches it
            if (pending == confirmed) _notifyPending.Remove(def.code);
            return pending;
        }
        return confirmed;
    }

    /// <summary>Rows of the editor page currently in settings mode: a category's notify choice, the
    /// music and interface toggles, or the discord-link row set. Built per frame — one source
    /// of truth for drawing and click handling.</summary>
    (string title, string hint, string footer, List<SettingRow> rows) BuildSettingsPage()
    {
        var rows = new List<SettingRow>();
        // The music and interface pages need both hud and hud.Settings; without them those page
        // names fall through to the chat notify list below.
        var hud = capi.ModLoader.GetModSystem<ClientHudSettingsSystem>(true);

        if (_settingsPage == "music" && hud?.Settings != null)
        {
            // Rows show the positive state while the system stores mute flags, so both the current
            // value and the setter are negated: choosing On sets MuteBossMusic to false.
            rows.Add(OnOffRow(L("brinevan:settings-music-boss"), !hud.MuteBossMusic, v => hud.MuteBossMusic = !v));
            rows.Add(OnOffRow(L("brinevan:settings-music-ambient"), !hud.MuteAmbientMusic, v => hud.MuteAmbientMusic = !v));
            var vol = new SettingRow { Label = L("brinevan:settings-music-volume") };
            // Only an exact match lights a preset, so a volume of 60 highlights none of the four
            // buttons.
            foreach (int pct in new[] { 25, 50, 75, 100 })
            {
                int p = pct;
                vol.Options.Add(new SettingOption { Text = p + "%", On = hud.MusicVolume == p, Color = OptNeutral, Act = () => hud.MusicVolume = p });
            }
            rows.Add(vol);
            return (L("brinevan:settings-tab-music"), L("brinevan:settings-music-hint"), null, rows);
        }

        if (_settingsPage == "interface" && hud?.Settings != null)
        {
            rows.Add(ShowHideRow(L("brinevan:settings-ui-runehud"), !hud.HideRuneHud, v => hud.HideRuneHud = !v));
            rows.Add(ShowHideRow(L("brinevan:settings-ui-toasts"), !hud.HideNotifications, v => hud.HideNotifications = !v));
            // The label carries the hidden count; the show-all button is added only when the count
            // is above zero, so at zero the row is label-only.
            int hiddenCount = hud.HiddenRuneAbilityCount;
            var hidden = new SettingRow { Label = LocalizationUtils.GetSafe("brinevan:settings-ui-hiddenabilities", hiddenCount) };
            if (hiddenCount > 0) hidden.Options.Add(new SettingOption { Text = L("brinevan:settings-ui-showall"), Color = OptNeutral, Act = hud.ResetHiddenRuneAbilities });
            rows.Add(hidden);
            return (L("brinevan:settings-tab-interface"), null, null, rows);
        }

        if (_settingsPage == "discord") return BuildDiscordPage(rows);

        // Default page: one row per notify category with three fixed columns All, Nearby, Off.
        foreach (var def in ChatNotifyPrefs.Categories)
        {
            var row = new SettingRow { Label = L(def.name ?? def.code) };
            var mode = CurrentNotifyMode(def);
            foreach (var m in new[] { ChatNotifyMode.All, ChatNotifyMode.Nearby, ChatNotifyMode.Off })
            {
                // A null placeholder keeps Off in the third column for categories without a nearby
                // mode; drawing skips the slot but still advances.
                if (m == ChatNotifyMode.Nearby && !def.nearby) { row.Options.Add(null); continue; }
                var cat = def;
                row.Options.Add(new SettingOption
                {
                    Text = L(m == ChatNotifyMode.Nearby ? "brinevan:chatnotify-mode-nearby" : m == ChatNotifyMode.Off ? "brinevan:chatnotify-mode-off" : "brinevan:chatnotify-mode-all"),
                    On = mode == m,
                    Color = m == ChatNotifyMode.Off ? OptRed : m == ChatNotifyMode.Nearby ? OptYellow : OptGreen,
                    Act = () =>
                    {
                        // Pending is stored before sending so the next frame already shows the new
                        // choice.
                        _notifyPending[cat.code] = m; // up to a round trip until the server acks
                        capi.ModLoader.GetModSystem<ChatNotifyPrefs>(true)?.SetMode(cat, m);
                    }
                });
            }
            rows.Add(row);
        }
        // The nearby radius is truncated to an int for the hint text.
        return (L("brinevan:chatnotify-title"), LocalizationUtils.GetSafe("brinevan:chatnotify-hint", (int)ChatNotifyPrefs.NearbyRadius), L("brinevan:chatnotify-footer"), rows);
    }

    /// <summary>The page that replaces the list while the discord-link button has the editor:
    /// the linked discord name (with unlink), or the pairing code with a copyable /link line.</summary>
    (string title, string hint, string footer, List<SettingRow> rows) BuildDiscordPage(List<SettingRow> rows)
    {
        string title = L("brinevan:settings-tab-discord");
        var dl = capi.ModLoader.GetModSystem<DiscordLinkSystem>(true);
        if (dl == null) return (title, null, null, rows);
        // The flag keeps the Changed handler subscribed once, even though this page is rebuilt
        // every frame.
        if (!_dlHooked)
        {
            _dlHooked = true;
            dl.Changed += OnDiscordLinkChanged;
        }
        // Status is requested only when there is no state and nothing is waiting, so per-frame
        // rebuilds do not repeat the request.
        if (dl.State == null && !dl.Waiting) dl.Request("status");
        var s = dl.State;
        if (s == null) // status request in flight
        {
            rows.Add(new SettingRow { Label = L("brinevan:discordlink-loading") });
            return (title, null, null, rows);
        }
        if (!s.Available)
        {
            rows.Add(new SettingRow { Label = L("brinevan:discordlink-unavailable") });
            return (title, null, null, rows);
        }
        string hint;
        if (s.Linked)
        {
            var row = new SettingRow
            {
                Label = string.IsNullOrWhiteSpace(s.LinkedAt)
                    ? LocalizationUtils.GetSafe("brinevan:discordlink-linked", s.DiscordName)
                    : LocalizationUtils.GetSafe("brinevan:discordlink-linked-at", s.DiscordName, s.LinkedAt)
            };
            // Unlinking takes two clicks: the first sets _dlConfirmUnlink, which swaps the button
            // for confirm and cancel; confirm clears the flag and sends the unlink request.
            if (_dlConfirmUnlink)
            {
                row.Options.Add(new SettingOption { Text = L("brinevan:discordlink-unlink-confirm"), Color = OptRed, Act = () => { _dlConfirmUnlink = false; dl.Request("unlink"); } });
                row.Options.Add(new SettingOption { Text = L("brinevan:discordlink-cancel"), Color = OptNeutral, Act = () => _dlConfirmUnlink = false });
            }
            else row.Options.Add(new SettingOption { Text = L("brinevan:discordlink-unlink"), Color = OptRed, Act = () => _dlConfirmUnlink = true });
            rows.Add(row);
            hint = L("brinevan:discordlink-hint-linked");
        }
        else if (s.Code != null)
        {
            // Remaining seconds become minutes and zero-padded seconds, e.g. 125 gives 2 and "05".
            int left = dl.CodeSecondsLeft;
            var row = new SettingRow { Label = LocalizationUtils.GetSafe("brinevan:discordlink-code", s.Code, left / 60, (left % 60).ToString("00")) };
            string code = s.Code;
            // Copies "/link code:" plus the code to the clipboard and marks the button copied;
            // requesting a new code resets that mark.
            row.Options.Add(new SettingOption { Text = L(_dlCopied ? "brinevan:discordlink-copied" : "brinevan:discordlink-copy"), Color = OptGreen, On = _dlCopied, Act = () => { capi.Forms.SetClipboardText("/link code:" + code); _dlCopied = true; } });
            row.Options.Add(new SettingOption { Text = L("brinevan:discordlink-newcode"), Color = OptNeutral, Act = () => { _dlCopied = false; dl.Request("code"); } });
            rows.Add(row);
            hint = LocalizationUtils.GetSafe("brinevan:discordlink-hint-code", code);
        }
        else
        {
            var row = new SettingRow { Label = L("brinevan:discordlink-notlinked") };
            row.Options.Add(new SettingOption { Text = L("brinevan:settings-discord-getcode"), Color = OptGreen, Act = () => { _dlCopied = false; dl.Request("code"); } });
            rows.Add(row);
            hint = L("brinevan:discordlink-hint-notlinked");
        }
        // Waiting and error rows are appended below the main row so they show alongside the
        // current state.
        if (dl.Waiting) rows.Add(new SettingRow { Label = L("brinevan:discordlink-loading") });
        if (!string.IsNullOrWhiteSpace(s.ErrorKey)) rows.Add(new SettingRow { Label = L(s.ErrorKey) });
        return (title, hint, null, rows);
    }

    /// <summary>Repaints the discord page when the link state changes while it is shown.</summary>
    void OnDiscordLinkChanged()
    {
        // Redraws only while the dialog is open, the settings editor is shown and the discord page
        // is active.
        if (!IsOpened() || !_notifyOpen || _settingsPage != "discord") return;
        RequestRedraw(false);
    }

    /// <summary>
    /// Builds a two-button row where exactly one option is lit and each button passes its own fixed
    /// value to the setter.
    /// </summary>
    SettingRow OnOffRow(string label, bool on, Action<bool> set) => new()
    {
        Label = label,
        Options =
        {
            new SettingOption { Text = L("brinevan:settings-on"), On = on, Color = OptGreen, Act = () => set(true) },
            new SettingOption { Text = L("brinevan:settings-off"), On = !on, Color = OptRed, Act = () => set(false) },
        }
    };

    /// <summary>
    /// Same shape as OnOffRow, with show and hide labels.
    /// </summary>
    SettingRow ShowHideRow(string label, bool shown, Action<bool> set) => new()
    {
        Label = label,
        Options =
        {
            new SettingOption { Text = L("brinevan:settings-show"), On = shown, Color = OptGreen, Act = () => set(true) },
            new SettingOption { Text = L("brinevan:settings-hide"), On = !shown, Color = OptRed, Act = () => set(false) },
        }
    };

    /// <summary>Paints the settings page that replaced the list: a title, optional wrapped hint,
    /// and one row per setting — a label spanning the row with its options as buttons on the right.
    /// Rows scroll inside the content box when there are more, the footer stays pinned at the bottom,
    /// and every button writes straight through its setter.</summary>
    void DrawNotifySettings(Context ctx, double x, double y, double w, double h)
    {
        // Hit areas are cleared before each paint so they always match the latest layout that
        // HandleNotifyClick tests against.
        _settingsBtns.Clear();

        var (title, hint, footer, rows) = BuildSettingsPage();

        // These sizes are unscaled and pass through GuiElement.scaled below.
        const double rowH = 30;
        const double rowGap = 4;
        const double optGap = 4;
        const double optAreaW = 296;

        double pad = GuiElement.scaled(20);
        double textX = x + pad;
        double textW = w - pad * 2;

        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(GuiElement.scaled(ContentPad));
        ctx.SetSourceRGBA(0.95, 0.90, 0.80, 1);
        ctx.MoveTo(textX, y + GuiElement.scaled(30));
        ctx.ShowText(title);

        double top = y + GuiElement.scaled(48);

        if (!string.IsNullOrEmpty(hint))
        {
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(0.75, 0.70, 0.62, 0.9);
            foreach (string line in PlayerProfileDrawing.WrapText(ctx, hint, textW))
            {
                ctx.MoveTo(textX, top);
                ctx.ShowText(line);
                top += GuiElement.scaled(14);
            }
        }

        top += GuiElement.scaled(4);
        double regionTop = top;
        // A larger bottom margin reserves the footer line when there is a footer.
        double bottomMargin = string.IsNullOrEmpty(footer) ? GuiElement.scaled(10) : GuiElement.scaled(26);
        double regionBottom = y + h - bottomMargin;
        double rowStepH = GuiElement.scaled(rowH);
        double rowStepGap = GuiElement.scaled(rowGap);
        double stepOptGap = GuiElement.scaled(optGap);
        double stepOptAreaW = GuiElement.scaled(optAreaW);
        // Labels get what remains after the option area and an 18 scaled gap, and are truncated to
        // fit.
        double labelW = textW - stepOptAreaW - GuiElement.scaled(18);

        // Max scroll is content height beyond the region. Example at scale 1: 10 rows of 30 plus 4
        // is 340, a 250 high region gives 90; the current scroll is then clamped into 0 to 90, so
        // a shrinking page cannot leave it past the end.
        double contentStep = rows.Count * (rowStepH + rowStepGap);
        _notifyMaxScroll = System.Math.Max(0, contentStep - (regionBottom - regionTop));
        _notifyScroll = System.Math.Max(0, System.Math.Min(_notifyScroll, _notifyMaxScroll));

        // Clipping to the region keeps scrolled rows from painting over the title or footer;
        // Restore below ends it.
        ctx.Save();
        ctx.Rectangle(x, regionTop, w, regionBottom - regionTop);
        ctx.Clip();

        double ry = regionTop - _notifyScroll;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Rows fully outside the region are skipped but still advance the row position.
            if (ry + rowStepH < regionTop || ry > regionBottom) { ry += rowStepH + rowStepGap; continue; }

            // Alternating alpha gives striped rows.
            ArcanumGuiTheme.FillRoundedRect(ctx, textX, ry, textW, rowStepH, GuiElement.scaled(4),
                new RGBA(0.2, 0.16, 0.11, i % 2 == 0 ? 0.35 : 0.22));

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(12));
            ctx.SetSourceRGBA(0.92, 0.88, 0.80, 1);
            ctx.MoveTo(textX + GuiElement.scaled(10), ry + rowStepH / 2d + GuiElement.scaled(4));
            ctx.ShowText(TruncateText(ctx, row.Label, labelW));

            int optCount = row.Options.Count;
            // Rows with no options draw only their label.
            if (optCount == 0) { ry += rowStepH + rowStepGap; continue; }

            // A single option is fixed at 140 scaled and right-aligned; several share the option
            // area minus gaps, e.g. three at scale 1 get (296 - 8) / 3 = 96 each.
            double optW = optCount == 1 ? GuiElement.scaled(140) : (stepOptAreaW - (optCount - 1) * stepOptGap) / optCount;
            double optX = textX + textW - GuiElement.scaled(4) - (optCount == 1 ? optW : stepOptAreaW);
            double optY = ry + GuiElement.scaled(4);
            double optH = rowStepH - GuiElement.scaled(8);
            foreach (var opt in row.Options)
            {
                if (opt == null) { optX += optW + stepOptGap; continue; } // keep steady columns for absent modes

                // Selected options use their own color; the rest share a dull background.
                var bg = opt.On ? opt.Color : new RGBA(0.30, 0.25, 0.18, 0.45);
                ArcanumGuiTheme.FillRoundedRect(ctx, optX, optY, optW, optH, GuiElement.scaled(4), bg);

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, opt.On ? FontWeight.Bold : FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(11));
                string label = TruncateText(ctx, opt.Text, optW - GuiElement.scaled(6));
                double lw = GetTextWidth(ctx, label);
                ctx.SetSourceRGBA(opt.On ? 1.0 : 0.78, opt.On ? 0.97 : 0.74, opt.On ? 0.90 : 0.66, 1);
                ctx.MoveTo(optX + (optW - lw) / 2d, optY + optH / 2d + GuiElement.scaled(4));
                ctx.ShowText(label);

                // Clip the recorded hit area to the scroll region so hidden parts of rows are not clickable
                double hy = System.Math.Max(optY, regionTop);
                double he = System.Math.Min(optY + optH, regionBottom);
                // A non-positive height means the button is fully clipped, so no hit area is
                // recorded.
                if (he > hy) _settingsBtns.Add((optX, hy, optW, he - hy, opt.Act));
                optX += optW + stepOptGap;
            }
            ry += rowStepH + rowStepGap;
        }

        ctx.Restore();

        // The footer is drawn after Restore, outside the clip, pinned to the bottom edge.
        if (!string.IsNullOrEmpty(footer))
        {
            ctx.SelectFontFace("sans-serif", FontSlant.Italic, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(0.7, 0.66, 0.58, 0.85);
            ctx.MoveTo(textX, y + h - GuiElement.scaled(10));
            ctx.ShowText(TruncateText(ctx, footer, textW));
        }
    }

    /// <summary>
    /// Click coordinates must be in the same space as the recorded rectangles; edges count as hits
    /// and the first match wins. It plays a sound, runs the action and requests a redraw so the
    /// rebuilt page shows the new value; false lets the caller handle the click.
    /// </summary>
    bool HandleNotifyClick(double relX, double relY)
    {
        foreach (var (bx, by, bw, bh, act) in _settingsBtns)
        {
            if (relX < bx || relX > bx + bw || relY < by || relY > by + bh) continue;
            capi.Gui.PlaySound("menubutton_press", false);
            act?.Invoke();
            RequestRedraw(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Text that fits, is null or empty, or gets a non-positive width is returned unchanged.
    /// Otherwise a binary search finds the longest prefix that fits with the ellipsis; mid rounds
    /// up so setting lo = mid always makes progress. At least one character is kept before the
    /// ellipsis.
    /// </summary>
    string TruncateText(Context ctx, string text, double maxWidth)
    {
        if (string.IsNullOrEmpty(text) || maxWidth <= 0)
            return text;
        if (GetTextWidth(ctx, text) <= maxWidth)
            return text;

        string ellipsis = "...";
        double ellipsisW = GetTextWidth(ctx, ellipsis);
        if (ellipsisW >= maxWidth)
            return ellipsis;

        int lo = 1;
        int hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (GetTextWidth(ctx, text.Substring(0, mid)) + ellipsisW <= maxWidth)
                lo = mid;
            else
                hi = mid - 1;
        }
        return text.Substring(0, lo) + ellipsis;
    }

    void DrawTooltip(Context ctx)
    {
        // Nothing is drawn for blank text or when the mouse is outside the dialog.
        if (string.IsNullOrWhiteSpace(_tooltipText) || !_mouseInside) return;

        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
        ctx.SetFontSize(GuiElement.scaled(10));
        double tpad = GuiElement.scaled(6);
        double lineH = GuiElement.scaled(14);
        double maxW = GuiElement.scaled(360);

        var defaultColor = new RGBA(0.95, 0.92, 0.88, 0.95);
        // Each newline-separated line may start with a color marker; blank lines stay as empty
        // spacer rows.
        var rawLines = _tooltipText.Split('\n');
        var wrapped = new List<(string text, RGBA color)>();
        double maxLineW = 0;

        foreach (var raw in rawLines)
        {
            var (color, content) = ParseColorMarker(raw, defaultColor);
            if (string.IsNullOrWhiteSpace(content))
            {
                wrapped.Add(("", color));
                continue;
            }
            var lines = PlayerProfileDrawing.WrapText(ctx, content, maxW);
            foreach (var s in lines)
            {
                wrapped.Add((s, color));
                double lw = ctx.TextExtents(s).Width;
                if (lw > maxLineW) maxLineW = lw;
            }
        }
        if (wrapped.Count == 0) return;

        // Box size comes from the widest wrapped line and the line count, plus padding.
        double tw = maxLineW + tpad * 2;
        double th = wrapped.Count * lineH + tpad * 2;
        // The box sits offset from the stored point; if it overflows the right edge it moves left,
        // if it overflows the bottom it flips above the point, and finally its left edge is
        // clamped inside the content.
        double tx = _tooltipX + GuiElement.scaled(DialogTopMargin);
        double ty = _tooltipY + GuiElement.scaled(DialogTopMargin);
        if (tx + tw > contentDrawX + contentDrawW)
            tx = contentDrawX + contentDrawW - tw - GuiElement.scaled(4);
        if (ty + th > contentDrawY + contentDrawH)
            ty = _tooltipY - th - GuiElement.scaled(4);
        if (tx < contentDrawX) tx = contentDrawX + GuiElement.scaled(4);

        ArcanumGuiTheme.FillRoundedRect(ctx, tx, ty, tw, th, GuiElement.scaled(4),
            new RGBA(0.08, 0.08, 0.09, 0.92));
        // The half-pixel inset keeps the one-pixel border crisp inside the filled box.
        ArcanumGuiTheme.StrokeRoundedRect(ctx, tx + 0.5, ty + 0.5, tw - 1, th - 1,
            GuiElement.scaled(4), ArcanumGuiTheme.BorderSilver.WithAlpha(0.35), GuiElement.scaled(1));

        for (int i = 0; i < wrapped.Count; i++)
        {
            var (text, color) = wrapped[i];
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // Baselines step one line height per row, raised 4 scaled from the line bottom.
            ctx.MoveTo(tx + tpad, ty + tpad + (i + 1) * lineH - GuiElement.scaled(4));
            ctx.ShowText(text);
        }
    }

    (RGBA color, string content) ParseColorMarker(string raw, RGBA defaultColor)
    {
        // Recognizes a leading "^#RRGGBB" marker after whitespace, e.g. "^#FF0000 Danger" yields
        // red and "Danger". Too-short lines or unparsable colors return the raw untrimmed line
        // with the default color; null yields the default color and an empty string.
        if (raw == null) return (defaultColor, "");
        var trimmed = raw.TrimStart();
        if (trimmed.Length >= 8 && trimmed[0] == '^' && trimmed[1] == '#')
        {
            string hex = trimmed.Substring(2, 6);
            if (RGBA.ParseHexColor("#" + hex) is RGBA c)
            {
                string content = trimmed.Substring(8).TrimStart();
                return (c, content);
            }
        }
        return (defaultColor, raw);
    }

    /// <summary>
    /// Stores the point shifted by the content origin; DrawCustomTabTooltip subtracts the same
    /// offset before drawing.
    /// </summary>
    void SetTooltip(string text, double x, double y)
    {
        _tooltipText = text;
        _tooltipX = contentDrawX + x;
        _tooltipY = contentDrawY + y;
    }

    void DrawCustomTabTooltip(Context ctx, ElementBounds b)
    {
        ctx.Save();
        try
        {
            // Translating by the negative content origin lines up the stored tooltip position with
            // this context; the finally block restores the transform even if drawing throws.
            ctx.Translate(-contentDrawX, -contentDrawY);
            DrawTooltip(ctx);
        }
        finally
        {
            ctx.Restore();
        }
    }

    void DrawScrollbar(Context ctx, double x, double y, double w, double h, double scrollOffset,
        double totalHeight, double visibleHeight, bool hover, double itemH, string tag)
    {
        // No bar is drawn and _scrollBarBounds is not updated when everything fits.
        if (totalHeight <= visibleHeight) return;

        // Thumb height is proportional to the visible share with a 20 scaled minimum. Example:
        // total 600, visible 200, track 200 gives a 66.7 thumb; offset 200 of max 400 is ratio
        // 0.5, so the thumb sits 66.7 down.
        double ratio = System.Math.Min(1, System.Math.Max(0, visibleHeight / totalHeight));
        double barH = System.Math.Max(GuiElement.scaled(20), h * ratio);
        double maxScroll = System.Math.Max(0, totalHeight - visibleHeight);
        double scrollRatio = maxScroll > 0 ? System.Math.Min(1, System.Math.Max(0, scrollOffset / maxScroll)) : 0;
        double barY = y + (h - barH) * scrollRatio;

        PlayerProfileDrawing.DrawScrollbarVisual(ctx, x, y, w, h, x, barY, w, barH, hover);
        // Records the track geometry, heights, item height and tag so other handlers can map drags
        // on this bar.
        _scrollBarBounds = (x, y, w, h, totalHeight, visibleHeight, itemH, tag);
    }

    void DrawStatCard(Context ctx, double x, double y, double w, double h,
        Action<Context, double, double, double, RGBA> iconDrawer, string value, string label,
        RGBA accent, bool hover)
    {
        var bg = hover ? new RGBA(0.14, 0.13, 0.11, 0.55) : new RGBA(0.12, 0.11, 0.09, 0.45);
        var border = ArcanumGuiTheme.BorderSilver.WithAlpha(hover ? 0.35 : 0.18);
        PlayerProfileDrawing.DrawCardBackground(ctx, x, y, w, h, GuiElement.scaled(4), bg, border, hover, false);

        // The icon is centered horizontally and vertically in the area above a 48 scaled bottom
        // band that holds the label and value.
        double iconSize = h * 0.38;
        double iconCX = x + w / 2;
        double iconCY = y + (h - GuiElement.scaled(48)) / 2;
        iconDrawer(ctx, iconCX, iconCY, iconSize, accent);

        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
        ctx.SetFontSize(GuiElement.scaled(10));
        ctx.SetSourceRGBA(0.6, 0.57, 0.53, 0.85);
        double lW = GetTextWidth(ctx, label);
        ctx.MoveTo(x + (w - lW) / 2, y + h - GuiElement.scaled(42));
        ctx.ShowText(label);

        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(GuiElement.scaled(20));
        ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
        double vW = GetTextWidth(ctx, value);
        ctx.MoveTo(x + (w - vW) / 2, y + h - GuiElement.scaled(20));
        ctx.ShowText(value);
    }

    /// <summary>
    /// Custom tabs are numbered after the built-in ones, so with N built-in keys the first custom
    /// tab has index N.
    /// </summary>
    int CustomTabBaseIndex => tabLangKeys.Length;
    int TotalTabCount => tabLangKeys.Length + (_customTabs?.Count ?? 0);

    ProfileTabProvider GetCustomTabProvider(int tabIdx)
    {
        int customIdx = tabIdx - CustomTabBaseIndex;
        // Indices before the custom range or past its end give null.
        if (customIdx < 0 || _customTabs == null || customIdx >= _customTabs.Count) return null;
        return _customTabs[customIdx];
    }

    string GetTabLangKey(int tabIdx)
    {
        if (tabIdx >= 0 && tabIdx < tabLangKeys.Length) return tabLangKeys[tabIdx];
        var provider = GetCustomTabProvider(tabIdx);
        // Unknown indices give "???".
        return provider?.LangKey ?? "???";
    }

    string GetTabLabel(int tabIdx)
    {
        if (tabIdx >= 0 && tabIdx < tabLangKeys.Length)
        {
            // A replacement for a built-in tab wins; when its localized text is blank or equals
            // the key itself, it falls back to FallbackLabel, then TabId.
            var replacement = GetTabReplacement(tabIdx);
            if (replacement != null)
            {
                var customLabel = LocalizationUtils.GetSafe(replacement.LangKey);
                if (string.IsNullOrWhiteSpace(customLabel) || customLabel.Equals(replacement.LangKey, System.StringComparison.OrdinalIgnoreCase))
                    customLabel = replacement.FallbackLabel ?? replacement.TabId;
                return customLabel;
            }
            // While another player's profile is shown, tab 6 is labeled as a way back to the
            // player's own profile.
            if (tabIdx == 6 && IsViewingOtherProfile)
                return L("brinevan:profile-back-to-mine");
            return L(tabLangKeys[tabIdx]);
        }
        var provider = GetCustomTabProvider(tabIdx);
        if (provider == null) return "???";
        // Custom tabs use the same fallback as replacements: blank or untranslated text becomes
        // FallbackLabel, then TabId.
        var label = LocalizationUtils.GetSafe(provider.LangKey);
        if (string.IsNullOrWhiteSpace(label) || label.Equals(provider.LangKey, System.StringComparison.OrdinalIgnoreCase))
            label = provider.FallbackLabel ?? provider.TabId;
        return label;
    }
}
