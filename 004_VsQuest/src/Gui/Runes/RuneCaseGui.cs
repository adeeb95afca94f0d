/*
 * Shows the opening of one rune case. It checks the player's currency against the case cost, asks
 * the rune system to open the case, and runs a timed spin animation with a looping sound. A 50 ms
 * tick listener advances an elapsed timer while the server reply arrives through an event. The
 * reward text is revealed once the timer has reached the duration and a successful result is
 * stored. Each state change recomposes the dialog so OnDraw repaints the custom canvas. Closing
 * calls Dispose, which releases the tick, the sound and the event handlers.
 */
using System;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Gui.Runes
{
    /// <summary>
    /// Case opening screen.
    /// Visual: central currency glyph, 3 orbital aspect glyphs, animated progress.
    /// </summary>
    public class RuneCaseGui : GuiDialog
    {
        /// <summary>
        /// Fixed at construction. A null runeDef or a definition without Case makes ComposeDialog
        /// close the dialog before anything is drawn.
        /// </summary>
        private readonly RuneSystem runeSystem;
        private readonly string caseRuneId;
        private readonly RuneDef runeDef;
        private readonly float duration;
        private readonly int cost;

        /// <summary>
        /// There are three phases: idle (both false), spinning (opening) and finished
        /// (resultVisible). Once finished, the dialog ignores further clicks.
        /// </summary>
        private bool opening;
        private bool resultVisible;
        private float elapsed;

        /// <summary>
        /// Zero means no tick listener is registered. UnregisterTick resets it to zero.
        /// </summary>
        private long tickId;
        /// <summary>
        /// Holds only successful replies. A failure is kept in errorMessage instead.
        /// </summary>
        private RuneCaseResult result;
        /// <summary>
        /// Holds either localized text or the server's Error string, resolved at draw time by
        /// ResolveKeyOrText.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Pairs subscription with removal, so Dispose unhooks only the handlers that were actually
        /// added.
        /// </summary>
        private bool subscribed;
        private ILoadedSound loopSound;

        private const double DialogWidth = 420;
        private const double DialogHeight = 540;

        /// <summary>
        /// There is no hotkey; the dialog is opened through Show.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override double DrawOrder => 0.5;

        /// <summary>
        /// With a null runeSystem, cost falls back to 0, duration to 5 seconds and runeDef to null,
        /// so ComposeDialog closes the dialog straight away.
        /// </summary>
        public RuneCaseGui(ICoreClientAPI capi, RuneSystem runeSystem, string caseRuneId) : base(capi)
        {
            this.runeSystem = runeSystem;
            this.caseRuneId = caseRuneId;
            this.runeDef = runeSystem?.GetDef(caseRuneId);
            this.cost = runeSystem?.GetCaseCost(caseRuneId) ?? 0;
            this.duration = runeSystem?.GetCaseOpenDurationSeconds(caseRuneId) ?? 5f;
            ComposeDialog();
        }

        private void ComposeDialog()
        {
            if (runeDef == null || runeDef.Case == null)
            {
                TryClose();
                return;
            }

            string title = LocalizationUtils.GetSafe(
                runeSystem.GetCaseTitleLangKey(caseRuneId),
                runeDef.NameLangKey ?? caseRuneId
            );

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);
            ElementBounds bounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight).WithParent(bgBounds);
            // An x of 150 centers the 120-wide button in the 420-wide dialog, since (420 − 120) /
            // 2 = 150.
            ElementBounds buttonBounds = ElementBounds.Fixed(150, DialogHeight - GuiElement.scaled(70), 120, 32);

            // The label is chosen from opening as it stands when the dialog is composed.
            string buttonText = opening
                ? LocalizationUtils.GetSafe("brinevan:rune-case-opening", "Opening...")
                : LocalizationUtils.GetSafe("brinevan:rune-case-open", "Open");

            SingleComposer = capi.Gui.CreateCompo("RuneCaseGui", dialogBounds)
                .AddArcanumDialogBackground(bgBounds, true, true)
                .AddDialogTitleBar(title, () => { TryClose(); })
                .BeginChildElements(bgBounds)
                    .AddStaticCustomDraw(bounds, OnDraw)
                    .AddSmallButton(buttonText, OnOpenClicked, buttonBounds, EnumButtonStyle.Normal)
                .EndChildElements()
                .Compose();

            if (!subscribed)
            {
                subscribed = true;
                runeSystem.ClientStateUpdated += OnStateUpdated;
                runeSystem.ClientCaseResultReceived += OnCaseResult;
            }
        }

        /// <summary>
        /// Every path returns true, so the click counts as handled. Clicks during a spin or after a
        /// result are ignored, so each dialog opens at most one case.
        /// </summary>
        private bool OnOpenClicked()
        {
            if (opening || resultVisible) return true;

            int balance = runeSystem.ClientState?.Unlocked.GetCurrency(caseRuneId) ?? 0;
            // The balance is checked on the client before any request. For example, a balance of 2
            // against a cost of 3 only shows the error and sends nothing.
            if (balance < cost)
            {
                errorMessage = LocalizationUtils.GetSafe("brinevan:rune-case-no-currency", "Not enough currency.");
                SingleComposer?.ReCompose();
                return true;
            }

            // State is reset before the request is sent, so an early server reply lands on a clean
            // state.
            opening = true;
            resultVisible = false;
            elapsed = 0;
            errorMessage = null;
            result = null;

            // A listener is registered only when none is active, so repeated opens never stack
            // timers.
            if (tickId == 0)
                tickId = capi.Event.RegisterGameTickListener(OnTick, 50);

            StartLoopSound();
            runeSystem.RequestOpenCase(caseRuneId);

            SingleComposer?.ReCompose();
            return true;
        }

        private void OnTick(float dt)
        {
            // Closing removes this listener (OnGuiClosed); a tick that is already due on a closed
            // dialog does not advance the timer, so the spin never finishes unseen.
            if (!IsOpened()) return;

            // For example, a 5-second duration at 50 ms ticks finishes after about 100 ticks.
            elapsed += dt;
            if (elapsed >= duration)
            {
                // This reveals even if no reply has arrived yet. In that case DrawHint shows the
                // cost hint until OnCaseResult reveals the reward.
                opening = false;
                resultVisible = true;
                SingleComposer?.ReCompose();
                UnregisterTick();
                StopLoopSound();
            }
        }

        /// <summary>
        /// Has no body. It is hooked and unhooked together with OnCaseResult.
        /// </summary>
        private void OnStateUpdated()
        {
        }

        private void OnCaseResult(RuneCaseResult msg)
        {
            // Replies for other cases are ignored. The IDs are compared case-insensitively.
            if (msg == null ||
                !string.Equals(msg.CaseRuneId, caseRuneId, StringComparison.OrdinalIgnoreCase))
                return;

            // A failure ends the spin at once, without waiting for the timer.
            if (!msg.Success)
            {
                opening = false;
                resultVisible = true;
                errorMessage = msg.Error;
                UnregisterTick();
                StopLoopSound();
                SingleComposer?.ReCompose();
                return;
            }

            // The result is stored first, so a timer that has not finished yet will still show it
            // when OnTick reveals.
            result = msg;
            // Wait until the client-side timer has reached the full duration
            // before revealing the reward. The server may respond earlier.
            if (elapsed >= duration)
            {
                opening = false;
                resultVisible = true;
                UnregisterTick();
                StopLoopSound();
                SingleComposer?.ReCompose();
            }
        }

        private void UnregisterTick()
        {
            // The guard makes the method callable from OnTick, OnCaseResult and Dispose in any
            // order.
            if (tickId == 0) return;
            try { capi.Event.UnregisterGameTickListener(tickId); }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[RuneCaseGui] UnregisterTick failed: {0}", ex); }
            // Cleared even if unregistering threw, so a later open can register again.
            tickId = 0;
        }

        private void StartLoopSound()
        {
            try
            {
                // Any previous loop is stopped first, so a second start does not leave an orphaned
                // looping sound.
                StopLoopSound();
                loopSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation("brinevan", "sounds/rune-awakening"),
                    ShouldLoop = true,
                    Volume = 0.4f,
                    Range = 16f,
                    Pitch = 1.0f
                });
                loopSound?.Start();
            }
            catch (Exception ex)
            {
                // Failures are only logged; the spin continues silently.
                QuestLog.Warning("system/errors", "[RuneCaseGui] non-critical GUI operation failed: {0}", ex);
            }
        }

        private void StopLoopSound()
        {
            try
            {
                if (loopSound != null)
                {
                    loopSound.Stop();
                    loopSound.Dispose();
                    // Nulling the field makes a repeated StopLoopSound a no-op.
                    loopSound = null;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[RuneCaseGui] non-critical GUI operation failed: {0}", ex);
            }
        }

        public override void OnGuiClosed()
        {
            // Note: the existing comment here says the game keeps a closed dialog without
            // disposing it; that claim comes from the file itself, not from code shown here.
            base.OnGuiClosed();
            // Closing, also during the spin, releases the tick listener, the looping sound and
            // the rune system's events: the game keeps a closed dialog without disposing it.
            Dispose();
        }

        public override void Dispose()
        {
            UnregisterTick();
            StopLoopSound();
            // The flag prevents a double removal when Dispose runs more than once, for example
            // from OnGuiClosed and again by the game.
            if (subscribed)
            {
                subscribed = false;
                runeSystem.ClientStateUpdated -= OnStateUpdated;
                runeSystem.ClientCaseResultReceived -= OnCaseResult;
            }
            base.Dispose();
        }

        private void OnDraw(Context ctx, ImageSurface surface, ElementBounds b)
        {
            double w = b.OuterWidth;
            double h = b.OuterHeight;
            double pad = GuiElement.scaled(16);
            // runeDef is used without a null check. This relies on ComposeDialog having closed the
            // dialog before composing the canvas when the definition is missing.
            RGBA color = RuneCurrencyRenderer.GetRuneColor(runeDef, runeDef.Attunement);

            // Bounded dark panel
            ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, w, h, GuiElement.scaled(4), ArcanumGuiTheme.SurfaceBase.WithAlpha(0.85));

            double cx = w / 2;
            double cy = h / 2 - GuiElement.scaled(20);
            double glyphSize = GuiElement.scaled(80);
            // The fraction of the spin done, clamped to 1 because the last tick can overshoot. For
            // example, 2.5 of 5 seconds gives 0.5. When idle it is 0, so the glyphs rest at their
            // base pose.
            double progress = opening ? Math.Min(1.0, elapsed / duration) : 0;

            // Currency stock at top-left
            DrawCurrency(ctx, pad, pad, color);

            // Central glyph with transform pulse while opening
            DrawCentralGlyph(ctx, cx, cy, glyphSize, color, progress);

            // Three orbital aspect glyphs
            DrawAspects(ctx, cx, cy, glyphSize, color, progress);

            // Status / reward text at bottom
            DrawHint(ctx, w, h, color);
        }

        private void DrawCurrency(Context ctx, double x, double y, RGBA color)
        {
            int balance = runeSystem.ClientState?.Unlocked.GetCurrency(caseRuneId) ?? 0;
            // The "/cost" part turns grey when affordable and red when the balance falls short.
            bool canAfford = balance >= cost;

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(11));

            RuneCurrencyRenderer.DrawIcon(ctx, x + GuiElement.scaled(14), y + GuiElement.scaled(14), GuiElement.scaled(14), color);

            ctx.SetSourceRGBA(color.R, color.G, color.B, 1.0);
            ctx.MoveTo(x + GuiElement.scaled(34), y + GuiElement.scaled(20));
            ctx.ShowText($"{balance}");

            ctx.SetSourceRGBA(canAfford ? 0.8 : 0.95, canAfford ? 0.8 : 0.35, canAfford ? 0.8 : 0.35, 1.0);
            string costText = $"/{cost}";
            // Measured with the font already selected, so the "/cost" text starts 4 scaled units
            // after the balance digits.
            double balanceWidth = ctx.TextExtents($"{balance}").Width;
            ctx.MoveTo(x + GuiElement.scaled(34) + balanceWidth + GuiElement.scaled(4), y + GuiElement.scaled(20));
            ctx.ShowText(costText);
        }

        private void DrawCentralGlyph(Context ctx, double cx, double cy, double size, RGBA color, double progress)
        {
            if (opening)
            {
                // The glyph makes four full turns over the spin (8π) and its size pulses ±8% over
                // five cycles. At progress 0.5 the rotation is 4π and sin(5π) = 0, so the scale is
                // exactly 1.
                double rotation = progress * Math.PI * 8;
                double scale = 1.0 + Math.Sin(progress * Math.PI * 10) * 0.08;

                // Save and Restore keep the rotation and scale from affecting the progress arc and
                // particles drawn next.
                ctx.Save();
                ctx.Translate(cx, cy);
                ctx.Rotate(rotation);
                ctx.Scale(scale, scale);
                RuneCurrencyRenderer.DrawIcon(ctx, 0, 0, size, color);
                ctx.Restore();

                // Progress arc
                ctx.SetSourceRGBA(color.R, color.G, color.B, 0.7);
                ctx.LineWidth = GuiElement.scaled(4);
                // The arc starts at the top (−π/2) and grows clockwise. For example, progress 0.25
                // draws a quarter circle and 1 draws a full ring.
                ctx.Arc(cx, cy, size * 1.35, -Math.PI / 2, -Math.PI / 2 + Math.PI * 2 * progress);
                ctx.Stroke();

                DrawParticles(ctx, cx, cy, size * 1.4, color, progress);
            }
            else
            {
                RuneCurrencyRenderer.DrawIcon(ctx, cx, cy, size, color);
            }
        }

        private void DrawAspects(Context ctx, double cx, double cy, double size, RGBA color, double progress)
        {
            double orbitRadius = size * 1.45;
            double miniSize = size * 0.28;
            // Subtracting this angle makes the three glyphs make three counterclockwise
            // revolutions over the spin.
            double orbitAngle = progress * Math.PI * 6;

            RuneState state = runeSystem.ClientState;
            bool coreEquipped = string.Equals(state?.EquippedCore, caseRuneId, StringComparison.OrdinalIgnoreCase);

            for (int i = 0; i < 3; i++)
            {
                // The slots sit 120° apart, starting at the top.
                double baseAngle = -Math.PI / 2 + i * (2 * Math.PI / 3);
                double angle = baseAngle - orbitAngle;

                double x = cx + Math.Cos(angle) * orbitRadius;
                double y = cy + Math.Sin(angle) * orbitRadius;

                // Shard colors appear only when this case rune is the equipped core and the slot
                // exists. Otherwise a dim placeholder is drawn.
                string shardId = coreEquipped && state.EquippedShards != null && i < state.EquippedShards.Length
                    ? state.EquippedShards[i]
                    : null;

                if (!string.IsNullOrWhiteSpace(shardId) && runeSystem.GetDef(shardId) is RuneDef shardDef)
                {
                    RGBA shardColor = RuneCurrencyRenderer.GetRuneColor(shardDef, shardDef.Attunement);
                    RuneCurrencyRenderer.DrawIcon(ctx, x, y, miniSize, shardColor);
                }
                else
                {
                    RuneCurrencyRenderer.DrawIcon(ctx, x, y, miniSize, ArcanumGuiTheme.TextDisabled.WithAlpha(0.25));
                }
            }
        }

        private void DrawParticles(Context ctx, double cx, double cy, double radius, RGBA color, double progress)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, 0.5);
            // Twelve dots are spaced 30° apart. Each dot's distance moves between 0.2 and 1.0 of
            // the radius, and its size between 2 and 4 scaled units.
            for (int i = 0; i < 12; i++)
            {
                double angle = i * Math.PI * 2 / 12;
                double r = radius * (0.6 + 0.4 * Math.Sin(progress * Math.PI * 2 + i));
                double x = cx + Math.Cos(angle) * r;
                double y = cy + Math.Sin(angle) * r;
                ctx.Arc(x, y, GuiElement.scaled(2 + 2 * Math.Abs(Math.Sin(progress * 10 + i))), 0, Math.PI * 2);
                ctx.Fill();
            }
        }

        private void DrawHint(Context ctx, double w, double h, RGBA color)
        {
            double textY = h - GuiElement.scaled(110);
            string text;

            // The order sets priority: spinning text, then the reward, then an error, then the
            // cost or free hint.
            if (opening)
                text = LocalizationUtils.GetSafe("brinevan:rune-case-opening", "Opening...");
            else if (resultVisible && result != null)
            {
                // Falls back to the raw rune ID when no definition is found. The level is appended
                // after two spaces only when FormatRuneLevel returns text.
                string rewardName = runeSystem.GetDef(result.RewardRuneId)?.NameLangKey ?? result.RewardRuneId;
                string runeLevel = RuneCurrencyRenderer.FormatRuneLevel(result.NewLevel, result.MaxLevel);
                text = string.IsNullOrEmpty(runeLevel) ? LocalizationUtils.GetSafe(rewardName) : LocalizationUtils.GetSafe(rewardName) + "  " + runeLevel;
            }
            else if (errorMessage != null)
                text = LocalizationUtils.ResolveKeyOrText(errorMessage);
            else if (cost > 0)
                text = string.Format(LocalizationUtils.GetSafe("brinevan:rune-case-hint-named", "Spend {0} {1} to open."), cost, RuneCurrencyRenderer.GetRuneCurrencyName(runeDef));
            else
                text = LocalizationUtils.GetSafe("brinevan:rune-case-hint-free", "Open for free.");

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(12));
            ctx.SetSourceRGBA(color.R, color.G, color.B, 1.0);
            Cairo.TextExtents te = ctx.TextExtents(text);
            // Centers the line horizontally using the measured text width.
            ctx.MoveTo((w - te.Width) / 2, textY);
            ctx.ShowText(text);
        }

        public static void Show(ICoreClientAPI capi, string caseRuneId)
        {
            var runeSystem = capi.ModLoader.GetModSystem<RuneSystem>();
            // Without a rune system, nothing opens.
            if (runeSystem == null) return;
            new RuneCaseGui(capi, runeSystem, caseRuneId).TryOpen();
        }
    }
}
