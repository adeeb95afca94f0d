/*
 * Builds a two-column client dialog: a left list of core rune definitions, sorted by attunement
 * and then id, and a right pane that shows either a details view for the selected rune or an
 * active awakening case panel. Clicking a list row changes the selection and drops any case panel.
 * The action button either starts a case or, once a result is shown and cannot be reopened, clears
 * it. Rune system events and case-panel callbacks feed two deduplicated main-thread queues: a
 * redraw that re-renders the existing composer and a recompose that rebuilds layout, buttons and
 * scrollbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Components;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Modals;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.Runes;

/// <summary>
/// Full Rune awakening UI. Left list = all registered core runes. Right = details.
/// </summary>
public class RuneAwakeningMenuGui : GuiDialog
{
    /// <summary>
    /// Layout sizes in unscaled GUI units. OnDraw and HitTestRow pass them through
    /// GuiElement.scaled, so both agree on where the rows are.
    /// </summary>
    private const double DialogWidth = 1080;
    private const double Pad = 16;
    private const double LeftW = 300;
    private const double RowH = 76;
    private const double Gap = 6;
    private const double HeaderH = 44;
    private const double BtnW = 110;
    private const double BtnH = 36;
    /// <summary>
    /// Floor for the right column height, so the dialog keeps its size with few runes; for example,
    /// 5 runes need 5 * (76 + 6) = 410, which is raised to 720.
    /// </summary>
    private const double MinRightH = 720;

    private readonly RuneSystem runeSystem;
    /// <summary>
    /// Filtered, sorted snapshot rebuilt on every ComposeDialog. selectedIndex and hoverIndex index
    /// into it, and row i is drawn at HeaderH + i * (RowH + Gap).
    /// </summary>
    private readonly List<RuneDef> coreDefs = new();
    private readonly string openButtonKey = "open-case-btn";
    private readonly string rightScrollbarKey = "right-scrollbar";
    private ElementBounds? bgBounds;
    /// <summary>
    /// Guards against attaching the rune system handlers more than once, because ComposeDialog runs
    /// again on every recompose.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// -1 means no selection. ComposeDialog resets an out-of-range value to 0, or to -1 when the
    /// list is empty.
    /// </summary>
    private int selectedIndex = -1;
    private int hoverIndex = -1;
    /// <summary>
    /// Offset passed to the details panel. It is reset to 0 on selection change, case start and
    /// continue, and clamped to the scrollbar maximum after each details draw.
    /// </summary>
    private float rightScrollY;
    /// <summary>
    /// Total content height returned by the last details draw, which is used to size the scrollbar.
    /// </summary>
    private double rightPanelTotalH;
    private RuneAwakeningCasePanel? casePanel;
    private readonly RuneDetailsPanel runeDetailsPanel;
    /// <summary>
    /// Each flag collapses repeated requests into one queued main-thread task. A pending recompose
    /// also suppresses redraw requests, since it rebuilds everything.
    /// </summary>
    private bool _redrawQueued;
    private bool _recomposeQueued;
    /// <summary>
    /// Last observed IsResultVisible and CanReopen of the case panel. OnCaseRedrawNeeded compares
    /// against these because a change in either flag alters which button ComposeDialog adds.
    /// </summary>
    private bool _lastPanelResultVisible;
    private bool _lastPanelCanReopen;
    // True when the button represents the "Continue" action after loot has been claimed.
    // Held so UpdateOpenButton() can refresh the button's enabled state from the case
    // panel's current CanReopen value without rebuilding the text/callback.
    private bool _isContinueButton;

    /// <summary>
    /// No hotkey toggles this dialog, so it is opened through Show.
    /// </summary>
    public override string? ToggleKeyCombinationCode => null;
    public override double DrawOrder => 0.5;

    /// <summary>
    /// Composes immediately, so the composer and bgBounds exist before TryOpen and before any input
    /// arrives.
    /// </summary>
    public RuneAwakeningMenuGui(ICoreClientAPI capi, RuneSystem runeSystem) : base(capi)
    {
        this.runeSystem = runeSystem;
        runeDetailsPanel = new RuneDetailsPanel(capi, runeSystem);
        ComposeDialog();
    }

    /// <summary>
    /// Rebuilds the whole composer from the current state: rune list, selection, button mode and
    /// scrollbar presence. It runs from the constructor and from queued recomposes, disposing the
    /// previous composer each time.
    /// </summary>
    private void ComposeDialog()
    {
        coreDefs.Clear();
        if (runeSystem?.AllDefs != null)
        {
            // Keeps non-null definitions whose Type is "core" (case-insensitive) and excludes the
            // id "ashen-warden". Ordering by Attunement and then Id keeps row positions stable
            // across rebuilds.
            coreDefs.AddRange(
                runeSystem.AllDefs
                    .Where(def => def != null
                        && string.Equals(def.Type, "core", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(def.Id, "ashen-warden", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(def => def.Attunement)
                    .ThenBy(def => def.Id));
        }

        // If the list shrank or was empty, the selection falls back to the first row, or to -1
        // when there are no rows.
        if (selectedIndex < 0 || selectedIndex >= coreDefs.Count)
            selectedIndex = coreDefs.Count > 0 ? 0 : -1;

        // For example, 12 runes give 12 * 82 = 984, which exceeds 720, so rightH is 984 and
        // dialogHeight is 44 + 984 + 16 = 1044.
        double contentH = coreDefs.Count * (RowH + Gap);
        double rightH = Math.Max(contentH, MinRightH);
        double dialogHeight = HeaderH + rightH + Pad;

        var dialogBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);
        bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, dialogHeight);

        string title = LocalizationUtils.GetSafeMatching(
            "brinevan:rune-awakening-title",
            "Rune Awakening");

        // With the constants: leftColumnW = 332, rightW = 1080 - 332 - 16 = 732, contentWidth =
        // 700, rightX = 348.
        double leftColumnW = LeftW + Pad * 2;
        double rightW = DialogWidth - leftColumnW - Pad;
        double contentWidth = rightW - 32;
        double rightX = leftColumnW + Pad;

        // Places the button at the bottom of the right column; at the minimum height this is 44 +
        // 720 - 36 - 16 = 712.
        double buttonY = HeaderH + rightH - BtnH - Pad;
        // The static custom draw spans the whole background and calls OnDraw, which paints both
        // columns. RequestRedraw relies on ReCompose to repaint it.
        var composer = capi.Gui.CreateCompo("RuneAwakeningMenuGui", dialogBounds)
            .AddArcanumDialogBackground(bgBounds)
            .AddDialogTitleBar(title, () => TryClose())
            .BeginChildElements(bgBounds)
            .AddStaticCustomDraw(ElementBounds.Fixed(0, 0, DialogWidth, dialogHeight).WithParent(bgBounds), OnDraw);

        // Default button: "Awaken" (active only when the selected core rune can actually be run).
        // While a case result is shown and can't be reopened, a "Continue" button replaces it.
        if (casePanel != null && casePanel.IsResultVisible && !casePanel.CanReopen)
        {
            _isContinueButton = true;
            composer.AddArcanumButton(
                LocalizationUtils.GetSafeMatching("brinevan:rune-case-continue", "Continue"),
                OnCaseContinue,
                ElementBounds.Fixed(rightX, buttonY, contentWidth, BtnH),
                ArcanumButtonStyle.Primary,
                key: openButtonKey);
        }
        else
        {
            _isContinueButton = false;
            // When nothing is selected no button is added, so UpdateOpenButton finds no element
            // and returns.
            if (selectedIndex >= 0)
            {
                composer.AddArcanumButton(
                    LocalizationUtils.GetSafeMatching("brinevan:rune-case-awaken", "Awaken"),
                    OnOpenCase,
                    ElementBounds.Fixed(rightX, buttonY, contentWidth, BtnH),
                    ArcanumButtonStyle.Primary,
                    key: openButtonKey);
            }
        }

        // The scrollbar exists only in details mode. While a case panel is active it draws the
        // whole right pane, and UpdateRightScrollbar tolerates the missing element.
        if (selectedIndex >= 0 && casePanel == null)
        {
            double sbX = leftColumnW + rightW - GuiElement.scaled(18);
            composer.AddArcanumScrollbar(
                OnRightScroll,
                ElementBounds.Fixed(sbX, 60, GuiElement.scaled(8), rightH - BtnH - 48),
                rightScrollbarKey);
        }

        PreloadRuneIcons();

        // The old composer is disposed before being replaced, so repeated recomposes do not keep
        // earlier element trees.
        SingleComposer?.Dispose();
        SingleComposer = composer.EndChildElements().Compose(true);

        // Must run after Compose, because the button element can only be looked up by key once
        // composed.
        UpdateOpenButton();
        // Computes absX/absY, which HitTestRow uses to turn screen coordinates into dialog-local
        // ones.
        bgBounds.CalcWorldBounds();

        if (!subscribed && runeSystem != null)
        {
            subscribed = true;
            runeSystem.ClientStateUpdated += OnStateUpdated;
            runeSystem.ClientCaseResultReceived += OnCaseResult;
        }
    }

    /// <summary>
    /// Starts a case for the selected rune and always returns true. It does nothing while a panel
    /// exists unless that panel's result is visible and reopenable; otherwise any old panel is
    /// disposed and replaced, and the remembered flags are reset so the next panel callback is
    /// compared against false.
    /// </summary>
    private bool OnOpenCase()
    {
        if (selectedIndex < 0 || selectedIndex >= coreDefs.Count) return true;
        if (casePanel != null && (!casePanel.IsResultVisible || !casePanel.CanReopen)) return true;
        string runeId = coreDefs[selectedIndex].Id;
        casePanel?.Dispose();
        casePanel = new RuneAwakeningCasePanel(capi, runeSystem, runeId);
        casePanel.OnRedrawNeeded += OnCaseRedrawNeeded;
        casePanel.OnCanReopenChanged += OnCaseCanReopen;
        rightScrollY = 0;
        _lastPanelResultVisible = false;
        _lastPanelCanReopen = false;
        // The recompose is queued, so it runs after TryStart has set the panel's initial state;
        // because casePanel is now non-null, the scrollbar is omitted.
        casePanel.TryStart();
        RequestRecompose();
        return true;
    }

    /// <summary>
    /// Holding Shift while clicking Continue starts another case for the same rune at once. The
    /// CanReopen callback continues without repeating.
    /// </summary>
    private bool OnCaseContinue() => PerformCaseContinue(IsShiftHeld());
    private void OnCaseCanReopen() => PerformCaseContinue(shouldRepeat: false);

    /// <summary>
    /// Clears the panel synchronously and queues a recompose. With shouldRepeat, OnOpenCase runs
    /// immediately because casePanel is null, and its own recompose request is absorbed by the one
    /// already queued.
    /// </summary>
    private bool PerformCaseContinue(bool shouldRepeat)
    {
        rightScrollY = 0;
        casePanel?.Dispose();
        casePanel = null;
        _lastPanelResultVisible = false;
        _lastPanelCanReopen = false;
        RequestRecompose();
        if (shouldRepeat)
        {
            if (selectedIndex >= 0 && selectedIndex < coreDefs.Count && casePanel == null)
                OnOpenCase();
        }
        return true;
    }

    private bool IsShiftHeld()
    {
        // Without an input API Shift counts as not held. Otherwise either Shift key is read from
        // KeyboardKeyState, indexed by its GlKeys value.
        if (capi?.Input == null) return false;
        return capi.Input.KeyboardKeyState[(int)GlKeys.ShiftLeft]
            || capi.Input.KeyboardKeyState[(int)GlKeys.ShiftRight];
    }

    /// <summary>
    /// Scrolling only changes drawing offsets, so a redraw is enough and layout is left alone.
    /// </summary>
    private void OnRightScroll(float value)
    {
        rightScrollY = value;
        RequestRedraw();
    }

    /// <summary>
    /// For example, when a result first appears with CanReopen false, resultVisible changes from
    /// false to true, so a recompose swaps Awaken for Continue. Callbacks that leave both flags
    /// unchanged only redraw.
    /// </summary>
    private void OnCaseRedrawNeeded()
    {
        bool resultVisible = casePanel?.IsResultVisible ?? false;
        bool canReopen = casePanel?.CanReopen ?? false;
        bool needsRecompose = resultVisible != _lastPanelResultVisible
            || canReopen != _lastPanelCanReopen;
        _lastPanelResultVisible = resultVisible;
        _lastPanelCanReopen = canReopen;
        if (needsRecompose)
        {
            RequestRecompose();
        }
        else
        {
            RequestRedraw();
        }
    }

    /// <summary>
    /// Preloads icons for every definition, not only the listed core runes, including each active
    /// ability's icon, so drawing does not need to load them.
    /// </summary>
    private void PreloadRuneIcons()
    {
        if (runeSystem?.AllDefs == null) return;
        foreach (var def in runeSystem.AllDefs)
        {
            if (def == null) continue;
            ImageIconCache.Preload(def.IconAsset);

            if (def.ActiveAbilities != null)
            {
                foreach (var ability in def.ActiveAbilities)
                    ImageIconCache.Preload(ability?.IconAsset);
            }
        }
    }

    private void RequestRedraw()
    {
        // Skipped while the dialog is closed or while either request is pending. The task clears
        // its flag before ReCompose, so a redraw requested during it can queue again.
        if (_redrawQueued || _recomposeQueued || !IsOpened()) return;
        _redrawQueued = true;
        capi.Event.EnqueueMainThreadTask(() =>
        {
            _redrawQueued = false;
            if (IsOpened()) SingleComposer?.ReCompose();
        }, "runeawakening-redraw");
    }

    private void RequestRecompose()
    {
        // Not blocked by a pending redraw. Both tasks can sit in the queue, and each re-checks
        // IsOpened when it runs.
        if (_recomposeQueued || !IsOpened()) return;
        _recomposeQueued = true;
        capi.Event.EnqueueMainThreadTask(() =>
        {
            _recomposeQueued = false;
            if (IsOpened()) ComposeDialog();
        }, "runeawakening-recompose");
    }

    private void OnCaseResult(RuneCaseResult msg)
    {
        // Results arriving while no case panel exists are dropped.
        casePanel?.OnResult(msg);
    }

    /// <summary>
    /// Client state changes can alter unlock status and currency counts, so the list is redrawn and
    /// the button's enabled state is re-evaluated.
    /// </summary>
    private void OnStateUpdated()
    {
        RequestRedraw();
        UpdateOpenButton();
    }

    /// <summary>
    /// Sets Enabled without recomposing. Awaken is enabled only when the selected definition is
    /// unlocked and has a Case, and is disabled while a panel is active and not reopenable.
    /// </summary>
    private void UpdateOpenButton()
    {
        var button = SingleComposer?.GetElement(openButtonKey) as ArcanumButton;
        if (button is null) return;
        if (_isContinueButton)
        {
            // Continue button stays enabled only while the result modal is visible and the
            // panel hasn't yet been told the reward can be repeated.
            button.Enabled = casePanel != null && casePanel.IsResultVisible && !casePanel.CanReopen;
            return;
        }
        if (casePanel != null && !casePanel.CanReopen)
        {
            button.Enabled = false;
            return;
        }
        var def = selectedIndex >= 0 ? coreDefs[selectedIndex] : null;
        button.Enabled = def != null && IsUnlocked(def) && def.Case != null;
    }

    public override void Dispose()
    {
        // Unsubscribes before disposing the panel and base dialog, so later rune system events do
        // not reach a disposed dialog.
        if (subscribed && runeSystem != null)
        {
            subscribed = false;
            runeSystem.ClientStateUpdated -= OnStateUpdated;
            runeSystem.ClientCaseResultReceived -= OnCaseResult;
        }
        casePanel?.Dispose();
        casePanel = null;
        base.Dispose();
    }

    public override void OnMouseDown(MouseEvent args)
    {
        // Only left clicks can select rows; other buttons go straight to base handling.
        if (args.Button != EnumMouseButton.Left)
        {
            base.OnMouseDown(args);
            return;
        }

        int index = HitTestRow(args.X, args.Y);
        // Only clicks on a valid row are consumed; other clicks reach base, so the title bar,
        // button and scrollbar still respond. Clicking the already selected row is consumed but
        // changes nothing.
        if (index >= 0 && index < coreDefs.Count)
        {
            args.Handled = true;
            if (index != selectedIndex)
            {
                // Changing the selection abandons any running case panel and forces a recompose,
                // because the button mode and scrollbar depend on the selection and panel.
                selectedIndex = index;
                rightScrollY = 0;
                casePanel?.Dispose();
                casePanel = null;
                _lastPanelResultVisible = false;
                _lastPanelCanReopen = false;
                RequestRecompose();
            }
        }
        else
        {
            base.OnMouseDown(args);
        }
    }

    public override void OnMouseMove(MouseEvent args)
    {
        int index = HitTestRow(args.X, args.Y);
        // Redraws only when the hovered row changes, including to -1 when the pointer leaves the
        // list.
        if (index != hoverIndex)
        {
            hoverIndex = index;
            RequestRedraw();
        }
        base.OnMouseMove(args);
    }

    public override void OnMouseUp(MouseEvent args)
    {
        base.OnMouseUp(args);
    }

    /// <summary>
    /// Converts screen coordinates to dialog-local ones using bgBounds, then divides by the scaled
    /// row pitch. At scale 1, localY = 44 + 82 * 2 + 10 = 218 gives row 2, and a point in the gap
    /// below a row counts as that row. The list has no scroll offset.
    /// </summary>
    private int HitTestRow(double screenX, double screenY)
    {
        if (bgBounds == null || coreDefs.Count == 0) return -1;
        double localX = screenX - bgBounds.absX;
        double localY = screenY - bgBounds.absY;
        double pad = GuiElement.scaled(Pad);
        double top = GuiElement.scaled(HeaderH);
        double leftW = GuiElement.scaled(LeftW);
        double rowH = GuiElement.scaled(RowH);
        double gap = GuiElement.scaled(Gap);

        // Returns -1 outside the list column's horizontal span or above the header.
        if (localX < pad || localX > pad + leftW || localY < top)
            return -1;

        int index = (int)((localY - top) / (rowH + gap));
        if (index < 0 || index >= coreDefs.Count) return -1;
        return index;
    }

    private void OnDraw(Context ctx, ImageSurface surface, ElementBounds b)
    {
        double pad = GuiElement.scaled(Pad);
        double top = GuiElement.scaled(HeaderH);
        double rowH = GuiElement.scaled(RowH);
        double gap = GuiElement.scaled(Gap);
        double leftW = GuiElement.scaled(LeftW);
        // Height shared by both panel backgrounds, the case panel and the details area.
        double h = b.OuterHeight - top - pad;
        double rightX = leftW + pad * 2;
        double rightW = b.OuterWidth - rightX - pad;

        ArcanumGuiTheme.FillRoundedRect(ctx, pad / 2, top, leftW + pad, h, GuiElement.scaled(4),
            ArcanumGuiTheme.SurfaceCard.WithAlpha(0.28));
        ArcanumGuiTheme.StrokeRoundedRect(ctx, pad / 2 + 0.5, top + 0.5, leftW + pad - 1, h - 1,
            GuiElement.scaled(4), ArcanumGuiTheme.BorderDefault, GuiElement.scaled(1));

        ArcanumGuiTheme.FillRoundedRect(ctx, rightX, top, rightW, h, GuiElement.scaled(8),
            ArcanumGuiTheme.SurfaceBase.WithAlpha(0.72));
        ArcanumGuiTheme.StrokeRoundedRect(ctx, rightX + 0.5, top + 0.5, rightW - 1, h - 1,
            GuiElement.scaled(8), ArcanumGuiTheme.BorderDefault, GuiElement.scaled(1));

        DrawLeftPanel(ctx, pad, top, leftW, rowH, gap, h);

        // A case panel draws the entire right pane; otherwise the details panel draws the selected
        // rune at the current scroll offset.
        if (casePanel != null && selectedIndex >= 0)
        {
            casePanel.Draw(ctx, rightX, top, rightW, h);
        }
        else if (selectedIndex >= 0)
        {
            double detailsX = rightX + pad;
            double detailsY = top + pad;
            double detailsW = rightW - pad * 2 - GuiElement.scaled(10);
            // Leaves room at the bottom for the button plus padding, matching the visible height
            // that UpdateRightScrollbar uses.
            double detailsH = h - GuiElement.scaled(BtnH) - pad * 3;
            rightPanelTotalH = runeDetailsPanel.Draw(ctx, coreDefs[selectedIndex], detailsX, detailsY, detailsW, detailsH, rightScrollY);
            // Runs after the details draw, because the total content height is only known once the
            // details have been drawn.
            UpdateRightScrollbar(h);
        }
    }

    /// <summary>
    /// Draws one row per core rune. Row style goes by priority: selected, then hovered, then
    /// unlocked, then locked.
    /// </summary>
    private void DrawLeftPanel(Context ctx, double pad, double startY, double leftW, double rowH, double gap, double contentH)
    {
        double iconSize = GuiElement.scaled(30);
        double y = startY;

        for (int i = 0; i < coreDefs.Count; i++)
        {
            RuneDef def = coreDefs[i];
            bool unlocked = IsUnlocked(def);
            bool isSelected = i == selectedIndex;
            bool isHover = i == hoverIndex;
            RGBA runeTint = RuneCurrencyRenderer.GetRuneColor(def, def.Attunement);
            double rad = GuiElement.scaled(4);

            if (isSelected)
            {
                ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, pad, y, leftW, rowH, rad,
                    ArcanumGuiTheme.SurfaceCardActive.WithAlpha(0.92),
                    ArcanumGuiTheme.SurfaceCardHover.WithAlpha(0.82));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, pad + 0.5, y + 0.5, leftW - 1, rowH - 1, rad,
                    runeTint.WithAlpha(0.95), GuiElement.scaled(2));
                ArcanumGuiTheme.DrawInnerHighlight(ctx, pad + 1, y + 1, leftW - 2, rowH - 2, Math.Max(1, rad - GuiElement.scaled(1)), 0.18);
            }
            else if (isHover)
            {
                ArcanumGuiTheme.FillRoundedRect(ctx, pad, y, leftW, rowH, rad, ArcanumGuiTheme.SurfaceCardHover.WithAlpha(0.75));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, pad + 0.5, y + 0.5, leftW - 1, rowH - 1, rad, runeTint.WithAlpha(0.65), GuiElement.scaled(1));
            }
            else if (unlocked)
            {
                ArcanumGuiTheme.FillRoundedRect(ctx, pad, y, leftW, rowH, rad, ArcanumGuiTheme.SurfaceCard.WithAlpha(0.55));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, pad + 0.5, y + 0.5, leftW - 1, rowH - 1, rad, runeTint.WithAlpha(0.5), GuiElement.scaled(1));
            }
            else
            {
                ArcanumGuiTheme.FillRoundedRect(ctx, pad, y, leftW, rowH, rad, ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.7));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, pad + 0.5, y + 0.5, leftW - 1, rowH - 1, rad, ArcanumGuiTheme.BorderShadow.WithAlpha(0.45), GuiElement.scaled(1));
            }

            // The icon is centered one icon width from the left edge and at the row's vertical
            // middle. Text starts after two icon widths plus 10 scaled units.
            double iconX = pad + iconSize;
            double iconY = y + rowH / 2;
            RuneCoreIconRenderer.DrawCoreIcon(ctx, iconX, iconY, iconSize, def, runeTint);

            double textX = pad + iconSize * 2 + GuiElement.scaled(10);
            double textW = leftW - (textX - pad) - pad;

            string name = GetRuneName(def);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(15));
            if (unlocked)
            {
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 1);
            }
            else
            {
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.85);
            }
            // Ellipsize is only called when the full name is wider than the text area.
            string nameDraw = ctx.TextExtents(name).Width <= textW ? name : Ellipsize(ctx, name, textW);
            ctx.MoveTo(textX, y + rowH / 2 - GuiElement.scaled(7));
            ctx.ShowText(nameDraw);

            ctx.SetFontSize(GuiElement.scaled(12));
            if (unlocked)
            {
                // Shows 0 when there is no client state or unlock data.
                int currency = runeSystem.ClientState?.Unlocked?.GetCurrency(def.Id) ?? 0;
                string currencyName = RuneCurrencyRenderer.GetRuneCurrencyName(def);
                string countLabel = $"{currencyName}: {currency}";
                countLabel = ctx.TextExtents(countLabel).Width <= textW ? countLabel : Ellipsize(ctx, countLabel, textW);
                ctx.SetSourceRGBA(runeTint.R, runeTint.G, runeTint.B, 0.95);
                ctx.MoveTo(textX, y + rowH / 2 + GuiElement.scaled(12));
                ctx.ShowText(countLabel);
            }
            else
            {
                string lockedLabel = LocalizationUtils.GetSafeMatching("brinevan:rune-locked", "Locked");
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.9);
                ctx.MoveTo(textX, y + rowH / 2 + GuiElement.scaled(12));
                ctx.ShowText(lockedLabel);
            }

            y += rowH + gap;
        }
    }

    /// <summary>
    /// The visible height matches detailsH. The total is never smaller than the visible height, so
    /// content that fits leaves nothing to scroll, and the offset is clamped to the scrollbar's new
    /// maximum.
    /// </summary>
    private void UpdateRightScrollbar(double contentH)
    {
        if (SingleComposer?.GetElement(rightScrollbarKey) is not ArcanumScrollbar sb) return;
        double panelH = contentH - GuiElement.scaled(BtnH) - 3 * GuiElement.scaled(Pad);
        sb.SetHeights((float)Math.Max(1, panelH), (float)Math.Max(panelH, rightPanelTotalH));
        rightScrollY = Math.Clamp(rightScrollY, 0, sb.MaxValue);
    }

    private static string GetRuneName(RuneDef? def)
    {
        // Falls back to the rune id, or to "???" when there is no definition.
        return LocalizationUtils.GetSafeMatching(def?.NameLangKey, def?.Id ?? "???");
    }

    private bool IsUnlocked(RuneDef? def)
    {
        // Only an explicit true counts; a missing state, unlock set or id yields false.
        return runeSystem?.ClientState?.Unlocked?.IsOwned(def?.Id) == true;
    }

    /// <summary>
    /// Returns the text unchanged when it fits with room for an ellipsis. Otherwise it drops
    /// characters from the end one at a time until the prefix plus "…" fits, and returns a bare "…"
    /// if none does.
    /// </summary>
    private static string Ellipsize(Context ctx, string text, double maxWidth)
    {
        if (string.IsNullOrEmpty(text)) return text;
        double ellipsisW = ctx.TextExtents("…").Width;
        if (ctx.TextExtents(text).Width + ellipsisW <= maxWidth) return text;
        int n = text.Length;
        while (n > 0)
        {
            string candidate = text.Substring(0, n) + "…";
            if (ctx.TextExtents(candidate).Width <= maxWidth) return candidate;
            n--;
        }
        return "…";
    }

    /// <summary>
    /// Creates and opens a new dialog on every call, and does nothing when the rune system is not
    /// loaded.
    /// </summary>
    public static void Show(ICoreClientAPI capi)
    {
        var system = capi.ModLoader.GetModSystem<RuneSystem>();
        if (system == null) return;
        new RuneAwakeningMenuGui(capi, system).TryOpen();
    }
}
