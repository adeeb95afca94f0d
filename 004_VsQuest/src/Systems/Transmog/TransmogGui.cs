/*
 * Runs the client side of a transmog exchange as a three-slot dialog with source, target and
 * preview slots. A mouse click on the dialog recomputes the preview through TransmogService. Apply
 * checks the two inputs and starts a ten-second animation, which OnRenderGUI advances and the
 * custom draw paints. When the animation ends, an apply message goes to the server and the dialog
 * stays locked until CloseAfterSuccessfulApply or ResetAppliedState is called. The flags
 * _animating and _transmogApplied drive that lock, and the static ActiveGui lets
 * IsInteractionLocked and other static callers reach the open dialog.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Gui.Controls;

namespace VsQuest.Systems.Transmog
{
    public class TransmogGui : GuiDialog
    {
        /// <summary>
        /// The apply message and the close message both go out on this channel name. It is looked
        /// up again on every send.
        /// </summary>
        private const string NetworkChannel = "brinevan:transmog";
        private InventoryGeneric transmogInv;
        /// <summary>
        /// The constructor sets this and OnGuiClosed clears it. Only one dialog is tracked, so a
        /// newer dialog replaces the reference to an older one.
        /// </summary>
        internal static TransmogGui ActiveGui;
        /// <summary>
        /// Set once the apply message is sent, or when success arrives. While set, Apply, the close
        /// button and clicks on the slots are ignored. OnGuiClosed and ResetAppliedState clear it.
        /// </summary>
        private bool _transmogApplied;
        /// <summary>
        /// Only CloseSupersededByOpen sets this. It makes OnGuiClosed skip both the close message
        /// and CloseInventoryAndSync, and it is cleared at the end of OnGuiClosed.
        /// </summary>
        private bool _suppressServerCloseOnGuiClosed;

        private bool _animating;
        /// <summary>
        /// Counts seconds of animation, built up from the deltaTime of each frame. The apply
        /// message is sent once it reaches AnimationDuration.
        /// </summary>
        private float _animationTime = 0f;
        private const float AnimationDuration = 10.0f;
        /// <summary>
        /// These bounds are kept for two uses: placing the drawing in the custom draw and
        /// hit-testing slots in OnMouseDown.
        /// </summary>
        private ElementBounds _slot0Bounds;
        private ElementBounds _slot1Bounds;
        private ElementBounds _slot2Bounds;
        /// <summary>
        /// Each mark is stored here so TryPlaySoundAt plays it only once. OnApplyClicked clears the
        /// set at the start of each animation.
        /// </summary>
        private HashSet<float> _playedSoundMarks = new HashSet<float>();
        /// <summary>
        /// The sounds are loaded with DisposeOnFinish false, so they stay in this list until
        /// StopAllSounds stops and disposes them.
        /// </summary>
        private List<ILoadedSound> _activeSounds = new List<ILoadedSound>();

        /// <summary>
        /// Null means no key combination opens this dialog. It opens only from code.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        /// <summary>
        /// A given server inventory is used as it is. Otherwise a local three-slot inventory is
        /// built whose factory makes slot 0 a source slot, slot 1 a target slot and every other
        /// index a preview slot. ActiveGui is set before the dialog is composed.
        /// </summary>
        public TransmogGui(ICoreClientAPI capi, InventoryGeneric serverInv, string inventoryId = null) : base(capi)
        {
            ActiveGui = this;
            if (serverInv != null)
            {
                transmogInv = serverInv;
            }
            else
            {
                // If no id is passed, the id comes from the player, so a player UID "abc" gives
                // "transmog-abc".
                string invId = inventoryId ?? "transmog-" + capi.World.Player.PlayerUID;
                transmogInv = new InventoryGeneric(3, invId, capi, (id, inv) =>
                {
                    switch (id)
                    {
                        case 0: return new TransmogSourceSlot(inv);
                        case 1: return new TransmogTargetSlot(inv);
                        default: return new TransmogPreviewSlot(inv);
                    }
                });
            }

            ComposeDialog();
        }

        public TransmogGui(ICoreClientAPI capi) : this(capi, null, null) { }

        internal string InventoryId => transmogInv?.InventoryID;

        /// <summary>
        /// Returns true only when the active dialog's inventory id equals a non-empty id and that
        /// dialog is animating or waiting on the server. With no active dialog, or a null or empty
        /// id, it returns false.
        /// </summary>
        internal static bool IsInteractionLocked(string inventoryId)
        {
            TransmogGui gui = ActiveGui;
            return gui != null
                && !string.IsNullOrEmpty(inventoryId)
                && gui.InventoryId == inventoryId
                && (gui._animating || gui._transmogApplied);
        }

        /// <summary>
        /// Both flags are cleared first because TryClose refuses while _animating is set. The
        /// suppress flag then keeps OnGuiClosed from sending a close message or syncing the
        /// inventory closed, because a replacement dialog is taking over.
        /// </summary>
        internal void CloseSupersededByOpen(string replacementInventoryId)
        {
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client closing superseded GUI for inventory {0}; replacement inventory {1}; opened={2}",
                InventoryId, replacementInventoryId, IsOpened());
            _suppressServerCloseOnGuiClosed = true;
            _animating = false;
            _transmogApplied = false;
            TryClose();
        }

        public void ComposeDialog()
        {
            // Worked layout with slot size 80: previewY is 92+80+48+8 = 228, the dialog height is
            // 228+44+48 = 320, and the width is 480+96 = 576.
            double ss = 80;
            double composerWidth = 480;
            double dialogWidth = composerWidth + 96.0;
            double rowY = 92;
            double previewY = rowY + ss + 48 + 8;
            double dialogHeight = previewY + 44 + 48;

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds composerBounds = ElementBounds
                .Fixed(0, 0, dialogWidth, dialogHeight)
                .WithParent(dialogBounds);

            double inset = 48.0;
            // The X positions run 48, 152, 248, 352 and 448. Item slots sit at 48, 248 and 448,
            // which leaves 72-wide gaps at 152 and 352 for the "+" and "=" symbols and a 48 inset
            // on the right (448+80 = 528).
            double slot0X = inset;
            double slot1X = inset + ss + 24.0;
            double slot2X = slot1X + 72.0 + 24.0;
            double slot3X = slot2X + ss + 24.0;
            double slot4X = slot3X + 72.0 + 24.0;
            _slot0Bounds = ElementBounds.Fixed(slot0X, rowY, ss, ss).WithParent(composerBounds);
            _slot1Bounds = ElementBounds.Fixed(slot2X, rowY, ss, ss).WithParent(composerBounds);
            _slot2Bounds = ElementBounds.Fixed(slot4X, rowY, ss, ss).WithParent(composerBounds);

            double btnW = 200.0;
            double btnH = 44.0;
            // The button is centred horizontally: (576-200)/2 = 188, on the row at y = 228.
            ElementBounds applyBounds = ElementBounds
                .Fixed((dialogWidth - btnW) / 2.0, previewY, btnW, btnH)
                .WithParent(composerBounds);

            // The custom draw fills the whole composer. DrawFlowAnimation therefore subtracts this
            // bounds' render position to place shapes relative to each slot.
            ElementBounds customDrawBounds = ElementBounds.Fill.WithParent(composerBounds);

            // The element keys "sourceSlot", "targetSlot", "previewSlot" and "flowAnim" are looked
            // up again by name in OnRenderGUI and OnGuiClosed. Renaming one breaks those lookups.
            SingleComposer = capi.Gui.CreateCompo("TransmogGui", dialogBounds)
                .AddArcanumDialogBackground(composerBounds, false, true)
                .AddDialogTitleBar(Lang.Get("brinevan:transmog-title"), OnCloseClicked)
                .BeginChildElements(composerBounds)
                .AddItemSlot(transmogInv, transmogInv[0], _slot0Bounds, "sourceSlot")
                .AddItemSlot(transmogInv, transmogInv[1], _slot1Bounds, "targetSlot")
                .AddItemSlot(transmogInv, transmogInv[2], _slot2Bounds, "previewSlot")
                .AddDynamicCustomDraw(customDrawBounds, OnDrawFlowAnimation, "flowAnim")
                .AddArcanumButton(Lang.Get("brinevan:transmog-apply"), OnApplyClicked, applyBounds, ArcanumButtonStyle.Primary, "applyBtn")
                .EndChildElements()
                .Compose();
        }

        /// <summary>
        /// Holds the time of the last redraw of the flow drawing. It limits idle redraws to one
        /// every 400 ms.
        /// </summary>
        private long _lastFlowRedrawMs;

        /// <summary>
        /// When the animation reaches its duration, _animating is cleared before SendApplyPacket
        /// runs, so TryClose stops refusing. SendApplyPacket then sets _transmogApplied to keep the
        /// slots locked. Zeroing _lastFlowRedrawMs forces an immediate redraw that drops the
        /// animation layers.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);

            if (_animating)
            {
                _animationTime += deltaTime;
                if (_animationTime >= AnimationDuration)
                {
                    _animating = false;
                    _lastFlowRedrawMs = 0L;
                    StopAllSounds();
                    SendApplyPacket();
                }
                else
                {
                    PlayAnimationSounds(_animationTime);
                }
            }

            long nowMs = capi.World.ElapsedMilliseconds;
            // Redraws every frame while animating. Otherwise it redraws only once more than 400 ms
            // have passed since the last redraw.
            if (_animating || (nowMs - _lastFlowRedrawMs) > 400L)
            {
                _lastFlowRedrawMs = nowMs;
                SingleComposer?.GetCustomDraw("flowAnim")?.Redraw();
            }
        }

        private void PlayAnimationSounds(float time)
        {
        }

        /// <summary>
        /// Plays only within the window [mark, mark+0.25) seconds. For mark 2.0, the first frame
        /// between 2.0 and 2.25 s plays the sound and the set blocks any repeat. A frame gap longer
        /// than 0.25 s past the mark skips it.
        /// </summary>
        private void TryPlaySoundAt(float time, float mark, string path, float pitch)
        {
            if (time < mark || time >= mark + 0.25f) return;
            if (_playedSoundMarks.Contains(mark)) return;
            _playedSoundMarks.Add(mark);

            try
            {
                // The sound is placed at the player's current position with a range of 16. A
                // failure is only logged, so the dialog keeps running.
                ILoadedSound sound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation(path),
                    Pitch = pitch,
                    Range = 16f,
                    DisposeOnFinish = false
                });

                if (sound != null)
                {
                    EntityPlayer p = capi.World.Player.Entity;
                    sound.SetPosition((float)p.Pos.X, (float)p.Pos.InternalY, (float)p.Pos.Z);
                    sound.Start();
                    _activeSounds.Add(sound);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[TransmogGui] non-critical GUI operation failed: {0}", ex);
            }
        }

        /// <summary>
        /// Each sound is stopped and disposed inside its own try block, so one failure does not
        /// leave the others playing. Sounds already disposed are skipped, and the list is emptied
        /// afterwards.
        /// </summary>
        private void StopAllSounds()
        {
            foreach (ILoadedSound s in _activeSounds)
            {
                try
                {
                    if (s != null && !s.IsDisposed)
                    {
                        s.Stop();
                        s.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[TransmogGui] non-critical GUI operation failed: {0}", ex);
                }
            }
            _activeSounds.Clear();
        }

        /// <summary>
        /// Clearing both flags unlocks the slots, the Apply button and the close button so the
        /// player can try again.
        /// </summary>
        internal void ResetAppliedState()
        {
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client reset apply state for inventory {0}", InventoryId);
            _transmogApplied = false;
            _animating = false;
        }

        /// <summary>
        /// A success for a different, non-empty inventory id is ignored. A null or empty id is
        /// accepted as belonging to this dialog.
        /// </summary>
        internal void CloseAfterSuccessfulApply(string inventoryId)
        {
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client success received for inventory {0}; active inventory {1}; opened={2}",
                inventoryId, InventoryId, IsOpened());

            if (!string.IsNullOrEmpty(inventoryId) && inventoryId != InventoryId)
            {
                QuestLog.Warning("system/errors",
                    "[Transmog] Ignoring success for inventory {0}; active GUI is {1}",
                    inventoryId, InventoryId);
                return;
            }

            // _animating is cleared so TryClose does not refuse. _transmogApplied is set so that
            // OnGuiClosed sends no close message.
            _animating = false;
            _transmogApplied = true;
            bool closed = TryClose();
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client TryClose after success returned {0} for inventory {1}",
                closed, InventoryId);
        }

        /// <summary>
        /// Draws a medallion whose radius is half the smaller side minus 2 scaled pixels. A 72×64
        /// box gives a radius of 30 scaled pixels. The text is centred by subtracting half its
        /// extent and its bearing, so glyphs with offset origins still sit in the middle.
        /// </summary>
        private void DrawSymbolAt(Cairo.Context ctx, double x, double y, double w, double h, string symbol)
        {
            double cx = x + w / 2.0;
            double cy = y + h / 2.0;
            double r = Math.Min(w, h) / 2.0 - GuiElement.scaled(2);

            // Frosted-glass medallion for the operator
            ArcanumGuiTheme.FillCircle(ctx, cx, cy, r,
                ArcanumGuiTheme.SurfaceElevated.WithAlpha(0.55));
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, r,
                ArcanumGuiTheme.BorderSilver.WithAlpha(0.30), GuiElement.scaled(1));

            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.90);
            ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(32));
            Cairo.TextExtents te = ctx.TextExtents(symbol);
            ctx.MoveTo(cx - te.Width / 2.0 - te.XBearing,
                cy - te.Height / 2.0 - te.YBearing);
            ctx.ShowText(symbol);
        }

        private void DrawSymbol(Cairo.Context ctx, ElementBounds b, string symbol)
        {
            // Draws into a box at the local origin with the bounds' outer size.
            DrawSymbolAt(ctx, 0, 0, b.OuterWidth, b.OuterHeight, symbol);
        }

        /// <summary>
        /// Only builds the path; callers fill or stroke it. w and h are full widths, and the
        /// vertices are top, right, bottom and left around the centre.
        /// </summary>
        private static void DiamondPath(Cairo.Context ctx, double cx, double cy, double w, double h)
        {
            ctx.MoveTo(cx, cy - h / 2);
            ctx.LineTo(cx + w / 2, cy);
            ctx.LineTo(cx, cy + h / 2);
            ctx.LineTo(cx - w / 2, cy);
            ctx.ClosePath();
        }

        private static void FillDiamond(Cairo.Context ctx, double cx, double cy, double w, double h, RGBA color)
        {
            color.Apply(ctx);
            DiamondPath(ctx, cx, cy, w, h);
            ctx.Fill();
        }

        private static void StrokeDiamond(Cairo.Context ctx, double cx, double cy, double w, double h, RGBA color, double lineWidth)
        {
            color.Apply(ctx);
            ctx.LineWidth = lineWidth;
            DiamondPath(ctx, cx, cy, w, h);
            ctx.Stroke();
        }

        private void DrawDecorationsAroundSlot(Cairo.Context ctx, ElementBounds b, ElementBounds slotB)
        {
            // Offsets are taken relative to the custom-draw bounds b, because the context's origin
            // is b. Here slotSize is 48 scaled, so w = h = 46 scaled.
            double relX = (double)slotB.renderX - b.renderX;
            double relY = (double)slotB.renderY - b.renderY;
            double slotSize = GuiElement.scaled(48);
            double stackSize = slotSize * 2.0;

            double cx = relX + slotSize / 2.0;
            double cy = relY + slotSize / 2.0;

            double w = stackSize / 2.0 - GuiElement.scaled(2);
            double h = stackSize / 2.0 - GuiElement.scaled(2);

            // The glow is a diamond 2.6w wide (about 119.6 scaled) that fades from alpha 0.22 to 0
            // at radius 1.3w. The outline diamond is 2w wide, so the four dots at cx±w and cy±h
            // sit on its vertices.
            using (Cairo.RadialGradient g = new Cairo.RadialGradient(cx, cy, 0, cx, cy, Math.Max(w, h) * 1.3))
            {
                g.AddColorStop(0, new Cairo.Color(ArcanumGuiTheme.Accent.R, ArcanumGuiTheme.Accent.G, ArcanumGuiTheme.Accent.B, 0.22));
                g.AddColorStop(1, new Cairo.Color(ArcanumGuiTheme.Accent.R, ArcanumGuiTheme.Accent.G, ArcanumGuiTheme.Accent.B, 0.0));
                ctx.SetSource(g);
                DiamondPath(ctx, cx, cy, w * 2.6, h * 2.6);
                ctx.Fill();

                StrokeDiamond(ctx, cx, cy, w * 2.0, h * 2.0, ArcanumGuiTheme.Accent.WithAlpha(0.55), GuiElement.scaled(1.8));
                double ptSize = GuiElement.scaled(3);
                ArcanumGuiTheme.FillCircle(ctx, cx, cy - h, ptSize, ArcanumGuiTheme.Accent);
                ArcanumGuiTheme.FillCircle(ctx, cx + w, cy, ptSize, ArcanumGuiTheme.Accent);
                ArcanumGuiTheme.FillCircle(ctx, cx, cy + h, ptSize, ArcanumGuiTheme.Accent);
                ArcanumGuiTheme.FillCircle(ctx, cx - w, cy, ptSize, ArcanumGuiTheme.Accent);
            }
        }

        /// <summary>
        /// The slot decorations and operator symbols are drawn on every redraw. The phase layers
        /// below are drawn only while _animating is set.
        /// </summary>
        private void DrawFlowAnimation(Cairo.Context ctx, ElementBounds b)
        {
            double slotSize = GuiElement.scaled(48);
            double stackSize = slotSize * 2.0;

            // Slot decorations are always visible so the dialog looks alive.
            DrawDecorationsAroundSlot(ctx, b, _slot0Bounds);
            DrawDecorationsAroundSlot(ctx, b, _slot1Bounds);
            DrawDecorationsAroundSlot(ctx, b, _slot2Bounds);

            // Operator symbols: "+" between source and target, "=" between target and preview.
            double symSize = GuiElement.scaled(64);
            double symBoxW = GuiElement.scaled(72);
            double symW = GuiElement.scaled(36);
            // Each symbol box starts slotSize+symW (48+36 scaled) past the left edge of its slot.
            // Its y offset (48-64)/2 = -8 scaled centres the 64-high box on the 48-high slot area.
            double plus1X = (double)_slot0Bounds.renderX - b.renderX + slotSize + symW;
            double plus1Y = (double)_slot0Bounds.renderY - b.renderY + (slotSize - symSize) / 2.0;
            double eq1X = (double)_slot1Bounds.renderX - b.renderX + slotSize + symW;
            double eq1Y = (double)_slot1Bounds.renderY - b.renderY + (slotSize - symSize) / 2.0;
            DrawSymbolAt(ctx, plus1X, plus1Y, symBoxW, symSize, "+");
            DrawSymbolAt(ctx, eq1X, eq1Y, symBoxW, symSize, "=");

            if (!_animating) return;

            float t = _animationTime / AnimationDuration;     // 0..1
            double time = _animationTime;

            // Slot centers (relative to b)
            double srcX = (double)_slot0Bounds.renderX - b.renderX + slotSize / 2.0;
            double srcY = (double)_slot0Bounds.renderY - b.renderY + slotSize / 2.0;
            double tgtX = (double)_slot1Bounds.renderX - b.renderX + slotSize / 2.0;
            double tgtY = (double)_slot1Bounds.renderY - b.renderY + slotSize / 2.0;
            double preX = (double)_slot2Bounds.renderX - b.renderX + slotSize / 2.0;
            double preY = (double)_slot2Bounds.renderY - b.renderY + slotSize / 2.0;

            // Palette: gold -> pale, warm-white
            RGBA gold = ArcanumGuiTheme.AccentBright;
            RGBA pale = new RGBA(1.0, 0.97, 0.88, 1.0);
            RGBA bright = gold.Lerp(pale, 0.6);

            // Phase curves
            float offerIn = Smooth(Clamp01(t / 0.18f));
            float bindOut = Smooth(Clamp01((t - 0.12f) / 0.18f)) *
                            (1f - Smooth(Clamp01((t - 0.80f) / 0.12f)));
            float weaveT = Smooth(Clamp01((t - 0.25f) / 0.55f));
            float revealT = Smooth(Clamp01((t - 0.80f) / 0.12f));
            float flashK = Clamp01((t - 0.90f) / 0.10f);
            float endFade = 1f - Smooth(Clamp01((t - 0.97f) / 0.03f));

            // Rune/diamond doors in both input slots
            for (int side = 0; side < 2; side++)
            {
                double sX = side == 0 ? srcX : tgtX;
                double sY = side == 0 ? srcY : tgtY;
                // openK ramps over t 0.20–0.80. As it grows, the ring alpha falls to 30% and the
                // dark door diamond shrinks to 82% of stackSize while reaching alpha 0.6.
                float openK = Smooth(Clamp01((t - 0.20f) / 0.6f));

                double ringR = stackSize * 0.62 * (1.0 + 0.04 * Math.Sin(time * 6.0 + side));
                float ringAlpha = offerIn * (1f - openK * 0.7f) * endFade;

                // The two rings of a side rotate in opposite directions, and each direction flips
                // between the source side and the target side.
                RuneRing(ctx, sX, sY, ringR, 12, time * 0.9 * (side == 0 ? 1 : -1), gold.WithAlpha(0.75 * ringAlpha), GuiElement.scaled(1.3));
                RuneRing(ctx, sX, sY, ringR * 0.78, 8, time * (side == 0 ? -1.4 : 1.4), gold.WithAlpha(0.45 * ringAlpha), GuiElement.scaled(1.0));

                float doorAlpha = openK * 0.6f * endFade;
                FillDiamond(ctx, sX, sY, stackSize * (1.0 - 0.18 * openK), stackSize * (1.0 - 0.18 * openK),
                    ArcanumGuiTheme.SurfaceDeepest.WithAlpha(doorAlpha));
            }

            if (bindOut > 0.01f)
            {
                for (int tIdx = 0; tIdx < 2; tIdx++)
                {
                    double startX = tIdx == 0 ? srcX : tgtX;
                    double startY = tIdx == 0 ? srcY : tgtY;
                    // The quadratic control point sits midway to the preview, pushed up for the
                    // source thread and down for the target thread, with a slow sine breathing of
                    // ±15%.
                    double cpX = (startX + preX) / 2.0;
                    double cpY = (startY + preY) / 2.0 + (tIdx == 0 ? -1 : 1) * GuiElement.scaled(46) * (1.0 + 0.15 * Math.Sin(time * 3.0));

                    ctx.LineWidth = GuiElement.scaled(1.2);
                    gold.WithAlpha(0.18 * bindOut * endFade).Apply(ctx);
                    ctx.MoveTo(startX, startY);
                    // The visible line is a cubic whose handles sit 90% of the way toward the
                    // control point. The motes follow the exact quadratic through BezierPoint3, so
                    // they run close to the line without having to sit exactly on it.
                    ctx.CurveTo(startX + (cpX - startX) * 0.9, startY + (cpY - startY) * 0.9,
                        preX - (preX - cpX) * 0.9, preY - (preY - cpY) * 0.9,
                        preX, preY);
                    ctx.Stroke();

                    for (int m = 0; m < 16; m++)
                    {
                        // Each of the 16 motes advances along the curve with a phase wrapped into
                        // [0,1). Each trail point steps 0.018 back, and the step wraps past 0 to
                        // stay in range.
                        double phase = (m / 16.0 + time * 0.42 + tIdx * 0.31) % 1.0;
                        for (int trail = 0; trail < 5; trail++)
                        {
                            double u = phase - trail * 0.018;
                            if (u < 0) u += 1.0;
                            BezierPoint3(startX, startY, cpX, cpY, preX, preY, u, out double rbx, out double rby);
                            double wob = Math.Sin(u * 18.0 + m * 1.7 + time * 4.0) * GuiElement.scaled(5) * Math.Sin(u * Math.PI);
                            // A second point at u+0.01 gives the direction of travel. The wobble
                            // is applied along its perpendicular, and the 1e-4 floor on the length
                            // prevents a division by zero.
                            BezierPoint3(startX, startY, cpX, cpY, preX, preY, Math.Min(1.0, u + 0.01), out double tx, out double ty);
                            double dx = tx - rbx, dy = ty - rby;
                            double len = Math.Max(1e-4, Math.Sqrt(dx*dx + dy*dy));
                            rbx += -dy / len * wob;
                            rby += dx / len * wob;

                            // Sin(u·π) brings both the fade and the wobble to zero at the two ends
                            // of the curve. Later trail points fade further, by 1 - trail/5.
                            double trailFade = Math.Sin(u * Math.PI) * (1.0 - trail / 5.0);
                            // The head uses size 3.0 and trail points 1 to 4 use 1.9, 1.6, 1.3 and
                            // 1.0 scaled. The 0.6 floor keeps the core dot visible.
                            double ms = GuiElement.scaled(trail == 0 ? 3.0 : 2.2 - trail * 0.3);
                            RGBA trailColor = trail == 0 ? bright : gold;

                            ArcanumGuiTheme.FillCircle(ctx, rbx, rby, ms * 2.2, trailColor.WithAlpha(0.12 * trailFade * bindOut * endFade));
                            ArcanumGuiTheme.FillCircle(ctx, rbx, rby, Math.Max(0.6, ms), trailColor.WithAlpha(0.9 * trailFade * bindOut * endFade));
                        }
                    }
                }
            }

            if (weaveT > 0.01f)
            {
                // The held glow reaches full strength with weaveT and dims to 65% as the reveal
                // completes.
                float heldA = weaveT * (1f - revealT * 0.35f) * endFade;
                double holdR = stackSize * 0.75 * (1.0 + 0.9 * revealT * 0.0);
                // The pulse stays within ±5% of the radius, and its angular frequency rises from 5
                // to 15 as revealT goes from 0 to 1.
                double pulse = 1.0 + 0.05 * Math.Sin(time * (5.0 + 10.0 * revealT));

                using (Cairo.RadialGradient halo = new Cairo.RadialGradient(preX, preY, 0, preX, preY, holdR * 2.1))
                {
                    halo.AddColorStop(0, new Cairo.Color(gold.R, gold.G, gold.B, 0.38 * heldA));
                    halo.AddColorStop(0.6, new Cairo.Color(gold.R, gold.G, gold.B, 0.12 * heldA));
                    halo.AddColorStop(1, new Cairo.Color(gold.R, gold.G, gold.B, 0.0));
                    ctx.SetSource(halo);
                    ctx.Arc(preX, preY, holdR * 2.1, 0, 2 * Math.PI);
                    ctx.Fill();
                }

                // The ring radius contracts from 1.25 to 1.0 times holdR·pulse as the weave
                // completes.
                double diamondR = holdR * pulse * (1.25 - 0.25 * weaveT);
                RuneRing(ctx, preX, preY, diamondR, 16, time * 1.1, gold.WithAlpha(0.85 * heldA), GuiElement.scaled(1.6));
                RuneRing(ctx, preX, preY, diamondR * 0.74, 10, -time * 1.7, bright.WithAlpha(0.65 * heldA), GuiElement.scaled(1.2));
                RuneRing(ctx, preX, preY, diamondR * 1.22, 24, time * 0.5, gold.WithAlpha(0.35 * heldA), GuiElement.scaled(1.0));
                Star(ctx, preX, preY, diamondR * 0.95, diamondR * 0.42, 8, time * 0.6, bright.WithAlpha(0.45 * heldA), GuiElement.scaled(1.3));

                for (int m = 0; m < 14; m++)
                {
                    // Successive motes are spread 2.399 rad apart in angle. Their radius is 0.55
                    // to 1.15 times diamondR, chosen by Hash. Each mote rises up to 34 scaled
                    // pixels over its phase while fading in and out.
                    double phase = (m * 0.173 + time * 0.28) % 1.0;
                    double a = m * 2.399 + time * 0.4;
                    double rr = diamondR * (0.55 + 0.6 * Hash(m));
                    double mx = preX + Math.Cos(a) * rr;
                    double my = preY + Math.Sin(a) * rr * 0.8 - phase * GuiElement.scaled(34);
                    double fade = Math.Sin(phase * Math.PI) * heldA;
                    ArcanumGuiTheme.FillCircle(ctx, mx, my, GuiElement.scaled(1.8), bright.WithAlpha(0.8 * fade));
                }
            }

            if (flashK > 0f)
            {
                // The square root makes the burst grow fast at first: at flashK = 0.25 it already
                // reaches half of burstBase. rayA fades the rays and rings out linearly over the
                // same span.
                double burstBase = stackSize * 2.6;
                double burstR = Math.Sqrt(flashK) * burstBase;
                float rayA = 1f - flashK;

                for (int r = 0; r < 12; r++)
                {
                    // The 12 rays sit 30° apart. Each starts a quarter of stackSize out from the
                    // centre and runs to 60–100% of burstR, with the length fixed per ray by
                    // Hash(r+40).
                    double ang = r * Math.PI / 6.0 + time * 0.4;
                    double len = burstR * (0.6 + 0.4 * Hash(r + 40));
                    ctx.LineWidth = GuiElement.scaled(2.2);
                    ctx.LineCap = Cairo.LineCap.Round;
                    using (Cairo.LinearGradient lg = new Cairo.LinearGradient(preX, preY, preX + Math.Cos(ang) * len, preY + Math.Sin(ang) * len))
                    {
                        lg.AddColorStop(0, new Cairo.Color(pale.R, pale.G, pale.B, 0.85 * rayA));
                        lg.AddColorStop(1, new Cairo.Color(gold.R, gold.G, gold.B, 0.0));
                        ctx.SetSource(lg);
                        ctx.MoveTo(preX + Math.Cos(ang) * stackSize * 0.25, preY + Math.Sin(ang) * stackSize * 0.25);
                        ctx.LineTo(preX + Math.Cos(ang) * len, preY + Math.Sin(ang) * len);
                        ctx.Stroke();
                    }
                }
                ArcanumGuiTheme.StrokeCircle(ctx, preX, preY, burstR, bright.WithAlpha(0.8 * rayA), GuiElement.scaled(3) * rayA + 1);
                ArcanumGuiTheme.StrokeCircle(ctx, preX, preY, burstR * 0.72, gold.WithAlpha(0.5 * rayA), GuiElement.scaled(1.5));

                // The blaze peaks when flashK·1.6 = 0.5, that is at flashK = 0.3125. Because
                // Clamp01 stops the sine at π, it is zero from flashK = 0.625 onward, and the draw
                // is skipped.
                float burstBlaze = (float)Math.Sin(Clamp01(flashK * 1.6f) * Math.PI) * 0.75f * endFade;
                if (burstBlaze > 0f)
                {
                    using (Cairo.RadialGradient blaze = new Cairo.RadialGradient(preX, preY, 0, preX, preY, stackSize * 1.4))
                    {
                        blaze.AddColorStop(0, new Cairo.Color(pale.R, pale.G, pale.B, burstBlaze));
                        blaze.AddColorStop(1, new Cairo.Color(gold.R, gold.G, gold.B, 0.0));
                        ctx.SetSource(blaze);
                        ctx.Arc(preX, preY, stackSize * 1.4, 0, 2 * Math.PI);
                        ctx.Fill();
                    }
                }
            }
        }

        // Mini helpers
        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        /// <summary>
        /// Smoothstep 3v²-2v³, with a flat slope at 0 and 1. For example, Smooth(0.5) = 0.5 and
        /// Smooth(0.25) = 0.15625.
        /// </summary>
        private static float Smooth(float v) { return v * v * (3f - 2f * v); }
        /// <summary>
        /// Returns the fractional part, which lies in [0,1). It depends only on i, so each mote or
        /// ray keeps the same offset from frame to frame.
        /// </summary>
        private static double Hash(int i)
        {
            double v = Math.Sin(i * 127.1 + 311.7) * 43758.5453;
            return v - Math.Floor(v);
        }
        /// <summary>
        /// Quadratic Bézier at parameter u, with (cx, cy) as the single control point: u = 0 gives
        /// the start and u = 1 gives the end.
        /// </summary>
        private static void BezierPoint3(double x0, double y0, double cx, double cy, double x1, double y1, double u, out double x, out double y)
        {
            double c = 1.0 - u;
            x = c * c * x0 + 2.0 * c * u * cx + u * u * x1;
            y = c * c * y0 + 2.0 * c * u * cy + u * u * y1;
        }
        /// <summary>
        /// With 12 ticks the step is 30°. Each arc starts 3.6° into its step and runs to 18.6°, or
        /// to 28.5° on every third tick, where a radial mark spanning r±2.5·lw is also drawn.
        /// NewPath before each stroke keeps the arcs from joining.
        /// </summary>
        private static void RuneRing(Cairo.Context ctx, double cx, double cy, double r, int ticks, double rot, RGBA color, double lw)
        {
            color.Apply(ctx);
            ctx.LineWidth = lw;
            ctx.LineCap = Cairo.LineCap.Round;
            double step = Math.PI * 2.0 / ticks;
            for (int i = 0; i < ticks; i++)
            {
                double a0 = rot + i * step + step * 0.12;
                double a1 = rot + i * step + step * (i % 3 == 0 ? 0.95 : 0.62);
                ctx.NewPath();
                ctx.Arc(cx, cy, r, a0, a1);
                ctx.Stroke();
                if (i % 3 == 0)
                {
                    double a = rot + i * step;
                    ctx.NewPath();
                    ctx.MoveTo(cx + Math.Cos(a) * (r - lw * 2.5), cy + Math.Sin(a) * (r - lw * 2.5));
                    ctx.LineTo(cx + Math.Cos(a) * (r + lw * 2.5), cy + Math.Sin(a) * (r + lw * 2.5));
                    ctx.Stroke();
                }
            }
        }
        /// <summary>
        /// Builds 2·points vertices that alternate between the outer and inner radius, spaced
        /// π/points apart. Eight points give 16 vertices every 22.5°.
        /// </summary>
        private static void Star(Cairo.Context ctx, double cx, double cy, double outer, double inner, int points, double rot, RGBA color, double lw)
        {
            color.Apply(ctx);
            ctx.LineWidth = lw;
            ctx.LineJoin = Cairo.LineJoin.Round;
            ctx.NewPath();
            for (int i = 0; i < points * 2; i++)
            {
                double a = rot + i * Math.PI / points;
                double rr = (i % 2 == 0) ? outer : inner;
                double px = cx + Math.Cos(a) * rr;
                double py = cy + Math.Sin(a) * rr;
                if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
            }
            ctx.ClosePath();
            ctx.Stroke();
        }

        internal void RefreshPreview()
        {
            // Skipped while animating, so the preview shown during the animation is not replaced.
            if (_animating) return;

            ItemStack sourceStack = transmogInv[0].Itemstack;
            ItemStack targetStack = transmogInv[1].Itemstack;
            ItemSlot previewSlot = transmogInv[2];

            // Every failed check clears the preview slot and marks it dirty, so an old preview
            // never stays after the inputs change.
            if (sourceStack == null || targetStack == null)
            {
                previewSlot.Itemstack = null;
                previewSlot.MarkDirty();
                return;
            }

            string slotType = TransmogService.GetSlotType(sourceStack);
            if (!TransmogService.CanBeTransmogSource(sourceStack) || string.IsNullOrWhiteSpace(slotType) || !TransmogService.CanBeTransmogTarget(targetStack, slotType))
            {
                previewSlot.Itemstack = null;
                previewSlot.MarkDirty();
                return;
            }

            // The stack is built locally from the two inputs. If resolving it through the client
            // API gives null, the unresolved stack is shown as the preview.
            ItemStack local = TransmogService.CreateTransmoggedStack(sourceStack, targetStack, null);
            if (local == null)
            {
                previewSlot.Itemstack = null;
                previewSlot.MarkDirty();
                return;
            }

            ItemStack preview = TransmogService.ResolveTransmogStack(capi, local) ?? local;
            previewSlot.Itemstack = preview;
            previewSlot.MarkDirty();
        }

        private bool OnApplyClicked()
        {
            // Always returns true, so the click counts as handled even when it is ignored or
            // refused.
            if (_animating || _transmogApplied) return true;

            ItemStack sourceStack = transmogInv[0]?.Itemstack;
            ItemStack targetStack = transmogInv[1]?.Itemstack;

            // The checks run in order: a missing input, then an invalid source, then a source with
            // no slot type or a target that does not match it. Each failure shows its own in-game
            // error.
            if (sourceStack == null || targetStack == null)
            {
                capi.TriggerIngameError(this, "transmogmissing", Lang.Get("brinevan:transmog-error-missing"));
                return true;
            }

            if (!TransmogService.CanBeTransmogSource(sourceStack))
            {
                capi.TriggerIngameError(this, "transmoginvalidsource", Lang.Get("brinevan:transmog-error-invalidsource"));
                return true;
            }

            string slotType = TransmogService.GetSlotType(sourceStack);
            if (string.IsNullOrWhiteSpace(slotType) || !TransmogService.CanBeTransmogTarget(targetStack, slotType))
            {
                capi.TriggerIngameError(this, "transmogincompatible", Lang.Get("brinevan:transmog-error-incompatible"));
                return true;
            }

            // No message goes out here. This only starts the animation, and OnRenderGUI sends the
            // apply message once AnimationDuration has passed.
            _animating = true;
            _animationTime = 0f;
            _playedSoundMarks.Clear();
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client animation started for inventory {0}", InventoryId);

            try
            {
                ILoadedSound trailSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation("brinevan", "sounds/transmog-ritual"),
                    Pitch = 1.0f,
                    Volume = 0.8f,
                    Range = 16f,
                    DisposeOnFinish = false
                });

                if (trailSound != null)
                {
                    EntityPlayer p = capi.World.Player.Entity;
                    trailSound.SetPosition((float)p.Pos.X, (float)p.Pos.InternalY, (float)p.Pos.Z);
                    trailSound.Start();
                    // Storing the sound lets StopAllSounds end it when the animation finishes or
                    // the dialog closes.
                    _activeSounds.Add(trailSound);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[TransmogGui] non-critical GUI operation failed: {0}", ex);
            }

            return true;
        }

        private void SendApplyPacket()
        {
            // The slots are read again after the animation. If either is empty, nothing is sent
            // and _transmogApplied stays false, so the dialog can still be closed or Apply pressed
            // again.
            ItemStack sourceStack = transmogInv[0]?.Itemstack;
            ItemStack targetStack = transmogInv[1]?.Itemstack;

            if (sourceStack == null || targetStack == null)
            {
                QuestLog.Warning("system/errors",
                    "[Transmog] Client did not send apply; source or target missing in inventory {0}",
                    InventoryId);
                return;
            }

            QuestLog.Important("quests/quest-events",
                "[Transmog] Client sending apply for inventory {0}; source={1}; target={2}",
                transmogInv.InventoryID, sourceStack.Collectible?.Code, targetStack.Collectible?.Code);

            // Only the inventory id is sent. The stack codes above go only to the log.
            capi.Network.GetChannel(NetworkChannel).SendPacket(new TransmogApplyMessage
            {
                InventoryId = transmogInv.InventoryID
            });
            _transmogApplied = true;
        }

        private void OnCloseClicked()
        {
            // While waiting on the server, the title-bar close button does nothing.
            if (_transmogApplied)
            {
                return;
            }
            TryClose();
        }

        public override bool TryClose()
        {
            // Refused while animating, so the dialog cannot be closed mid-animation through this
            // path.
            if (_animating) return false;
            return base.TryClose();
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client GUI opened for inventory {0}", InventoryId);
            // Opens the dialog's inventory through the player's inventory manager so its slots
            // take part in inventory handling.
            capi.World.Player.InventoryManager.OpenInventory(transmogInv);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            QuestLog.Important("quests/quest-events",
                "[Transmog] Client GUI closed for inventory {0}; applied={1}", InventoryId, _transmogApplied);

            // If GUI is closed natively (e.g., ESC): if it was NOT gracefully supplanted by apply process,
            // we must send the close packet back to the server so it revokes the pending session!
            if (!_transmogApplied && !_suppressServerCloseOnGuiClosed)
            {
                capi.Network.GetChannel(NetworkChannel).SendPacket(new TransmogCloseMessage
                {
                    InventoryId = transmogInv.InventoryID
                });
            }

            _animating = false;
            _transmogApplied = false;
            StopAllSounds();
            // Each slot grid is looked up by the key it was given in ComposeDialog and told that
            // the dialog closed.
            SingleComposer?.GetSlotGrid("sourceSlot")?.OnGuiClosed(capi);
            SingleComposer?.GetSlotGrid("targetSlot")?.OnGuiClosed(capi);
            SingleComposer?.GetSlotGrid("previewSlot")?.OnGuiClosed(capi);
            // When a replacement dialog took over, the inventory is not closed and synced here.
            // The suppress flag is then reset for any later close.
            if (!_suppressServerCloseOnGuiClosed)
            {
                capi.World.Player.InventoryManager.CloseInventoryAndSync(transmogInv);
            }
            _suppressServerCloseOnGuiClosed = false;
            ActiveGui = null;
        }

        public override void OnMouseDown(MouseEvent e)
        {
            // Block ALL mouse interaction during animation AND after apply (while awaiting server response)
            if (_animating || _transmogApplied)
            {
                // While locked, clicks inside any of the three slots are swallowed. Clicks
                // elsewhere, such as on the title bar, still reach the base handler.
                if (_slot0Bounds?.PointInside(e.X, e.Y) == true ||
                    _slot1Bounds?.PointInside(e.X, e.Y) == true ||
                    _slot2Bounds?.PointInside(e.X, e.Y) == true)
                {
                    e.Handled = true;
                    return;
                }
            }
            base.OnMouseDown(e);
            // The preview is recomputed after every click that reaches the base handler, so
            // putting a stack into a slot with the mouse updates it.
            RefreshPreview();
        }

        private void OnDrawFlowAnimation(Cairo.Context ctx, Cairo.ImageSurface surface, ElementBounds bounds)
        {
            // Adapts the custom-draw callback signature and passes on only the context and the
            // element's bounds.
            DrawFlowAnimation(ctx, bounds);
        }
    }
}
