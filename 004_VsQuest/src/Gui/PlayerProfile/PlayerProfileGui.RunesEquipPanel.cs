/*
 * Draws the equip half of the runes tab in the player profile dialog. It renders the equipped core
 * as a central node, its ability slots as circles on an arch above, and aspect (shard) slots
 * below, joined to the core by faint curves. Each draw rebuilds the hit-test lists
 * `_runeSlotBounds` and `_runeAbilityBounds`, which drive hover tooltips here and slot lookups
 * elsewhere. It also shows a synergy line that is recomputed only when `_runeSynergyDirty` is set,
 * plus the own player's equip cooldown. Tooltip text for ability slots is built in
 * `BuildAbilityDiamondTooltip`, and small path helpers supply the shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Fills four label fields at most once: `_runeCoreLabel` being null is the only trigger,
        /// so all four are fetched together on the first call and skipped afterwards while it stays
        /// set.
        /// </summary>
        private void EnsureRuneLabels()
        {
            if (_runeCoreLabel != null) return;
            _runeCoreLabel = L("brinevan:runes-core");
            _runeShardLabel = L("brinevan:runes-shard");
            _runeSynergyNoneText = L("brinevan:runes-synergy-none");
            _runeLockedText = L("brinevan:runes-locked");
        }

        /// <summary>
        /// Resets the per-frame hit-test state, then splits the area into a left equip panel of 42%
        /// width and a right collection panel that takes the rest. For example, with w=1000,
        /// tabPad=10 and innerPad=8, leftW=420, rightX=x+438 and rightW=1000-420-8-20=552.
        /// </summary>
        private void DrawRunesTab(Context ctx, double x, double y, double w, double h)
        {
            var tabPad = GuiElement.scaled(ContentPad);
            var innerPad = GuiElement.scaled(DialogTopMargin);
            _runeCardBounds.Clear();

            // A new 3-by-4 array replaces the previous filter button bounds on every draw, so
            // rectangles from an earlier frame are never reused.
            _runeFilterButtonBounds = new double[3, 4];

            _runeSlotBounds.Clear();
            _runeAbilityBounds.Clear();

            double leftW = w * 0.42;
            double topH = h - tabPad * 2;
            double leftX = x + tabPad, leftY = y + tabPad;
            DrawRunesEquipPanel(ctx, leftX, leftY, leftW, topH);

            double rightX = leftX + leftW + innerPad;
            double rightW = w - leftW - innerPad - tabPad * 2;
            double rightH = h - tabPad * 2;
            double rightY = y + tabPad;
            DrawRunesCollectionPanel(ctx, rightX, rightY, rightW, rightH);
        }

        /// <summary>
        /// Draws the equip panel and records the bounds of every slot and ability it draws. It
        /// clears both bound lists again itself, so it gives the same lists whether or not
        /// `DrawRunesTab` called it.
        /// </summary>
        private void DrawRunesEquipPanel(Context ctx, double x, double y, double w, double h)
        {
            double cornerR = GuiElement.scaled(4);
            _runeSlotBounds.Clear();
            _runeAbilityBounds.Clear();

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, cornerR, ArcanumGuiTheme.SurfaceCard.WithAlpha(0.35));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, cornerR,
                ArcanumGuiTheme.BorderShadow.WithAlpha(0.4), GuiElement.scaled(1));

            // The rune system may be null; `registry` then becomes null, and every registry lookup
            // below is guarded for that case.
            var rs = GetRuneSystem();
            var displayRuneState = GetDisplayRuneState();
            var registry = rs?.Registry;

            // Pre-fetch localized labels
            EnsureRuneLabels();

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 0.9);
            ctx.MoveTo(x + GuiElement.scaled(12), y + GuiElement.scaled(26));
            ctx.ShowText(L("brinevan:runes-equipped"));

            // Level is 0 when there is no display state or no equipped core; otherwise it is the
            // stored level of the equipped core id.
            int level = (displayRuneState != null && !string.IsNullOrWhiteSpace(displayRuneState.EquippedCore)) ? displayRuneState.GetLevel(displayRuneState.EquippedCore) : 0;
            RuneDef coreDef = null;
            RuneDef baseCoreDef = null;
            if (displayRuneState != null && !string.IsNullOrWhiteSpace(displayRuneState.EquippedCore) && registry != null)
            {
                registry.TryGetValue(displayRuneState.EquippedCore, out coreDef);
                registry.TryGetValue(displayRuneState.EquippedCore, out baseCoreDef);
            }
            
            // Falls back to an empty list, so the indexing and `ToDictionary` calls below also
            // work with no core.
            var abilities = baseCoreDef?.ActiveAbilities ?? new List<RuneActiveAbilityDef>();
            int abilitySlots = RuneSystem.GetMaxAbilitySlotsForDef(coreDef, level);
            int aspectSlots = RuneSystem.GetMaxAspectSlotsForDef(coreDef, level);
            // This slot count is taken at the core's `MaxLevel` (0 with no core), so the layout
            // reserves every aspect slot the core can ever open. Slots not open at the current
            // level are drawn as blocked.
            int maxPossibleAspectSlots = RuneSystem.GetMaxAspectSlotsForDef(coreDef, coreDef?.MaxLevel ?? 0);

            double nodeR = GuiElement.scaled(42), silR = GuiElement.scaled(30);
            double abilityR = GuiElement.scaled(19);
            // The core node is centred horizontally and sits slightly above the vertical middle
            // (48% of the height).
            double cx = x + w / 2, cy = y + h * 0.48;

            double abPitchX = abilityR + GuiElement.scaled(10);
            double abPitchY = abilityR + GuiElement.scaled(8);
            double abPitchY2 = abilityR + GuiElement.scaled(6);
            // Five ability positions relative to (cx, asOuterY), where a negative y moves a
            // position up. The centre one is highest, the inner pair sits at row height, and the
            // outer pair drops by `abPitchY2`, forming an arch over the core.
            var abHexOffsets = new[]
            {
                (-abPitchX * 2, abPitchY2),
                (-abPitchX,     0.0),
                (0.0,          -abPitchY),
                ( abPitchX,     0.0),
                ( abPitchX * 2, abPitchY2),
            };

            // The ability row sits above the core's top edge and the aspect row below its bottom
            // edge. Their different gaps (20 and 28 scaled units) are measured from the core rim.
            double asOuterY = cy - nodeR - GuiElement.scaled(20);
            double asInnerY = cy + nodeR + GuiElement.scaled(28);

            double asPitchX = silR + GuiElement.scaled(ContentPad);
            double asPitchY = silR + GuiElement.scaled(8);
            double asPitchY2 = silR + GuiElement.scaled(6);
            // The mirror of the ability arch: the centre aspect slot is lowest and the outer pair
            // is raised, so the aspects form a bowl under the core.
            var asHexOffsets = new[]
            {
                (-asPitchX * 2, -asPitchY2),
                (-asPitchX,    0.0),
                ( 0.0,          asPitchY),
                ( asPitchX,     0.0),
                ( asPitchX * 2, -asPitchY2),
            };

            // Custom layout for 4-slot cores
            if (maxPossibleAspectSlots == 4)
            {
                // With four possible slots the centring offset is (5-4)/2 = 0, so entries 0 to 3
                // are drawn: two side slots at row height and two lower slots half a pitch either
                // side of centre.
                asHexOffsets = new[]
                {
                    (-asPitchX,    0.0),
                    (-asPitchX * 0.5, asPitchY),
                    ( asPitchX * 0.5, asPitchY),
                    ( asPitchX,     0.0),
                    ( asPitchX * 1.5, 0.0)
                };
            }
            else if (maxPossibleAspectSlots == 5)
            {
                // With five slots the outer pair is pushed out to 1.6 pitches and up by 1.3 times
                // `asPitchY2`, plus 2 extra scaled units each way, to spread the ends of the bowl.
                double asExtraX = GuiElement.scaled(2);
                double asExtraY = GuiElement.scaled(2);
                asHexOffsets = new[]
                {
                    (-asPitchX * 1.6 - asExtraX, -asPitchY2 * 1.3 - asExtraY),
                    (-asPitchX, 0.0),
                    ( 0.0,       asPitchY),
                    ( asPitchX,  0.0),
                    ( asPitchX * 1.6 + asExtraX, -asPitchY2 * 1.3 - asExtraY)
                };
            }

            // Any shard array that is null or shorter than five is replaced by five nulls. A short
            // array's contents are therefore ignored, and reads up to index 4 cannot go out of
            // range.
            var currentAspects = displayRuneState?.EquippedShards;
            if (currentAspects == null || currentAspects.Length < 5) currentAspects = new string[5];

            // Case-insensitive sets of ability ids that equipped shards unlock or lock. Only open
            // slots (i < aspectSlots) are scanned, and shards missing from the registry contribute
            // nothing.
            var unlockedAbilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lockedAbilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int maxLevelBonus = 0;
            for (int i = 0; i < aspectSlots; i++)
            {
                string shardId = currentAspects[i];
                if (string.IsNullOrWhiteSpace(shardId)) continue;
                if (registry != null && registry.TryGetValue(shardId, out var shardDef))
                {
                    if (shardDef.CoreLevelBonus > 0) maxLevelBonus += shardDef.CoreLevelBonus;
                    foreach (var mod in shardDef.Modifiers ?? new List<RuneModifierDef>())
                    {
                        if (string.Equals(mod.Type, "unlock", StringComparison.OrdinalIgnoreCase)) unlockedAbilities.Add(mod.TargetAbility);
                        if (string.Equals(mod.Type, "lock", StringComparison.OrdinalIgnoreCase)) lockedAbilities.Add(mod.TargetAbility);
                    }
                }
            }

            // The effective level for unlock checks is the core level plus all positive shard
            // bonuses. For example, level 3 with two shards of bonus 1 gives 5, which opens an
            // ability whose UnlockLevel is 5.
            int addedLevels = maxLevelBonus;
            int maxCoreLevel = level + addedLevels;
            // Centres fewer slots inside the five-entry offset tables using integer division: 3
            // slots start at index 1 (using 1..3), 1 slot uses index 2 (the apex), and 4 slots
            // start at 0 (using 0..3). The indexing assumes slot counts between 0 and 5.
            int offsetAbility = (5 - abilitySlots) / 2;
            int offsetAspect = (5 - maxPossibleAspectSlots) / 2;

            // --- Draw connectors ---
            ctx.Save();
            // Every curve goes into one path that is stroked once after the loop, so all
            // connectors share this faint colour and width. Each curve runs from the bottom of an
            // ability circle to the core's upper rim, at 30% of the slot's horizontal offset. Both
            // control points sit at the vertical midpoint, which gives an S-shaped bend.
            ctx.SetSourceRGBA(ArcanumGuiTheme.BorderSilver.R, ArcanumGuiTheme.BorderSilver.G, ArcanumGuiTheme.BorderSilver.B, 0.12); // Fainter
            ctx.LineWidth = GuiElement.scaled(1.0);
            for (int i = 0; i < abilitySlots; i++)
            {
                int globalIdx = offsetAbility + i;
                double axx = cx + abHexOffsets[globalIdx].Item1;
                double ayy = asOuterY + abHexOffsets[globalIdx].Item2;
                double startX = axx, startY = ayy + abilityR;
                double endX = cx + abHexOffsets[globalIdx].Item1 * 0.3, endY = cy - nodeR * 0.7;

                double ctrlY = (startY + endY) / 2;
                ctx.MoveTo(startX, startY);
                ctx.CurveTo(startX, ctrlY, endX, ctrlY, endX, endY);
            }
            ctx.Stroke();
            ctx.Restore();

            // Aspect connectors run the other way, from the core's lower rim to the top of each
            // aspect slot. They cover every possible slot, including blocked ones.
            ctx.Save();
            ctx.SetSourceRGBA(ArcanumGuiTheme.BorderSilver.R, ArcanumGuiTheme.BorderSilver.G, ArcanumGuiTheme.BorderSilver.B, 0.15); // Fainter
            ctx.LineWidth = GuiElement.scaled(1.2);
            for (int i = 0; i < maxPossibleAspectSlots; i++)
            {
                int globalIdx = offsetAspect + i;
                double fxx = cx + asHexOffsets[globalIdx].Item1;
                double fyy = asInnerY + asHexOffsets[globalIdx].Item2;
                double startX = cx + asHexOffsets[globalIdx].Item1 * 0.3, startY = cy + nodeR * 0.7;
                double endX = fxx, endY = fyy - silR;

                double ctrlY = (startY + endY) / 2;
                ctx.MoveTo(startX, startY);
                ctx.CurveTo(startX, ctrlY, endX, ctrlY, endX, endY);
            }
            ctx.Stroke();
            ctx.Restore();

            // --- Draw Ability Diamonds ---
            for (int i = 0; i < abilitySlots; i++)
            {
                // Ability slot i shows the core definition's ability i; slots beyond that list
                // stay empty (null).
                int globalIdx = offsetAbility + i;
                double nx = cx + abHexOffsets[globalIdx].Item1, ny = asOuterY + abHexOffsets[globalIdx].Item2;
                var ab = i < abilities.Count ? abilities[i] : null;
                // Lock rules in order of precedence. A "lock" modifier always locks. Otherwise an
                // ability marked Locked and not named by an "unlock" modifier stays locked when
                // the core takes abilities from aspects. If it does not, it opens once
                // `maxCoreLevel` reaches its UnlockLevel, where a non-positive value counts as 1.
                // An ability not marked Locked is open at any level.
                bool locked = false;
                if (ab != null)
                {
                    if (lockedAbilities.Contains(ab.Id)) locked = true;
                    else if (ab.Locked && !unlockedAbilities.Contains(ab.Id))
                    {
                        if (coreDef?.AbilitiesFromAspects ?? false)
                            locked = true;
                        else
                        {
                            int reqLvl = ab.UnlockLevel > 0 ? ab.UnlockLevel : 1;
                            if (maxCoreLevel < reqLvl) locked = true;
                        }
                    }
                }
                // Hover is tested against the circle's bounding square, not the circle itself.
                bool hoverAb = IsHovering(nx - abilityR, ny - abilityR, abilityR * 2, abilityR * 2);
                bool fromAspects = coreDef?.AbilitiesFromAspects ?? false;
                bool hidden = ab != null && IsRuneAbilityHidden(ab.Id);
                DrawAbilityDiamond(ctx, nx, ny, abilityR, ab, locked, hoverAb, fromAspects, hidden);
                // Only slots holding an ability get hit bounds, so empty slots never show a
                // tooltip. The tuple carries the lock and aspect state that the tooltip pass below
                // needs.
                if (ab != null) _runeAbilityBounds.Add((nx - abilityR, ny - abilityR, abilityR * 2, abilityR * 2, ab.Id, ab.AbilityType, ab.NameLangKey, locked, fromAspects));
            }

            // --- Draw Aspect Hexes ---
            for (int i = 0; i < maxPossibleAspectSlots; i++)
            {
                int globalIdx = offsetAspect + i;
                double fx = cx + asHexOffsets[globalIdx].Item1, fy = asInnerY + asHexOffsets[globalIdx].Item2;
                // Slots at or past the current open count are drawn blocked with no shard id.
                // Every slot is still recorded with its index i, blocked or not.
                bool isBlocked = i >= aspectSlots;
                string id = !isBlocked && currentAspects.Length > i ? currentAspects[i] : null;
                bool hoverAs = IsHovering(fx - silR, fy - silR, silR * 2, silR * 2);

                DrawRuneSlot(ctx, fx, fy, silR, id, registry, displayRuneState, i, hoverAs, isBlocked);
                _runeSlotBounds.Add((fx - silR, fy - silR, silR * 2, silR * 2, i));
            }

            // --- Draw Core ---
            string coreId = displayRuneState?.EquippedCore;
            // The core's bounds square is recorded with index -1, the same value passed to
            // `DrawRuneSlot` to mark the core instead of an aspect slot.
            double coreCx = cx - nodeR, coreCy = cy - nodeR, coreCw = nodeR * 2;
            bool hoverCore = IsHovering(coreCx, coreCy, coreCw, coreCw);
            DrawRuneSlot(ctx, cx, cy, nodeR, coreId, registry, displayRuneState, -1, hoverCore, false);
            _runeSlotBounds.Add((coreCx, coreCy, coreCw, coreCw, -1));

            // Tooltips
            var resolved = rs?.ResolveAbilities(displayRuneState);
            // Resolved abilities are keyed by id case-insensitively; when an id repeats, the first
            // entry is kept.
            var resolvedById = new Dictionary<string, ResolvedAbility>(StringComparer.OrdinalIgnoreCase);
            if (resolved?.Abilities != null)
                foreach (var ra in resolved.Abilities) if (!resolvedById.ContainsKey(ra.Id)) resolvedById[ra.Id] = ra;
            // The core's ability ids must be unique ignoring case, because `ToDictionary` throws
            // on a duplicate key.
            var baseById = abilities.ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);

            // Only the first hovered ability sets the tooltip. Its position is converted to
            // content-relative coordinates by subtracting the content draw origin.
            foreach (var (abX, abY, abW, abH, abId, abType, abNK, abLocked, abAspects) in _runeAbilityBounds)
            {
                if (IsHovering(abX, abY, abW, abH))
                {
                    bool hiddenAb = IsRuneAbilityHidden(abId);
                    string txt = BuildAbilityDiamondTooltip(abId, abNK, abLocked, abAspects, baseById, resolvedById, hiddenAb);
                    SetTooltip(txt, abX - contentDrawX, abY - contentDrawY);
                    break;
                }
            }

            if (displayRuneState != null && registry != null)
            {
                // Synergy text is cached between frames and rebuilt only when the dirty flag is
                // set, which this block then clears. It counts open slots holding a registered
                // shard (populated) and, among those, shards whose attunement equals the core's
                // (matching).
                if (_runeSynergyDirty)
                {
                    _runeSynergyDirty = false;
                    int matching = 0, populated = 0;
                    string coreAtt = null;
                    if (!string.IsNullOrWhiteSpace(displayRuneState.EquippedCore) && registry.TryGetValue(displayRuneState.EquippedCore, out var synCoreDef))
                        coreAtt = synCoreDef.Attunement;

                    for (int i = 0; i < aspectSlots; i++)
                    {
                        string shardId = currentAspects[i];
                        if (!string.IsNullOrWhiteSpace(shardId) && registry.TryGetValue(shardId, out var shardDef))
                        {
                            populated++;
                            if (!string.IsNullOrWhiteSpace(coreAtt) && string.Equals(shardDef.Attunement, coreAtt, StringComparison.OrdinalIgnoreCase))
                                matching++;
                        }
                    }

                    // Synergy needs a core attunement that is not "neutral" and at least one
                    // populated slot; it is active when at least one shard matches. Each match
                    // adds 6.7, so three matches give "20.1". With no attunement or no shards the
                    // text asks for a set; every other case, including a neutral core with shards,
                    // reports a mismatch.
                    bool synEnabled = !string.IsNullOrWhiteSpace(coreAtt) && !string.Equals(coreAtt, "neutral", StringComparison.OrdinalIgnoreCase) && populated > 0;
                    _runeSynergyActive = synEnabled && matching > 0;

                    if (synEnabled && matching > 0)
                    {
                        float bonus = matching * 6.7f;
                        // The attunement's display name comes from a key built from its id, with
                        // the raw attunement passed as the fallback.
                        string attCap = LocalizationUtils.GetSafe("brinevan:attunement-" + coreAtt, coreAtt);
                        _runeSynergyText = LocalizationUtils.GetSafe(
                            "brinevan:runes-synergy-active",
                            attCap,
                            bonus.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    else if (string.IsNullOrWhiteSpace(coreAtt) || populated == 0)
                    {
                        _runeSynergyText = LocalizationUtils.GetSafe("brinevan:runes-synergy-needs-set");
                    }
                    else
                    {
                        _runeSynergyText = LocalizationUtils.GetSafe("brinevan:runes-synergy-mismatch");
                    }
                }

                ctx.SetFontSize(GuiElement.scaled(11));
                // Active synergy is drawn in the bright accent at full alpha; otherwise it uses
                // muted text at half alpha.
                ctx.SetSourceRGBA(_runeSynergyActive ? ArcanumGuiTheme.AccentBright.R : ArcanumGuiTheme.TextMuted.R,
                                 _runeSynergyActive ? ArcanumGuiTheme.AccentBright.G : ArcanumGuiTheme.TextMuted.G,
                                 _runeSynergyActive ? ArcanumGuiTheme.AccentBright.B : ArcanumGuiTheme.TextMuted.B,
                                 _runeSynergyActive ? 1.0 : 0.5);

                // The first line sits 20 scaled units above the panel bottom, and each further
                // '\n'-separated line moves 13 scaled units down.
                double synY = y + h - GuiElement.scaled(20);
                var synLines = _runeSynergyText?.Split('\n') ?? new[] { "" };
                foreach (var line in synLines)
                {
                    ctx.MoveTo(x + GuiElement.scaled(12), synY);
                    ctx.ShowText(line);
                    synY += GuiElement.scaled(13);
                }
            }

            // --- Cooldown Timer display ---
            if (!IsViewingOtherProfile)
            {
                // The countdown is estimated on the client: the remaining seconds reported at sync
                // time minus whole seconds elapsed since `ClientSyncMs`. For example, cd=30 synced
                // 12,400 ms ago gives 30-12=18. The result is clamped at 0, and nothing is drawn
                // once it reaches 0.
                var rsg = GetRuneSystem();
                int cd = rsg?.ClientEquipCooldownRemaining ?? 0;
                long lastSync = rsg?.ClientSyncMs ?? 0;

                if (cd > 0 && lastSync > 0 && capi != null)
                {
                    long elapsedSync = capi.World.ElapsedMilliseconds - lastSync;
                    int remainingSec = Math.Max(0, cd - (int)(elapsedSync / 1000));

                    if (remainingSec > 0)
                    {
                        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                        ctx.SetFontSize(GuiElement.scaled(11));
                        ctx.SetSourceRGBA(0.96, 0.56, 0.25, 0.9); // Lava-orange text

                        string txtCooldownKey = LocalizationUtils.GetSafeMatching("brinevan:runes-cooldown", "Cooldown: {0}");
                        string unitSec = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
                        // The seconds unit is appended after formatting. The text width is then
                        // used to right-align the timer on the same baseline as the panel title.
                        string txtCooldown = string.Format(txtCooldownKey, remainingSec) + unitSec;
                        var extents = ctx.TextExtents(txtCooldown);

                        ctx.MoveTo(x + w - extents.Width - GuiElement.scaled(DialogTopMargin), y + GuiElement.scaled(26));
                        ctx.ShowText(txtCooldown);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a multi-line tooltip. A locked slot on a core whose abilities come from aspects
        /// returns only a free-slot label. Otherwise the lines are: the name, then optional hidden
        /// and locked lines, cooldown and cast time, formatted parameters, and a right-click hint
        /// whose wording depends on the hidden state.
        /// </summary>
        private string BuildAbilityDiamondTooltip(string abId, string abNameKey, bool abLocked, bool abilitiesFromAspects,
                                                  IReadOnlyDictionary<string, RuneActiveAbilityDef> baseById,
                                                  IReadOnlyDictionary<string, ResolvedAbility> resolvedById,
                                                  bool hidden)
        {
            if (abilitiesFromAspects && abLocked) return LocalizationUtils.GetSafe("brinevan:runes-free-slot", "Free slot");
            // With no name key the ability id itself is used as the lookup key.
            string nameKey = abNameKey ?? abId;
            string name = LocalizationUtils.GetSafe(nameKey);
            var sb = new StringBuilder(name);
            if (hidden)
            {
                sb.Append('\n');
                sb.Append(LocalizationUtils.GetSafe("brinevan:rune-ability-hidden", "Hidden"));
            }
            if (abLocked)
            {
                sb.Append('\n');
                sb.Append(LocalizationUtils.GetSafe("brinevan:runes-tooltip-locked", "Locked"));
            }

            resolvedById.TryGetValue(abId, out var ra);
            baseById.TryGetValue(abId, out var rad);
            // Resolved values take priority over the base definition, with 0 when neither exists.
            // A value of zero or less adds no line.
            int cd = ra?.CooldownSeconds ?? rad?.CooldownSeconds ?? 0;
            float cast = ra?.CastTimeSec ?? rad?.CastTimeSec ?? 0;

            string unitSecStr = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");

            if (cd > 0)
            {
                sb.Append('\n');
                sb.Append(LocalizationUtils.GetSafe("brinevan:rune-tooltip-cd", "CD"));
                // Cooldown is shown as a whole number. Cast time uses one decimal through
                // interpolation, which follows the current culture, so the decimal separator may
                // vary.
                sb.Append($": {cd}{unitSecStr}");
            }
            if (cast > 0f)
            {
                sb.Append('\n');
                sb.Append(LocalizationUtils.GetSafe("brinevan:rune-tooltip-cast", "Cast"));
                sb.Append($": {cast:F1}{unitSecStr}");
            }

            // Parameters come from the resolved ability when it exists, else from the base
            // definition. An empty or whitespace result adds no line.
            var p = ra?.Params ?? rad?.Params;
            string stats = FormatAbilityParams(p);
            if (!string.IsNullOrWhiteSpace(stats))
            {
                sb.Append('\n');
                sb.Append(stats);
            }

            sb.Append('\n');
            string hintText = LocalizationUtils.GetSafe(hidden ? "brinevan:rune-ability-show-hint" : "brinevan:rune-ability-hide-hint", hidden ? "Right-click to show" : "Right-click to hide");
            // The hint line always ends the tooltip, with a fixed prefix placed before its text.
            sb.Append($"^#8F806A{hintText}");
            return sb.ToString();
        }

        private string FormatAbilityParams(IReadOnlyDictionary<string, float> p) => RuneTooltipHelper.FormatAbilityParams(p, false);

        /// <summary>
        /// Only builds the path, and the caller strokes or fills it. Six vertices 60° apart start
        /// straight up at -π/2, giving a pointy-top hexagon whose corners lie at distance r from
        /// the centre.
        /// </summary>
        private void DrawHexagon(Context ctx, double cx, double cy, double r)
        {
            for (int i = 0; i < 6; i++)
            {
                double angle = -Math.PI / 2 + i * (Math.PI / 3);
                double px = cx + r * Math.Cos(angle), py = cy + r * Math.Sin(angle);
                if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
            }
            ctx.ClosePath();
        }

        /// <summary>
        /// Only builds the path: vertices at top, right, bottom and left, each r from the centre.
        /// </summary>
        private void DrawDiamond(Context ctx, double cx, double cy, double r)
        {
            ctx.MoveTo(cx, cy - r);
            ctx.LineTo(cx + r, cy);
            ctx.LineTo(cx, cy + r);
            ctx.LineTo(cx - r, cy);
            ctx.ClosePath();
        }

        /// <summary>
        /// Only builds a full-circle path for the caller to stroke or fill.
        /// </summary>
        private void DrawCircle(Context ctx, double cx, double cy, double r)
        {
            ctx.Arc(cx, cy, r, 0, 2 * Math.PI);
            ctx.ClosePath();
        }

        /// <summary>
        /// Draws an ability slot as three circle layers and then a glyph: a 4-wide glow ring at
        /// r+2, an outline at r, and a fill at r-1. A free slot means the core's abilities come
        /// from aspects and the slot is empty or locked. Hover changes only the outline, while the
        /// hidden state overrides all three layers for slots holding an ability.
        /// </summary>
        private void DrawAbilityDiamond(Context ctx, double cx, double cy, double r, RuneActiveAbilityDef ability, bool locked, bool hover, bool abilitiesFromAspects = false, bool isHidden = false)
        {
            bool available = ability != null;
            // The free-slot branch below is checked before the locked one, so on aspect-driven
            // cores a locked ability shows the free-slot glyph instead of the lock.
            bool freeSlot = abilitiesFromAspects && (!available || locked);

            // Outer glow ring
            ctx.Save();
            DrawCircle(ctx, cx, cy, r + GuiElement.scaled(2));
            var glowColor = available ? (locked ? (freeSlot ? ArcanumGuiTheme.Accent.WithAlpha(0.08) : new RGBA(0.40, 0.30, 0.30, 0.10)) : ArcanumGuiTheme.Accent.WithAlpha(0.15)) : (freeSlot ? ArcanumGuiTheme.Accent.WithAlpha(0.08) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.04));
            if (isHidden && available) glowColor = ArcanumGuiTheme.BorderShadow.WithAlpha(0.05);
            ctx.SetSourceRGBA(glowColor.R, glowColor.G, glowColor.B, glowColor.A);
            ctx.LineWidth = GuiElement.scaled(4);
            ctx.Stroke();
            ctx.Restore();

            // Outline
            ctx.Save();
            DrawCircle(ctx, cx, cy, r);
            RGBA strokeColor = hover ? ArcanumGuiTheme.AccentBright.WithAlpha(0.7)
                : (freeSlot ? ArcanumGuiTheme.BorderSilverBright : (available ? (locked ? new RGBA(0.50, 0.35, 0.35, 0.50) : ArcanumGuiTheme.BorderSilverBright) : ArcanumGuiTheme.BorderShadow.WithAlpha(0.4)));
            if (isHidden && available) strokeColor = ArcanumGuiTheme.TextMuted.WithAlpha(0.4);
            ctx.SetSourceRGBA(strokeColor.R, strokeColor.G, strokeColor.B, strokeColor.A);
            ctx.LineWidth = GuiElement.scaled(1.5);
            ctx.Stroke();
            ctx.Restore();

            // Fill
            ctx.Save();
            DrawCircle(ctx, cx, cy, r - GuiElement.scaled(1));
            RGBA fillClr = available ? (locked ? (freeSlot ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.45) : ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.50)) : ArcanumGuiTheme.SurfaceCard) :
                (freeSlot ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.45) : ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.4));
            if (isHidden && available) fillClr = ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.55);
            ctx.SetSourceRGBA(fillClr.R, fillClr.G, fillClr.B, fillClr.A);
            ctx.Fill();
            ctx.Restore();

            // --- Vector Drawn Icon / Lock ---
            if (available && !locked)
            {
                // The icon renderer takes float coordinates; hidden abilities draw at 0.35 opacity
                // instead of 0.85.
                float fCx = (float)cx, fCy = (float)cy, fR = (float)r;
                ctx.Save();
                float opacity = isHidden ? 0.35f : 0.85f;
                var iconCol = new RGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, opacity);
                ctx.SetSourceRGBA(iconCol.R, iconCol.G, iconCol.B, iconCol.A);
                ctx.LineWidth = GuiElement.scaled(1.5);
                ctx.LineCap = LineCap.Round;
                ctx.LineJoin = LineJoin.Round;
                DrawAbilityIconVector(ctx, ability, fCx, fCy, fR, iconCol);
                ctx.Restore();
            }
            else if (freeSlot)
            {
                ctx.Save();
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.55);
                ctx.LineWidth = GuiElement.scaled(1.5);
                ctx.LineCap = LineCap.Round;
                ctx.LineJoin = LineJoin.Round;
                // The free-slot glyph is a ring at 45% of the slot radius with a filled dot a
                // quarter of that size.
                float sr = (float)(r * 0.45);
                ctx.Arc((float)cx, (float)cy, sr, 0, 2 * Math.PI);
                ctx.Stroke();
                ctx.Arc((float)cx, (float)cy, sr * 0.25f, 0, 2 * Math.PI);
                ctx.Fill();
                ctx.Restore();
            }
            else if (available && locked)
            {
                // Locked abilities on cores that do not take abilities from aspects show the lock
                // icon at 65% of the slot radius.
                CustomIconRegistry.TryDraw("vsquest:profile-lock", ctx, cx, cy, r * 0.65, ArcanumGuiTheme.TextMuted.WithAlpha(0.85));
            }
            else
            {
                // Empty slots outside aspect-driven cores get only a faint horizontal dash across
                // 80% of the radius.
                ctx.Save();
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.2);
                ctx.LineWidth = GuiElement.scaled(1.5);
                ctx.LineCap = LineCap.Round;
                float m = (float)(r * 0.4);
                ctx.MoveTo(cx - m, cy);
                ctx.LineTo(cx + m, cy);
                ctx.Stroke();
                ctx.Restore();
            }

            // Hide/Show Overlays
            if (isHidden && available && !locked)
            {
                ctx.Save();
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.65);
                ctx.LineWidth = GuiElement.scaled(1.2);
                ctx.LineCap = LineCap.Round;
                // Hidden, unlocked abilities get an X overlay whose arms reach 55% of the radius
                // diagonally from the centre.
                double d = r * 0.55;
                ctx.MoveTo(cx - d, cy - d);
                ctx.LineTo(cx + d, cy + d);
                ctx.MoveTo(cx + d, cy - d);
                ctx.LineTo(cx - d, cy + d);
                ctx.Stroke();
                ctx.Restore();
            }
        }

        private void DrawAbilityIconVector(Context ctx, RuneActiveAbilityDef def, float cx, float cy, float size, RGBA color)
        {
            RuneAbilityIconRenderer.DrawIcon(ctx, def, cx, cy, size, color);
        }

        /// <summary>
        /// Maps an attunement to a colour case-insensitively; fire and ember share one colour, as
        /// do ice and frost. A null value is treated as an empty string and, like any unlisted
        /// value, falls back to the theme's muted text colour.
        /// </summary>
        private RGBA GetAttunementColor(string attunement)
        {
            switch ((attunement ?? "").ToLowerInvariant())
            {
                case "void": return new RGBA(0.55, 0.35, 0.75, 0.85);
                case "fire":
                case "ember":
                    return new RGBA(0.85, 0.45, 0.25, 0.85);
                case "ice":
                case "frost":
                    return new RGBA(0.35, 0.65, 0.85, 0.85);
                case "storm": return new RGBA(0.75, 0.65, 0.25, 0.85);
                case "bone": return new RGBA(1.00, 1.00, 1.00, 0.85);
                case "sand": return new RGBA(1.00, 0.55, 0.16, 0.85);
                case "neutral": return new RGBA(0.9, 0.86, 0.78, 0.85);
                default: return ArcanumGuiTheme.TextMuted;
            }
        }
    }
}
