/*
 * Runs and draws one rune case opening on the client. TryStart checks the player's currency
 * against the case cost, then starts a 100 ms tick listener and a looping sound, and asks the rune
 * system to open the case. OnResult takes the server reply and OnTick advances the animation
 * clock. A failure shows at once; a success is revealed when the animation time has run out. Draw
 * reads the shared opening, resultVisible, result and errorMessage fields to paint a full or
 * compact layout plus a hint line. After each outcome a deferred callback sets CanReopen. Reset
 * and Dispose stop the sound, the tick and that callback.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Gui.PlayerProfile;

namespace VsQuest.Gui.Runes
{
    /// <summary>
    /// Rune Awakening panel that renders the awakening animation and rolled result, and blocks case reopening
    /// for a few seconds after a case is resolved. The animation uses loose-shards data plus procedural drawing.
    /// </summary>
    public class RuneAwakeningCasePanel : IDisposable
    {
        /// <summary>
        /// Used for the tick listener, sound loading, and as the null check that lets
        /// ScheduleReopen run.
        /// </summary>
        readonly ICoreClientAPI capi;
        readonly RuneSystem runeSystem;
        /// <summary>
        /// The case's own id also serves as the currency key in TryStart and as the filter that
        /// OnResult uses to match replies.
        /// </summary>
        readonly string caseRuneId;
        /// <summary>
        /// Null when runeSystem is null or the id is unknown. Draw reads it for the panel colour.
        /// </summary>
        readonly RuneDef runeDef;
        /// <summary>
        /// Price in the case's own currency. It is 0 when there is no rune system, which makes
        /// TryStart's currency check always pass.
        /// </summary>
        readonly int cost;
        /// <summary>
        /// Animation length in seconds. It falls back to 5 without a rune system, and it is the
        /// divisor for every animProgress value.
        /// </summary>
        readonly float duration;
        /// <summary>
        /// Filled once in the constructor and sorted by id, so the orbit slots keep the same order
        /// from frame to frame.
        /// </summary>
        readonly List<RuneDef> aspectDefs = new List<RuneDef>();

        /// <summary>
        /// Converted to 3000 ms when the reopen callback is scheduled.
        /// </summary>
        const float ReopenDelaySeconds = 3f;

        /// <summary>
        /// True from a successful TryStart until the animation ends or a failure reply arrives.
        /// </summary>
        bool opening;
        /// <summary>
        /// Set once an outcome is showing. While it is set, TryStart refuses to start, so a new
        /// attempt needs Reset first.
        /// </summary>
        bool resultVisible;
        /// <summary>
        /// Set only by the deferred reopen callback and cleared only by Reset. TryStart does not
        /// read it.
        /// </summary>
        bool canReopen;
        /// <summary>
        /// Seconds accumulated by OnTick since the last TryStart.
        /// </summary>
        float elapsed;
        /// <summary>
        /// Zero means no tick listener is registered. TryStart and UnregisterTick rely on this
        /// sentinel.
        /// </summary>
        long tickId;
        /// <summary>
        /// Holds successful replies only. Failure replies leave it null and put their text in
        /// errorMessage instead.
        /// </summary>
        RuneCaseResult result;
        string errorMessage;
        /// <summary>
        /// At most one loop exists, because StartLoopSound stops the previous one before loading a
        /// new one.
        /// </summary>
        ILoadedSound loopSound;

        /// <summary>Compact rendering: larger central icon, a "?" placeholder when idle, and a shorter result summary.</summary>
        public bool CompactMode { get; set; }

        /// <summary>
        /// Raised after every state change and on every tick, so the host knows to call Draw again.
        /// </summary>
        public event Action OnRedrawNeeded;
        /// <summary>
        /// Raised once when the reopen delay has elapsed.
        /// </summary>
        public event Action OnCanReopenChanged;

        public RuneAwakeningCasePanel(ICoreClientAPI capi, RuneSystem runeSystem, string caseRuneId)
        {
            this.capi = capi;
            this.runeSystem = runeSystem;
            this.caseRuneId = caseRuneId;
            // The null-conditional calls let the panel be built without a rune system: the def is
            // then null, the cost 0 and the duration 5 seconds.
            runeDef = runeSystem?.GetDef(caseRuneId);
            cost = runeSystem?.GetCaseCost(caseRuneId) ?? 0;
            duration = runeSystem?.GetCaseOpenDurationSeconds(caseRuneId) ?? 5f;
            // Runs after runeDef is set, because the resolver reads the case's reward list from
            // it.
            aspectDefs.AddRange(ResolveAspectDefs());
        }

        public string CaseRuneId => caseRuneId;
        public bool IsOpening => opening;
        public bool IsResultVisible => resultVisible;
        public bool CanReopen => canReopen;
        public RuneCaseResult Result => result;
        public string ErrorMessage => errorMessage;

        /// <summary>Loose Rune collection orbiting the Rune Case, ordered by id, resolved from reward references or matching shards.</summary>
        List<RuneDef> ResolveAspectDefs()
        {
            var defs = new List<RuneDef>();
            // The case's explicit reward list comes first. Blank ids, the case's own id, unknown
            // ids and non-shard defs are skipped, while duplicates are kept.
            var rewardRuneIds = runeDef?.Case?.RewardRuneIds;
            if (rewardRuneIds != null && rewardRuneIds.Count > 0)
            {
                foreach (var id in rewardRuneIds)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    if (string.Equals(id, caseRuneId, StringComparison.OrdinalIgnoreCase)) continue;
                    var def = runeSystem.GetDef(id);
                    if (def != null && string.Equals(def.Type, "shard", StringComparison.OrdinalIgnoreCase)) defs.Add(def);
                }
            }
            // The fallback applies only when the reward list gave no shards. It collects every
            // shard def whose CompatibleCore names this case, compared without regard to case.
            if (defs.Count == 0 && runeSystem?.AllDefs != null)
            {
                foreach (var def in runeSystem.AllDefs)
                {
                    if (def != null && string.Equals(def.Type, "shard", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(def.CompatibleCore, caseRuneId, StringComparison.OrdinalIgnoreCase))
                    {
                        defs.Add(def);
                    }
                }
            }
            // Sorting by id means reward ids "b", "a" end up in the order a, b, whatever order the
            // source gave them in.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(defs, d => d.Id));
        }

        /// <summary>Starts a resolution attempt once per click and waits for the server result.</summary>
        public bool TryStart()
        {
            // Refuses while an animation runs or an outcome is still shown. Each click can
            // therefore start at most one request until Reset.
            if (opening || resultVisible) return false;
            // A missing client state counts as 0 currency. With any cost above 0 the attempt then
            // fails locally.
            int have = runeSystem.ClientState?.Unlocked.GetCurrency(caseRuneId) ?? 0;
            if (have < cost)
            {
                // A shortfall is shown like a failed result, with the reopen delay, and no request
                // is sent to the server.
                errorMessage = LocalizationUtils.GetSafe("brinevan:rune-case-no-currency", "Not enough currency.");
                resultVisible = true;
                ScheduleReopen();
                NotifyRedraw();
                return false;
            }
            // All local animation state is reset before the request goes out. A reply handled by
            // OnResult then finds a fresh clock and an empty result.
            opening = true;
            resultVisible = false;
            elapsed = 0f;
            errorMessage = null;
            result = null;
            // An existing listener is reused rather than registered a second time.
            if (tickId == 0) tickId = capi.Event.RegisterGameTickListener(OnTick, 100);
            StartLoopSound();
            runeSystem.RequestOpenCase(caseRuneId);
            NotifyRedraw();
            return true;
        }

        /// <summary>Applies the server result after opening finishes: plays a failure result immediately, or waits for the animation to end on success.</summary>
        public void OnResult(RuneCaseResult msg)
        {
            // Replies for other cases are ignored, with ids compared without regard to case. Null
            // replies are ignored as well.
            if (msg == null || !string.Equals(msg.CaseRuneId, caseRuneId, StringComparison.OrdinalIgnoreCase)) return;
            // A failure stops the animation at once and shows the server's error text in the hint
            // line.
            if (!msg.Success)
            {
                opening = false;
                resultVisible = true;
                errorMessage = msg.Error;
                UnregisterTick();
                StopLoopSound();
                ScheduleReopen();
                NotifyRedraw();
                return;
            }
            // A success is stored. It is revealed here only if the animation has already finished;
            // otherwise OnTick reveals it when elapsed reaches duration.
            result = msg;
            if (elapsed >= duration)
            {
                opening = false;
                resultVisible = true;
                UnregisterTick();
                StopLoopSound();
                ScheduleReopen();
            }
            NotifyRedraw();
        }

        /// <summary>
        /// dt is in seconds. With a 5 second duration and 100 ms ticks, the animation ends after
        /// about 50 ticks.
        /// </summary>
        void OnTick(float dt)
        {
            elapsed += dt;
            // The animation ends at the duration even if no reply has come yet. The panel then
            // shows the finished glyph and the cost hint until OnResult stores a success.
            if (elapsed >= duration)
            {
                opening = false;
                resultVisible = true;
                UnregisterTick();
                StopLoopSound();
                ScheduleReopen();
            }
            NotifyRedraw();
        }

        /// <summary>Fully resets state when the tab is hidden or left idle: animation, reopen block, and derived state clear.</summary>
        public void Reset()
        {
            // Stops the sound and the tick and cancels the pending reopen, so no callback can
            // later flip canReopen on a reset panel.
            StopLoopSound();
            UnregisterTick();
            CancelReopenCallback();
            opening = false;
            resultVisible = false;
            canReopen = false;
            elapsed = 0f;
            result = null;
            errorMessage = null;
        }

        public void Dispose()
        {
            Reset();
        }

        /// <summary>Draws either the reward info or the awakening animation with its orbiting aspects, then the hint line.</summary>
        public void Draw(Context ctx, double x, double y, double w, double h)
        {
            // Colours come from the case def, not from the reward. The reward colour is resolved
            // separately inside the reward drawers.
            var runeColor = RuneCurrencyRenderer.GetRuneColor(runeDef, runeDef.Attunement);
            if (CompactMode)
            {
                DrawCompact(ctx, x, y, w, h, runeColor);
                DrawHint(ctx, x, y, w, h, runeColor);
                return;
            }

            // Only a successful stored result switches to the reward card. A failure, or a
            // finished animation still waiting for its reply, keeps the glyph view.
            if (resultVisible && result != null && result.Success)
            {
                // Result state: replace the loose-shard cluster with the granted rune's name, level, type/rarity/attunement and effects.
                DrawRewardInfo(ctx, x, y, w, h, runeColor);
            }
            else
            {
                double maxIconSize = GuiElement.scaled(12);
                double cx = x + w / 2;
                double cy = y + h / 2 - GuiElement.scaled(24);
                double coreSize = Math.Min(w, h) * 0.28;
                // The value is elapsed/duration clamped to 1 while opening, 1 once finished, and 0
                // when idle. For example, 2.5 s of a 5 s case gives 0.5.
                double animProgress = opening ? Math.Min(1.0, elapsed / duration) : resultVisible ? 1.0 : 0.0;
                // Clamp the orbit radius and aspect size to the visible area so the scaled loose cluster stays inside the frame.
                double chamberW = Math.Min(w, h) * 0.5 - maxIconSize - GuiElement.scaled(8);
                DrawCentralGlyph(ctx, cx, cy, coreSize, runeColor, animProgress);
                // Aspects orbit only until an outcome is visible.
                if (!resultVisible) DrawAspects(ctx, cx, cy, coreSize, chamberW, runeColor, animProgress);
            }

            DrawHint(ctx, x, y, w, h, runeColor);
        }

        void DrawCompact(Context ctx, double x, double y, double w, double h, RGBA color)
        {
            // The compact view shows the reward card on success, the animation while opening, and
            // the idle "?" in every other case, including failures and a finished animation with
            // no reply yet.
            if (resultVisible && result != null && result.Success)
            {
                DrawCompactRewardInfo(ctx, x, y, w, h, color);
                return;
            }
            if (opening)
            {
                double compactCaseIconMaxSize = GuiElement.scaled(12);
                double cs = x + w / 2;
                double cy = y + h / 2 - GuiElement.scaled(24);
                // The core is larger than in the full layout, 0.34 of the shorter side instead of
                // 0.28.
                double coreSize = Math.Min(w, h) * 0.34;
                double animProgress = opening ? Math.Min(1.0, elapsed / duration) : 0.0;
                double compactChamberW = Math.Min(w, h) * 0.5 - compactCaseIconMaxSize - GuiElement.scaled(8);
                DrawCentralGlyph(ctx, cs, cy, coreSize, color, animProgress);
                if (!resultVisible) DrawAspects(ctx, cs, cy, coreSize, compactChamberW, color, animProgress);
                return;
            }
            DrawCompactIdle(ctx, x, y, w, h, color);
        }

        void DrawCentralGlyph(Context ctx, double cx, double cy, double size, RGBA color, double progress)
        {
            // The spinning core, progress ring and particles appear only while opening or after an
            // outcome. Idle draws a static icon.
            if (opening || resultVisible)
            {
                // A spin of 8π is four full turns over the animation. The pulse gives five sine
                // periods of ±8% scale.
                double spin = progress * Math.PI * 8;
                double pulse = 1.0 + Math.Sin(progress * Math.PI * 10) * 0.08;
                // Save and Restore keep the rotation and scale local to the icon, so the ring and
                // particles below are drawn in unrotated coordinates.
                ctx.Save();
                ctx.Translate(cx, cy);
                ctx.Rotate(spin);
                ctx.Scale(pulse, pulse);
                RuneCurrencyRenderer.DrawIcon(ctx, 0, 0, size, color, false);
                ctx.Restore();

                ctx.SetSourceRGBA(color.R, color.G, color.B, 0.7);
                ctx.LineWidth = GuiElement.scaled(4);
                // The ring starts at the top and sweeps clockwise in Cairo's y-down space. At
                // progress 0.5 it covers half the circle at 1.35 times the core size.
                ctx.Arc(cx, cy, size * 1.35, -Math.PI / 2, -Math.PI / 2 + Math.PI * 2 * progress);
                ctx.Stroke();

                DrawParticles(ctx, cx, cy, size * 1.4, color, progress);
            }
            else
            {
                RuneCurrencyRenderer.DrawIcon(ctx, cx, cy, size, color, false);
            }
        }

        void DrawAspects(Context ctx, double cx, double cy, double size, double maxOuterR, RGBA color, double progress)
        {
            int n = aspectDefs.Count;
            if (n <= 0) return;
            // A spin of 6π is three turns. It is subtracted from the slot angles below, so the
            // aspects circle the other way from the core.
            double spin = progress * Math.PI * 6;
            double aspectSize = size * 0.28;
            double orbitRadius = size * 1.45;
            if (n > 1)
            {
                double chord = aspectSize * 0.35;
                // Adjacent centres on a circle of radius r lie 2·r·sin(π/n) apart, and this solves
                // for the r that leaves 2·aspectSize plus a gap between them. With aspectSize 10
                // and n = 20 the required radius is 23.5 / 0.313 ≈ 75.
                double neededRadius = (2 * aspectSize + chord) / (2 * Math.Sin(Math.PI / n));
                if (neededRadius > orbitRadius) orbitRadius = neededRadius;
            }
            // Keep the icon centers plus their half-size inside the supplied chamber width so scaled orbiting icons do not clip.
            double maxIconHalf = orbitRadius + aspectSize;
            // Icon size and radius shrink by the same factor when the outer extent exceeds the
            // limit. For example, orbit 75 with size 10 against a limit of 60 gives a factor of
            // 60/85 ≈ 0.71. The step is skipped when the limit is no larger than one icon, as in
            // very small panels.
            if (maxIconHalf > maxOuterR && maxOuterR > aspectSize)
            {
                double tighten = Math.Min(1.0, maxOuterR / maxIconHalf);
                aspectSize *= tighten;
                orbitRadius *= tighten;
            }
            for (int i = 0; i < n; i++)
            {
                const double TopAngle = -Math.PI / 2;
                // Slot 0 sits at the top and the others follow at equal angles of 2π/n.
                double baseAngle = TopAngle + i * 2 * Math.PI / n;
                double angle = baseAngle - spin;
                double ax = cx + Math.Cos(angle) * orbitRadius;
                double ay = cy + Math.Sin(angle) * orbitRadius;
                var aspectDef = aspectDefs[i];
                var aspectColor = RuneCurrencyRenderer.GetRuneColor(aspectDef, aspectDef.Attunement);
                RuneCurrencyRenderer.DrawIcon(ctx, ax, ay, aspectSize, aspectColor);
                DrawAspectLetter(ctx, ax, ay, aspectSize, aspectDef);
            }
        }

        void DrawAspectLetter(Context ctx, double cx, double cy, double size, RuneDef aspectDef)
        {
            // Uses the localized name, falling back to the def id, and draws nothing when that
            // yields no letter.
            string letter = GetFirstLetter(LocalizationUtils.GetSafe(aspectDef?.NameLangKey, aspectDef?.Id ?? ""));
            if (string.IsNullOrEmpty(letter)) return;
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(Math.Max(6, size * 0.5)));
            ctx.SetSourceRGBA(1.0, 1.0, 1.0, 0.95);
            TextExtents teA = ctx.TextExtents(letter);
            // Centres the glyph on the icon using the measured width and height.
            ctx.MoveTo(cx - teA.Width / 2, cy + teA.Height / 2);
            ctx.ShowText(letter);
        }

        /// <summary>First user-perceived character of a name, so combining-mark scripts are not split by surrogates.</summary>
        static string GetFirstLetter(string text)
        {
            // Trims first, then takes the first text element. A letter followed by a combining
            // accent therefore stays together instead of being cut in two.
            if (string.IsNullOrWhiteSpace(text)) return "";
            var info = new System.Globalization.StringInfo(text.Trim());
            return info.LengthInTextElements > 0 ? info.SubstringByTextElements(0, 1) : "";
        }

        void DrawParticles(Context ctx, double cx, double cy, double radius, RGBA color, double progress)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, 0.5);
            // Twelve dots sit at fixed angles. Each one's distance swings between 0.6 and 1.0 of
            // the radius with its own phase offset i, and its size varies between 2 and 4 scaled
            // units.
            const int ParticleCount = 12;
            for (int i = 0; i < ParticleCount; i++)
            {
                double angle = i * 2 * Math.PI / ParticleCount;
                double r = radius * (0.6 + 0.4 * Math.Sin(progress * Math.PI * 2 + i));
                double px = cx + Math.Cos(angle) * r;
                double py = cy + Math.Sin(angle) * r;
                ctx.Arc(px, py, GuiElement.scaled(2 + 2 * Math.Abs(Math.Sin(progress * 10 + i))), 0, Math.PI * 2);
                ctx.Fill();
            }
        }

        void DrawHint(Context ctx, double x, double y, double w, double h, RGBA color)
        {
            // The compact layout lifts the hint higher, to 96 scaled units from the bottom instead
            // of 64.
            double hintPad = CompactMode ? GuiElement.scaled(96) : GuiElement.scaled(64);
            double hintY = y + h - hintPad;
            string txt;
            // The hint is chosen in priority order: opening text, then the reward heading, then
            // the error, then the cost prompt, then the free prompt.
            if (opening) txt = LocalizationUtils.GetSafeMatching("brinevan:rune-case-opening", "Opening...");
            else if (resultVisible && result != null)
            {
                // Hint line is a heading: the localized "Received:" label followed by the awarded Core's name and Core level.
                string coreName = LocalizationUtils.GetSafeMatching(runeSystem.GetDef(result.RewardRuneId)?.NameLangKey ?? "", result.RewardRuneId);
                // An empty level string drops the level from the heading instead of leaving a
                // trailing space.
                string coreLevelStr = RuneCurrencyRenderer.FormatRuneLevel(result.NewLevel, result.MaxLevel);
                string received = LocalizationUtils.GetSafeMatching("brinevan:rune-case-reward", "Received:");
                txt = string.IsNullOrEmpty(coreLevelStr) ? received + " " + coreName : $"{received} {coreName} {coreLevelStr}";
            }
            else if (errorMessage != null) txt = LocalizationUtils.ResolveKeyOrText(errorMessage);
            else if (cost > 0)
                txt = string.Format(LocalizationUtils.GetSafeMatching("brinevan:rune-case-hint-named", "Spend {0} {1} to open."), cost, RuneCurrencyRenderer.GetRuneCurrencyName(runeDef));
            else txt = LocalizationUtils.GetSafeMatching("brinevan:rune-case-hint-free", "Open for free.");

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(14));
            ctx.SetSourceRGBA(color.R, color.G, color.B, 1);
            // Wraps to the panel width less 24 scaled units. An empty text yields no lines and
            // draws nothing.
            var lines = WrapHint(ctx, txt, w - GuiElement.scaled(24));
            double lineH = GuiElement.scaled(17);
            // Centres the block on hintY. With three lines, the first sits one line height above
            // it and the middle line lands on hintY.
            double top = hintY - (lines.Count - 1) * lineH / 2;
            foreach (var line in lines)
            {
                TextExtents te2 = ctx.TextExtents(line);
                ctx.MoveTo(x + (w - te2.Width) / 2, top);
                ctx.ShowText(line);
                top += lineH;
            }
        }

        /// <summary>Result state: name, level, type/rarity/attunement, description and effect bullets beneath the animation area.</summary>
        void DrawRewardInfo(Context ctx, double x, double y, double w, double h, RGBA color)
        {
            string rewardId = result?.RewardRuneId;
            RuneDef rewardDef = !string.IsNullOrWhiteSpace(rewardId) ? runeSystem?.GetDef(rewardId) : null;
            // An absent or unknown reward id falls back to the case's own def, and the method
            // draws nothing if that is missing too.
            if (rewardDef == null) rewardDef = runeDef;
            if (rewardDef == null) return;

            double pad = GuiElement.scaled(12);
            double innerY = y + pad;
            // Leave room below for the hint so the block stays inside the panel.
            double innerBottom = y + h - GuiElement.scaled(75);
            // Returns before Save when the area is under 120 scaled units, so no clip state is
            // left behind. The matching Restore is at the method's end, and nothing in between
            // returns early.
            if (innerBottom - innerY < GuiElement.scaled(120)) return;  // need at least a stacked layout

            // Clip all drawing to the panel so multi-line name wraps, effect bullets, and the
            // info block never spill outside the Rune Awakening tab.
            ctx.Save();
            ctx.Rectangle(x + pad, innerY, w - 2 * pad, innerBottom - innerY);
            ctx.Clip();

            RGBA runeColor = RuneCurrencyRenderer.GetRuneColor(rewardDef, rewardDef.Attunement);
            double centerX = x + w / 2;
            double infoH = innerBottom - innerY;

            // Reward icon with a soft attunement-colored ring behind it.
            double iconMaxSize = Math.Min(w, h) * 0.18;
            // The icon is 18% of the shorter side but at most 96 scaled units, centred a third of
            // the way down the info area.
            iconMaxSize = Math.Min(iconMaxSize, GuiElement.scaled(96));
            double iconCy = innerY + infoH * 0.33;
            ctx.SetSourceRGBA(runeColor.R, runeColor.G, runeColor.B, 0.15);
            ctx.Arc(centerX, iconCy, iconMaxSize * 1.3, 0, Math.PI * 2);
            ctx.Fill();
            RuneCurrencyRenderer.DrawIcon(ctx, centerX, iconCy, iconMaxSize, runeColor);

            DrawAspectLetter(ctx, centerX, iconCy, iconMaxSize, rewardDef);

            // Granted level from the result, at least 1 and capped at the max level.
            int grantedLevel = result?.NewLevel > 0 ? result.NewLevel : 1;
            if (grantedLevel > rewardDef.MaxLevel) grantedLevel = rewardDef.MaxLevel;
            string levelText = RuneCurrencyRenderer.FormatRuneLevel(grantedLevel, rewardDef.MaxLevel);
            string runeName = LocalizationUtils.GetSafeMatching(rewardDef.NameLangKey ?? "", rewardDef.Id);
            string attuneName = LocalizationUtils.GetSafeMatching("brinevan:attunement-" + rewardDef.Attunement, rewardDef.Attunement);
            // Any rarity other than the two listed, including null, is labelled Common.
            string rarityText = rewardDef.Rarity switch
            {
                "legendary" => LocalizationUtils.GetSafeMatching("brinevan:rarity-legendary", "Legendary"),
                "rare" => LocalizationUtils.GetSafeMatching("brinevan:rarity-rare", "Rare"),
                _ => LocalizationUtils.GetSafeMatching("brinevan:rarity-common", "Common"),
            };
            // The comparison is exact and case-sensitive, so every type other than "core" is
            // labelled Shard.
            string typeText = rewardDef.Type == "core"
                ? LocalizationUtils.GetSafeMatching("brinevan:runes-core", "Core")
                : LocalizationUtils.GetSafeMatching("brinevan:runes-shard", "Shard");

            double yText = iconCy + iconMaxSize + GuiElement.scaled(24);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(20));
            ctx.SetSourceRGBA(runeColor.R, runeColor.G, runeColor.B, 1.0);
            TextExtents extTitle = ctx.TextExtents(runeName);
            ctx.MoveTo(centerX - extTitle.Width / 2, yText);
            ctx.ShowText(runeName);
            yText += GuiElement.scaled(28);

            if (!string.IsNullOrEmpty(levelText))
            {
                ctx.SetFontSize(GuiElement.scaled(14));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.95);
                TextExtents extLevel = ctx.TextExtents(levelText);
                ctx.MoveTo(centerX - extLevel.Width / 2, yText);
                ctx.ShowText(levelText);
                yText += GuiElement.scaled(24);
            }

            double metaTextY = yText;
            // The type, attunement and rarity line is drawn only if its baseline is still inside
            // the clipped area.
            if (metaTextY <= innerBottom)
            {
                ctx.SetFontSize(GuiElement.scaled(12));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.8);
                string metaStr = $"{typeText}  |  {attuneName}  |  {rarityText}";
                TextExtents extMeta = ctx.TextExtents(metaStr);
                ctx.MoveTo(centerX - extMeta.Width / 2, metaTextY);
                ctx.ShowText(metaStr);
                yText = metaTextY + GuiElement.scaled(32);
            }

            // Description and effects: stop drawing lines once they would run past the panel bottom.
            double ex = x + pad;
            double maxW = w - 2 * pad;

            // The fallback is empty, so a def without a description skips the block.
            string desc = LocalizationUtils.GetSafeMatching(rewardDef.DescriptionLangKey ?? "", "");
            if (!string.IsNullOrWhiteSpace(desc))
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(12));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.92);
                yText = DrawTextBlock(ctx, desc, ex, yText, maxW, GuiElement.scaled(16), innerBottom) + GuiElement.scaled(4);
            }

            if (rewardDef.Effects?.Count > 0)
            {
                foreach (var effect in rewardDef.Effects)
                {
                    // Stops before a bullet whose first line would cross the bottom. DrawTextBlock
                    // also cuts wrapped lines at the same limit.
                    if (yText + GuiElement.scaled(14) > innerBottom) { break; }
                    // The value at the granted level is base + perLevel × (level − 1). Base 2,
                    // per-level 0.5 and level 3 give 3; at max level 5 the arrow part shows 4.
                    float val = effect.BaseValue + (effect.ValuePerLevel * (grantedLevel - 1));
                    bool isPct = RuneTooltipHelper.IsPercentStat(effect.Stat);
                    string stColor = LocalizationUtils.GetSafeMatching("brinevan:stat-" + effect.Stat, effect.Stat);
                    string valStr = RuneTooltipHelper.FormatStat(val, isPct);
                    if (grantedLevel < rewardDef.MaxLevel)
                    {
                        float maxVal = effect.BaseValue + (effect.ValuePerLevel * (rewardDef.MaxLevel - 1));
                        valStr += " -> " + RuneTooltipHelper.FormatStat(maxVal, isPct);
                    }
                    // A growth suffix is added only for effects that change per level.
                    string growthStr = effect.ValuePerLevel != 0 ? " (" + RuneTooltipHelper.FormatStat(effect.ValuePerLevel, isPct) + LocalizationUtils.GetSafeMatching("brinevan:runes-tooltip-per-level", "/lvl") + ")" : "";
                    string line = $"{stColor}: {valStr}{growthStr}";
                    ctx.SetSourceRGBA(runeColor.R, runeColor.G, runeColor.B, 0.85);
                    ctx.Arc(ex + GuiElement.scaled(5), yText - GuiElement.scaled(4), GuiElement.scaled(3), 0, Math.PI * 2);
                    ctx.Fill();
                    ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.9);
                    // Bullet text is indented 14 scaled units past the dot and wrapped to the
                    // remaining width.
                    yText = DrawTextBlock(ctx, line, ex + GuiElement.scaled(14), yText, maxW - GuiElement.scaled(14), GuiElement.scaled(15), innerBottom);
                }
            }

            ctx.Restore();
        }

        /// <summary>Compact: large "?" at idle, and the same Rune Core icon + name + level only on success.</summary>
        void DrawCompactIdle(Context ctx, double x, double y, double w, double h, RGBA color)
        {
            double cx = x + w / 2;
            double cy = y + h / 2 - GuiElement.scaled(10);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(56));
            ctx.SetSourceRGBA(color.R, color.G, color.B, 0.2);
            // The "?" is drawn at 20% alpha and centred from its measured extents. It also appears
            // after failures in compact mode.
            var te = ctx.TextExtents("?");
            ctx.MoveTo(cx - te.Width / 2, cy + te.Height / 2);
            ctx.ShowText("?");
        }

        void DrawCompactRewardInfo(Context ctx, double x, double y, double w, double h, RGBA color)
        {
            // Uses the same reward-def fallback as the full card, but draws the core icon
            // renderer's icon, applies no clip, and shows no effects or description.
            string rewardId = result?.RewardRuneId;
            RuneDef rewardDef = !string.IsNullOrWhiteSpace(rewardId) ? runeSystem?.GetDef(rewardId) : null;
            if (rewardDef == null) rewardDef = runeDef;
            if (rewardDef == null) return;

            RGBA runeColor = RuneCurrencyRenderer.GetRuneColor(rewardDef, rewardDef.Attunement);
            double cx = x + w / 2;
            double cy = y + h / 2 - GuiElement.scaled(26);
            double iconMaxSize = Math.Min(w, h) * 0.22;
            iconMaxSize = Math.Min(iconMaxSize, GuiElement.scaled(64));
            // The metadata line is drawn only when its baseline stays at or above 40 scaled units
            // from the bottom.
            double presetY = y + h - GuiElement.scaled(40);
            ctx.SetSourceRGBA(runeColor.R, runeColor.G, runeColor.B, 0.15);
            ctx.Arc(cx, cy, iconMaxSize * 1.3, 0, Math.PI * 2);
            ctx.Fill();
            RuneCoreIconRenderer.DrawCoreIcon(ctx, cx, cy, iconMaxSize, rewardDef, runeColor);
            int grantedLevel = result?.NewLevel > 0 ? result.NewLevel : 1;
            if (grantedLevel > rewardDef.MaxLevel) grantedLevel = rewardDef.MaxLevel;
            string levelText = RuneCurrencyRenderer.FormatRuneLevel(grantedLevel, rewardDef.MaxLevel);
            string runeName = LocalizationUtils.GetSafeMatching(rewardDef.NameLangKey ?? "", rewardDef.Id);
            string attuneName = LocalizationUtils.GetSafeMatching("brinevan:attunement-" + rewardDef.Attunement, rewardDef.Attunement);
            string rarityText = rewardDef.Rarity switch
            {
                "legendary" => LocalizationUtils.GetSafeMatching("brinevan:rarity-legendary", "Legendary"),
                "rare" => LocalizationUtils.GetSafeMatching("brinevan:rarity-rare", "Rare"),
                _ => LocalizationUtils.GetSafeMatching("brinevan:rarity-common", "Common"),
            };
            string typeText = rewardDef.Type == "core"
                ? LocalizationUtils.GetSafeMatching("brinevan:runes-core", "Core")
                : LocalizationUtils.GetSafeMatching("brinevan:runes-shard", "Shard");
            double yText = cy + iconMaxSize + GuiElement.scaled(22);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(18));
            ctx.SetSourceRGBA(runeColor.R, runeColor.G, runeColor.B, 1.0);
            TextExtents et = ctx.TextExtents(runeName);
            ctx.MoveTo(cx - et.Width / 2, yText);
            ctx.ShowText(runeName);
            if (!string.IsNullOrEmpty(levelText))
            {
                ctx.SetFontSize(GuiElement.scaled(14));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.95);
                TextExtents euv = ctx.TextExtents(levelText);
                ctx.MoveTo(cx - euv.Width / 2, yText + GuiElement.scaled(24));
                ctx.ShowText(levelText);
            }
            // The metadata line sits 46 units below the name whether or not a level line was
            // drawn.
            double meta = yText + GuiElement.scaled(46);
            if (meta <= presetY)
            {
                ctx.SetFontSize(GuiElement.scaled(12));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.8);
                string metaStr = $"{typeText}  |  {attuneName}  |  {rarityText}";
                TextExtents em = ctx.TextExtents(metaStr);
                ctx.MoveTo(cx - em.Width / 2, meta);
                ctx.ShowText(metaStr);
            }
        }

        /// <summary>Cuts a text line with a trailing ellipsis when it exceeds maxW, so nothing spills past the panel boundary.</summary>
        static string Ellipsize(Context ctx, string text, double maxW)
        {
            // Text that already fits is returned unchanged.
            if (ctx.TextExtents(text).Width <= maxW) return text;
            const string ell = "…";
            double ellW = ctx.TextExtents(ell).Width;
            // Returns an empty string when not even the ellipsis fits.
            if (maxW < ellW) return "";
            int i = 0, j = text.Length;
            while (i < j)
            {
                // Binary search for the longest prefix that fits with the ellipsis. Rounding mid
                // up keeps the loop moving when i = mid; for a length of 10 the first probe is 5.
                int mid = (i + j + 1) / 2;
                string cand = text.Substring(0, mid) + ell;
                if (ctx.TextExtents(cand).Width <= maxW) i = mid; else j = mid - 1;
            }
            return i > 0 ? text.Substring(0, i) + ell : text;
        }

        /// <summary>Draws plain left-aligned wrapped text, stops at maxY, and returns the next y.</summary>
        static double DrawTextBlock(Context ctx, string text, double x, double y, double maxW, double lineH, double maxY = double.MaxValue)
        {
            var lines = PlayerProfileDrawing.WrapText(ctx, text, maxW);
            foreach (var line in lines)
            {
                // The test is made before drawing, so a line whose baseline equals maxY is still
                // drawn. The returned y is the position below the last drawn line.
                if (y > maxY) { break; }
                ctx.MoveTo(x, y);
                ctx.ShowText(line);
                y += lineH;
            }
            return y;
        }

        /// <summary>Draws centered wrapped text, stops at maxY, and returns the next y.</summary>
        static double DrawCenteredTextBlock(Context ctx, string text, double x, double y, double maxW, double lineH, double maxY = double.MaxValue)
        {
            var lines = PlayerProfileDrawing.WrapText(ctx, text, maxW);
            foreach (var line in lines)
            {
                if (y > maxY) { break; }
                TextExtents te = ctx.TextExtents(line);
                // Each line is centred within maxW starting at x, not around x.
                ctx.MoveTo(x + (maxW - te.Width) / 2, y);
                ctx.ShowText(line);
                y += lineH;
            }
            return y;
        }

        /// <summary>Greedily word-wraps text to maxWidth, returning the wrapped lines.</summary>
        static List<string> WrapHint(Context ctx, string text, double maxWidth)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            // Splits on spaces only and drops empty pieces. A single word wider than maxWidth gets
            // a line of its own and is not broken.
            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var current = new System.Text.StringBuilder();
            foreach (var word in words)
            {
                string candidate = current.Length > 0 ? $"{current} {word}" : word;
                if (ctx.TextExtents(candidate).Width <= maxWidth)
                {
                    if (current.Length > 0) current.Append(' ');
                    current.Append(word);
                }
                else
                {
                    // A word that does not fit closes the current line and starts the next one.
                    if (current.Length > 0) lines.Add(current.ToString());
                    current.Clear();
                    current.Append(word);
                }
            }
            if (current.Length > 0) lines.Add(current.ToString());
            return lines;
        }

        void StartLoopSound()
        {
            try
            {
                // Stopping first keeps a single loop even if TryStart runs again while a sound is
                // alive.
                StopLoopSound();
                loopSound = capi.World.LoadSound(new SoundParams
                {
                    Location = new AssetLocation("brinevan", "sounds/rune-awakening"),
                    ShouldLoop = true,
                    Volume = 0.4f,
                    Range = 16,
                    Pitch = 1,
                });
                // LoadSound may return null, so Start is only called on a loaded sound. Any
                // exception is logged and swallowed so the opening continues without audio.
                loopSound?.Start();
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[RuneAwakeningCasePanel] non-critical GUI operation failed: {0}", ex);
            }
        }

        void StopLoopSound()
        {
            try
            {
                if (loopSound != null)
                {
                    loopSound.Stop();
                    loopSound.Dispose();
                    // Clearing the reference makes repeated calls do nothing.
                    loopSound = null;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[RuneAwakeningCasePanel] non-critical GUI operation failed: {0}", ex);
            }
        }

        void UnregisterTick()
        {
            if (tickId == 0) return;
            try { capi.Event.UnregisterGameTickListener(tickId); }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[RuneAwakeningCasePanel] UnregisterTick failed: {0}", ex); }
            // The sentinel is cleared even when unregistering throws, so the next TryStart
            // registers a new listener.
            tickId = 0;
        }

        void ScheduleReopen()
        {
            // Does nothing when reopening is already allowed, when there is no client API, or when
            // a callback under this constant key is reported pending.
            if (canReopen || capi == null) return;
            if (Services.QuestDeferred.IsPending("rune-awakening-reopen")) return;
            Services.QuestDeferred.Schedule("rune-awakening-reopen", () =>
            {
                // Runs once after 3000 ms and then notifies both reopen and redraw listeners.
                canReopen = true;
                OnCanReopenChanged?.Invoke();
                NotifyRedraw();
            }, (int)(ReopenDelaySeconds * 1000));
        }

        void CancelReopenCallback()
        {
            // Cancels by the same constant key that ScheduleReopen uses.
            Services.QuestDeferred.Cancel("rune-awakening-reopen");
        }

        void NotifyRedraw() => OnRedrawNeeded?.Invoke();
    }
}
