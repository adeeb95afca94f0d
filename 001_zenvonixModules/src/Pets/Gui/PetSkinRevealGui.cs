/*
 * Plays a two-stage reveal for a pet variant: a chest grows and bounces for ChestIntro seconds,
 * and then a horizontal reel of portraits eases to a stop with the rolled variant under the center
 * frame. The constructor builds a shuffled pool of the species' other variants and fixes the
 * landing tile and its pixel offset. OnRenderGUI advances the single elapsed clock, derives the
 * reel offset and plays tick sounds. Once spinning ends, it fades in the result and counts down to
 * an automatic close. DrawReel and DrawResultLabel only read this shared state and are redrawn
 * every frame. The variant is marked seen in PetRevealStore both when the reveal starts and when
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using ArcanumLib.Gui.Controls;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>
/// Показ открытия сундука-вариации: короткая анимация сундука, затем
/// лента портретов вариаций с замедлением (как кейс в CS2) до приземления на выпавшей.
/// </summary>
public class PetSkinRevealGui : ArcanumLib.Gui.Dialogs.ArcanumGuiDialog
{
    private const string LangPrefix = "zenvonix:";
    private const int DialogWidth = 560;
    private const int DialogHeight = 300;
    private const int StripHeight = 120;
    private const int StripCellWidth = 104;
    private const int PortraitR = 34;
    /// <summary>
    /// Timings are in seconds. The reel spins for SpinDuration after the chest intro, so the result
    /// lands at 0.55 + 4.2 = 4.75 s of elapsed time, and the dialog closes AutoCloseDelay later,
    /// about 9.25 s after opening.
    /// </summary>
    private const float SpinDuration = 4.2f;
    private const float AutoCloseDelay = 4.5f;
    private const float ChestIntro = 0.55f;

    private readonly string species;
    private readonly string resultSkin;
    private readonly string resultName;
    private readonly string[] pool;
    private readonly string[] poolNames;

    /// <summary>
    /// elapsed is the only clock, and SpinT, Spinning and Revealing are all derived from it.
    /// </summary>
    private float elapsed;
    /// <summary>
    /// resultReveal rises from 0 to 1 at 2.5 per second, so it is full after 0.4 s. It drives the
    /// label alpha and the portrait pulse.
    /// </summary>
    private float resultReveal;
    private float autoClose;
    private float soundTimer;
    /// <summary>
    /// Starts at 0, which is also the cell computed at offset 0, so the first tick plays when cell
    /// 1 reaches the center.
    /// </summary>
    private int lastTickCell;
    /// <summary>
    /// Makes the render loop call MarkSeen only once, on the first frame after spinning ends.
    /// </summary>
    private bool revealSent;

    // Текущее смещение ленты в пикселях; 0 = первый тайл в центре.
    private float reelOffset;
    /// <summary>
    /// The reel tile that holds the rolled variant; every other tile takes its skin from the pool.
    /// </summary>
    private readonly int resultReelIndex;
    private readonly float targetReelOffset;

    public PetSkinRevealGui(Vintagestory.API.Client.ICoreClientAPI capi, string species, string resultSkin)
        : base(capi)
    {
        this.species = species;
        this.resultSkin = resultSkin;
        resultName = Vintagestory.API.Config.Lang.Get(LangPrefix + "pet-variant-" + resultSkin);

        // If PetCatalog.Instance is null, the lifted comparison null > 0 is false. def then
        // becomes null, variants falls back to just the result, and the pool ends up empty.
        var def = zenvonix.Modules.Pets.Data.PetCatalog.Instance
            ?.SpeciesDefs(species).Count > 0
            ? zenvonix.Modules.Pets.Data.PetCatalog.Instance.SpeciesDefs(species)[0]
            : null;
        var variants = def?.Variants ?? new[] { resultSkin };

        // Пул вариаций: все кроме выпавшей, перемешанные случайным образом
        var rnd = new Random();
        var poolList = new List<string>();
        // Filtering out resultSkin keeps the rolled variant off every tile except resultReelIndex.
        foreach (var v in variants.Where(v => v != resultSkin)) poolList.Add(v);
        // Fisher–Yates shuffle: each index from the end swaps with a random j in the range [0, i].
        for (int i = poolList.Count - 1; i > 0; i--)
        {
            int j = rnd.Next(i + 1);
            (poolList[i], poolList[j]) = (poolList[j], poolList[i]);
        }
        pool = poolList.ToArray();
        // poolNames runs parallel to pool, so both are indexed by the same i % pool.Length.
        poolNames = new string[pool.Length];
        for (int i = 0; i < pool.Length; i++)
            poolNames[i] = Vintagestory.API.Config.Lang.Get(LangPrefix + "pet-variant-" + pool[i]);

        // Landing on tile 22 gives the reel 22 cells to travel. At GUI scale 1 the target is 104 *
        // 22 = 2288 px, which puts tile 22 exactly under the center frame.
        resultReelIndex = 22;
        targetReelOffset = (float)(Vintagestory.API.Client.GuiElement.scaled(StripCellWidth) * resultReelIndex);
    }

    public override string? ToggleKeyCombinationCode => null;
    public override double DrawOrder => 0.35;
    public override bool PrefersUngrabbedMouse => true;
    public override bool UnregisterOnClose => true;

    public override void OnGuiOpened() => Recompose();

    public override void OnGuiClosed()
    {
        // Marking here as well means that closing before the reveal still records the variant as
        // seen.
        PetRevealStore.MarkSeen(species, resultSkin);
        base.OnGuiClosed();
    }

    /// <summary>
    /// SpinT stays 0 through the chest intro and reaches 1 after SpinDuration. For example, elapsed
    /// 2.65 s gives (2.65 - 0.55) / 4.2 = 0.5. Spinning is therefore also true during the intro.
    /// </summary>
    private float SpinT => Math.Max(0f, elapsed - ChestIntro) / SpinDuration;
    private bool Spinning => SpinT < 1f;
    private bool Revealing => !Spinning;

    protected override void BuildComposer()
    {
        var dialogBounds = Vintagestory.API.Client.ElementStdBounds.AutosizedMainDialog
            .WithAlignment(Vintagestory.API.Client.EnumDialogArea.CenterMiddle);
        var bg = Vintagestory.API.Client.ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

        // The reel sits 58 px below the top and the result label sits 10 px under the reel. Both
        // are children of bg, so their positions are relative to the background.
        int curY = 58;
        var reelBounds = Vintagestory.API.Client.ElementBounds
            .Fixed(0, curY, DialogWidth, StripHeight);
        var resultBounds = Vintagestory.API.Client.ElementBounds
            .Fixed(0, curY + StripHeight + 10, DialogWidth, 44);
        bg.WithChildren(reelBounds, resultBounds);

        // The two custom draws are registered under the keys "reel" and "result", which
        // OnRenderGUI uses to request redraws.
        SingleComposer = capi.Gui
            .CreateCompo("zenvonix-petreveal", dialogBounds)
            .AddArcanumDialogBackground(bg, true, true)
            .AddDialogTitleBar(Vintagestory.API.Config.Lang.Get(LangPrefix + "pets-reveal-title"),
                OnTitleBarClose)
            .BeginChildElements(bg)
                .AddDynamicCustomDraw(reelBounds, DrawReel, "reel")
                .AddDynamicCustomDraw(resultBounds, DrawResultLabel, "result")
            .EndChildElements()
            .Compose();
    }

    private void OnTitleBarClose() => TryClose();

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        // No timing, sound or close logic runs while the dialog is not open.
        if (!IsOpened()) return;
        elapsed += deltaTime;

        if (Spinning)
        {
            // At t = 0.5, prog = 1 - 0.5³ = 0.875, so at scale 1 the reel is at 0.875 * 2288 ≈
            // 2002 px. At t = 1 it sits exactly on the target.
            float t = Math.Clamp(SpinT, 0f, 1f);
            // Ease-out: быстро вначале, плавное замедление к концу; никогда не обгоняет цель.
            float prog = 1f - (1f - t) * (1f - t) * (1f - t);
            reelOffset = prog * targetReelOffset;

            soundTimer += deltaTime;
            float step = (float)Vintagestory.API.Client.GuiElement.scaled(StripCellWidth);
            // Adding half a step rounds to the nearest cell, so the index changes as a tile
            // boundary crosses the center. At 2002 px this gives floor(2054 / 104) = 19.
            int cell = (int)Math.Floor((reelOffset + step / 2f) / step);
            // The 0.045 s floor caps ticks at roughly 22 per second while the reel is fast. A cell
            // passed inside that window gets no tick of its own.
            if (cell != lastTickCell && soundTimer >= 0.045f)
            {
                lastTickCell = cell;
                soundTimer = 0f;
                try
                {
                    capi.World.PlaySoundAt(new Vintagestory.API.Common.AssetLocation("game", "sounds/tick.ogg"),
                        capi.World.Player.Entity, capi.World.Player, false, 8f, 0.6f);
                }
                catch
                {
                    // Игнорируем, звук опционален.
                }
            }
        }
        else
        {
            resultReveal = Math.Min(1f, resultReveal + deltaTime * 2.5f);
            if (!revealSent)
            {
                revealSent = true;
                PetRevealStore.MarkSeen(species, resultSkin);
            }
            // autoClose only counts once spinning has ended.
            autoClose += deltaTime;
            if (autoClose >= AutoCloseDelay) TryClose();
        }

        // Both draws depend on elapsed time, so they are redrawn on every frame.
        SingleComposer?.GetCustomDraw("reel")?.Redraw();
        SingleComposer?.GetCustomDraw("result")?.Redraw();
    }

    /// <summary>
    /// The pool repeats every pool.Length tiles; with 3 pool variants, tiles 0, 3 and 6 share a
    /// skin. With an empty pool every tile shows the result.
    /// </summary>
    private string ReelSkin(int i)
    {
        if (i == resultReelIndex) return resultSkin;
        if (pool.Length == 0) return resultSkin;
        return pool[i % pool.Length];
    }

    private void DrawReel(Context ctx, ImageSurface s, Vintagestory.API.Client.ElementBounds b)
    {
        // image is the top margin of each tile, and tileH leaves 8 px at the top and bottom. inset
        // is the left x of the center frame.
        double w = b.OuterWidth, h = b.OuterHeight;
        double radius = GuiElement.scaled(8);
        double centerX = w / 2;
        double cellW = GuiElement.scaled(StripCellWidth);
        double image = GuiElement.scaled(8);
        double tileH = h - GuiElement.scaled(16);
        double inset = centerX - cellW / 2;

        ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, w, h, radius,
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceDeepest);
        ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, w - 1, h - 1, radius,
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.BorderSubtle.WithAlpha(0.8), GuiElement.scaled(1));

        // Сундук при открытии
        double t = Math.Clamp(elapsed / ChestIntro, 0f, 1f);
        // During the intro the chest scales from 0 to 46 px. bounce = 1 + sin(tπ) * 0.35 peaks at
        // 1.35 when t = 0.5, and the method returns before any reel tile is drawn.
        if (Spinning && t < 1)
        {
            double bounce = 1 + Math.Sin(t * Math.PI) * 0.35;
            PetIcons.DrawChest(ctx, centerX, h / 2, GuiElement.scaled(46) * t * bounce, false);
            return;
        }

        // Рамка центральной ячейки
        var accent = Revealing
            ? ArcanumLib.Gui.Theme.ArcanumGuiTheme.AccentBright
            : ArcanumLib.Gui.Theme.ArcanumGuiTheme.Accent;
        ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRect(ctx, inset, image, cellW, tileH,
            GuiElement.scaled(20), accent.WithAlpha(0.10f));
        ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, inset, image, cellW, tileH,
            GuiElement.scaled(20), accent.WithAlpha(0.95f), GuiElement.scaled(1.5f));

        // Только видимые тайлы
        int firstI = (int)Math.Floor(reelOffset / cellW) - 4;
        int lastI = firstI + (int)(w / cellW) + 8;

        for (int i = firstI; i <= lastI; i++)
        {
            if (i < 0) continue;
            // This places tile i so that when reelOffset = cellW * i, its left edge equals inset,
            // the center frame.
            double x = cellW * i - reelOffset + (centerX - cellW / 2);
            if (x + cellW < 0 || x > w) continue;
            // Before the reveal, the result tile is drawn like any other tile at 0.55 alpha.
            bool isResult = Revealing && i == resultReelIndex;
            double alpha = isResult ? 1.0 : 0.55;

            double pad = GuiElement.scaled(7);
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRect(ctx, x + pad, image + pad,
                cellW - pad * 2, tileH - pad * 2, GuiElement.scaled(4),
                ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceCard.WithAlpha(0.55 * alpha));

            double iconCenterX = x + cellW / 2;
            double iconCenterY = image + tileH / 2;
            if (isResult)
            {
                // The pulse grows to 1.18 at half reveal and returns to normal size when
                // resultReveal reaches 1.
                double pulse = 1 + Math.Sin(Math.Min(1f, resultReveal) * Math.PI) * 0.18;
                // If no portrait can be drawn, the first letter of the localized name is centered
                // using the text extents and bearings. An empty name gives "?".
                if (!PetIcons.TryDrawPortrait(ctx, species, resultSkin, iconCenterX, iconCenterY, GuiElement.scaled(PortraitR) * pulse, 1.0))
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(GuiElement.scaled(26));
                    ArcanumLib.Gui.Theme.ArcanumGuiTheme.AccentBright.Apply(ctx);
                    var ext = ctx.TextExtents(resultName.Length > 0 ? resultName[..1].ToUpperInvariant() : "?");
                    ctx.MoveTo(iconCenterX - ext.Width / 2 - ext.XBearing,
                        iconCenterY - ext.Height / 2 - ext.YBearing);
                    ctx.ShowText(resultName.Length > 0 ? resultName[..1].ToUpperInvariant() : "?");
                }
            }
            else
            {
                string s2 = ReelSkin(i);
                if (!PetIcons.TryDrawPortrait(ctx, species, s2, iconCenterX, iconCenterY, GuiElement.scaled(PortraitR), alpha))
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(GuiElement.scaled(22));
                    ArcanumLib.Gui.Theme.ArcanumGuiTheme.TextMuted.WithAlpha(alpha).Apply(ctx);
                    // This branch is reached only before the reveal, when the result tile is still
                    // drawn dimmed.
                    string label = i == resultReelIndex ? resultName
                        : (poolNames.Length > 0 ? poolNames[i % poolNames.Length] : "?");
                    string letter = label.Length > 0 ? label[..1].ToUpperInvariant() : "?";
                    var ext = ctx.TextExtents(letter);
                    ctx.MoveTo(iconCenterX - ext.Width / 2 - ext.XBearing,
                        iconCenterY - ext.Height / 2 - ext.YBearing);
                    ctx.ShowText(letter);
                }
            }
        }

        // Края с затуханием
        using (var gL = new LinearGradient(0, 0, GuiElement.scaled(60), 0))
        {
            gL.AddColorStop(0, new Color(ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceBase.R,
                ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceBase.G, ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceBase.B, 1));
            gL.AddColorStop(1, new Color(0, 0, 0, 0));
            ctx.SetSource(gL);
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.RoundedRectPath(ctx, 0, 0, GuiElement.scaled(80), h, radius);
            ctx.Fill();
        }
        using (var gR = new LinearGradient(w - GuiElement.scaled(60), 0, w, 0))
        {
            gR.AddColorStop(0, new Color(0, 0, 0, 0));
            gR.AddColorStop(1, new Color(ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceBase.R,
                ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceBase.G, ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceBase.B, 1));
            ctx.SetSource(gR);
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.RoundedRectPath(ctx,
                w - GuiElement.scaled(80), 0, GuiElement.scaled(80), h, radius);
            ctx.Fill();
        }

        // Two triangles at the top and bottom center point inward toward the landing frame.
        accent.WithAlpha(0.95f).Apply(ctx);
        double arrow = GuiElement.scaled(8);
        ctx.NewSubPath();
        ctx.MoveTo(centerX - arrow, 2); ctx.LineTo(centerX + arrow, 2); ctx.LineTo(centerX, 2 + arrow); ctx.ClosePath(); ctx.Fill();
        ctx.NewSubPath();
        ctx.MoveTo(centerX - arrow, h - 2); ctx.LineTo(centerX + arrow, h - 2); ctx.LineTo(centerX, h - 2 - arrow); ctx.ClosePath(); ctx.Fill();
    }

    private void DrawResultLabel(Context ctx, ImageSurface s, Vintagestory.API.Client.ElementBounds b)
    {
        // The label stays empty while spinning and then fades in with resultReveal.
        if (!Revealing) return;
        double a = Math.Min(1f, resultReveal);
        ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(GuiElement.scaled(20));
        ArcanumLib.Gui.Theme.ArcanumGuiTheme.AccentBright.WithAlpha(a).Apply(ctx);
        var ext = ctx.TextExtents(resultName);
        double centerX = b.OuterWidth / 2, centerY = b.OuterHeight / 2;
        ctx.MoveTo(centerX - ext.Width / 2 - ext.XBearing, centerY - ext.Height / 2 - ext.YBearing);
        ctx.ShowText(resultName);
    }
}
