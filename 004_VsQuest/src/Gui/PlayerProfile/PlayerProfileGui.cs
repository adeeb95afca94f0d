/*
 * Holds the state of a player profile dialog with several tabs (achievements, bosses,
 * notifications, seals, leaderboard, quests, runes) and the achievement logic that feeds the
 * achievement tab. Achievement state comes from the local AchievementSystem for your own profile.
 * For another player's profile it comes from the server packet, copied into case-insensitive
 * caches on first use. EnsureAchievementMetadata turns the client catalog into titled metadata and
 * marks the projection dirty. RebuildAchievementProjection then filters and orders that metadata
 * into the AchDisplayData list used for drawing. RefreshCachedAchievementState patches single
 * entries of that list without reordering it, and the Cairo helpers paint the medallion and chest
 * icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Components;
using ArcanumLib.Gui.Theme;
using Cairo;
using VsQuest.Achievements;
using VsQuest.Gui.Icons;
using VsQuest.Gui.Icons.Glyphs;
using VsQuest.Quests;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        private int _achScrollOffset;
        private const double AchEntriesVisible = 7;
        /// <summary>
        /// A property rather than a field, so the row height is recomputed from the current GUI
        /// scale on every read.
        /// </summary>
        private static double AchEntryH => GuiElement.scaled(66);

        /// <summary>
        /// The list keeps catalog order; the dictionary below indexes the same objects by id,
        /// ignoring case. Both are replaced together in EnsureAchievementMetadata.
        /// </summary>
        private List<AchMetadata> _achievementMetadata;
        private Dictionary<string, AchMetadata> _achievementMetadataById;
        /// <summary>
        /// Set while a warmup task sits in the main-thread queue, so repeated calls enqueue only
        /// one task.
        /// </summary>
        private bool _achMetadataWarmupQueued;
        /// <summary>
        /// Output of RebuildAchievementProjection, already filtered and sorted;
        /// RefreshCachedAchievementState overwrites single entries in place.
        /// </summary>
        private List<AchDisplayData> _cachedAchDisplay;
        /// <summary>
        /// Each of these other-player caches is filled from _serverPacket the first time its getter
        /// runs. The getters never rebuild a non-null cache, so a newer packet shows only after the
        /// cache is set back to null.
        /// </summary>
        private Dictionary<string, bool> _otherPlayerUnlockedCache;
        private List<string> _otherPlayerShowcaseCache;
        private Dictionary<string, int> _otherPlayerProgressCache;
        private Dictionary<string, int> _otherPlayerTierCache;
        private Dictionary<string, long> _otherPlayerUnlockedAtCache;

        private int _bossScrollOffset;
        private const double BossCardH = 64;
        private string _bossFilterCategory = null;
        private bool _bossSortByName = false;
        private string _cachedBossKey;

        private bool _notifyOpen;
        /// <summary>
        /// Unlike ShowcaseSlotH, the button size is scaled once, when the dialog object is
        /// constructed.
        /// </summary>
        private (double x, double y, double size) _notifyGearBtn = (0, 0, GuiElement.scaled(30));
        private double _notifyScroll;
        private double _notifyMaxScroll;
        private static double ShowcaseSlotH => GuiElement.scaled(58);
        private bool _dlHooked;
        private bool _dlConfirmUnlink;
        private bool _dlCopied;

        private bool recomposeQueued;
        private int curTab;
        private QuestSystem questSystem;
        private List<ProfileTabProvider> _customTabs;
        private double contentDrawX;
        private double contentDrawY;
        private double contentDrawW;
        private double contentDrawH;
        private double _contentOffsetX;
        private double _contentOffsetY;
        private double sidebarDrawX;
        private double sidebarDrawY;
        private double sidebarDrawW;
        private double sidebarDrawH;
        private double _leadersBtnX;
        private double _leadersBtnY;
        private double _leadersBtnW;
        private double _leadersBtnH;
        private const double SidebarW = 170;
        private const double HeaderH = 78;
        private const double ContentPad = 16;
        private const double DialogTopMargin = 12;
        private bool _draggingScrollbar;
        private double _scrollThumbGrabOffset;
        /// <summary>
        /// Geometry of the vertical scrollbar plus the content and view sizes and row height used
        /// to map thumb position to scroll offset; the string tags which list it belongs to. The
        /// horizontal bar below uses the same shape.
        /// </summary>
        private (double barX, double barY, double barW, double barH, double contentSize, double viewSize, double rowH, string contentType) _scrollBarBounds;
        private bool _draggingHorizontalScrollbar;
        private double _hScrollThumbGrabOffset;
        private (double barX, double barY, double barW, double barH, double contentSize, double viewSize, double rowH, string contentType) _horizontalScrollBarBounds;
        private int _sealScrollOffset;
        private int _sealDetailScrollOffset;
        private string _selectedSealId;
        private bool _showingSealDetail;
        private double _sealEquipBtnX;
        private double _sealEquipBtnY;
        private double _sealEquipBtnW;
        private double _sealEquipBtnH;
        private string _sealEquipTitleId;
        private List<PlayerProfileBossEntry> _cachedBossList;
        private PlayerProfilePacket _cachedBossPacket;
        private string _tooltipText;
        private double _tooltipX;
        private double _tooltipY;
        private string _lastHoverKey;
        private List<CollectionDto> _sealCollectionsCache;
        private Dictionary<string, bool> _sealCompletionCache;
        private int _leaderScrollOffset;
        private List<LeaderboardEntry> _cachedLeaderEntries;
        private string _cachedLeaderCategory;
        private const double LeaderEntryH = 36;
        private PlayerProfilePacket _serverPacket;
        private string _viewingPlayerUid;
        private PlayerProfileCoreConfig _profileCfgCache;
        /// <summary>
        /// Nullable so that null can mean the presence of that data has not been checked yet,
        /// separate from a known true or false.
        /// </summary>
        private bool? _hasBossData;
        private bool? _hasSealData;
        private bool? _hasAchievementData;
        private bool? _hasRuneData;
        private const string ContentDrawKey = "profile-content";
        private bool redrawQueued;
        private bool _contentRedrawQueued;
        private bool _frameRedrawQueued;
        private bool _sidebarRedrawQueued;
        private ElementBounds _bgBounds;
        private bool _profileHoverWarmupQueued;
        private bool _profileHoverWarmed;
        private bool _warmingOverviewHover;
        private bool _warmingSealHover;
        private const int TooltipDelayMs = 220;
        private bool _customTooltipShown;
        private bool _archaicAnimVisible;
        private long _archaicAnimTickId;

        /// <summary>
        /// True only when a uid is set and it differs, ignoring case, from the local player's uid;
        /// a null or empty uid means the dialog shows your own profile.
        /// </summary>
        public bool IsViewingOtherProfile => !string.IsNullOrEmpty(_viewingPlayerUid) && !string.Equals(_viewingPlayerUid, capi.World.Player.PlayerUID, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For another profile, builds an id-to-true map from the packet's unlocked id list, with
        /// duplicate ids collapsing to one key. For your own profile, returns the system's live
        /// map. Every null case yields an empty dictionary.
        /// </summary>
        private IReadOnlyDictionary<string, bool> GetDisplayUnlocked(AchievementSystem achSystem)
        {
            if (IsViewingOtherProfile)
            {
                // The cache is built only once the packet carries the list; until then it stays
                // null, so a later call can still pick the list up.
                if (_otherPlayerUnlockedCache == null && _serverPacket?.UnlockedAchievementIds != null)
                {
                    _otherPlayerUnlockedCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    foreach (var id in _serverPacket.UnlockedAchievementIds) _otherPlayerUnlockedCache[id] = true;
                }
                // The fallback is a new empty dictionary on each call and is not stored.
                return _otherPlayerUnlockedCache ?? new Dictionary<string, bool>();
            }
            if (achSystem == null) return new Dictionary<string, bool>();
            return achSystem.ClientUnlocked ?? new Dictionary<string, bool>();
        }

        private IReadOnlyDictionary<string, int> GetDisplayProgress(AchievementSystem achSystem)
        {
            if (IsViewingOtherProfile)
            {
                // Copies the packet map with a case-insensitive comparer. If the packet holds two
                // keys that differ only by case, this constructor throws ArgumentException.
                if (_otherPlayerProgressCache == null && _serverPacket?.AchievementProgress != null) _otherPlayerProgressCache = new Dictionary<string, int>(_serverPacket.AchievementProgress, StringComparer.OrdinalIgnoreCase);
                return _otherPlayerProgressCache ?? new Dictionary<string, int>();
            }
            if (achSystem == null) return new Dictionary<string, int>();
            return achSystem.ClientProgress ?? new Dictionary<string, int>();
        }

        private IReadOnlyDictionary<string, int> GetDisplayTier(AchievementSystem achSystem)
        {
            if (IsViewingOtherProfile)
            {
                if (_otherPlayerTierCache == null && _serverPacket?.AchievementTiers != null) _otherPlayerTierCache = new Dictionary<string, int>(_serverPacket.AchievementTiers, StringComparer.OrdinalIgnoreCase);
                return _otherPlayerTierCache ?? new Dictionary<string, int>();
            }
            if (achSystem == null) return new Dictionary<string, int>();
            return achSystem.ClientTier ?? new Dictionary<string, int>();
        }

        private IReadOnlyDictionary<string, long> GetDisplayUnlockedAt(AchievementSystem achSystem)
        {
            if (IsViewingOtherProfile)
            {
                if (_otherPlayerUnlockedAtCache == null && _serverPacket?.AchievementUnlockedAt != null) _otherPlayerUnlockedAtCache = new Dictionary<string, long>(_serverPacket.AchievementUnlockedAt, StringComparer.OrdinalIgnoreCase);
                return _otherPlayerUnlockedAtCache ?? new Dictionary<string, long>();
            }
            if (achSystem == null) return new Dictionary<string, long>();
            return achSystem.ClientUnlockedAt ?? new Dictionary<string, long>();
        }

        private IReadOnlyList<string> GetDisplayShowcase(AchievementSystem achSystem)
        {
            if (IsViewingOtherProfile)
            {
                // Unlike the other getters, this caches an empty list when the packet has no
                // showcase, so later packets are ignored until the field is reset. It also stores
                // the packet's own list object, not a copy.
                if (_otherPlayerShowcaseCache == null) _otherPlayerShowcaseCache = _serverPacket?.ShowcaseAchievementIds ?? new List<string>();
                return _otherPlayerShowcaseCache;
            }
            if (achSystem == null) return new List<string>();
            return achSystem.ClientShowcase ?? new List<string>();
        }

        /// <summary>
        /// Paints layers in order: drop shadow, vertical-gradient ring, radial inner disc, glyph,
        /// gloss highlight, then a lock badge. Secret or locked entries use a fixed grey in place
        /// of the rarity colour.
        /// </summary>
        private void DrawAchievementMedallion(Context ctx, double cx, double cy, double r,
            AchDisplayData disp, RGBA rarity)
        {
            bool unlocked = disp.isUnlocked && !disp.isSecret;
            RGBA rc = unlocked ? rarity : new RGBA(0.42, 0.40, 0.38, 1.0);

            ctx.NewPath();
            // The shadow sits 1.5 scaled units lower and 1 unit wider than the ring, so it shows
            // as a rim under the bottom edge.
            ctx.Arc(cx, cy + GuiElement.scaled(1.5), r + GuiElement.scaled(1.0), 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0, 0, 0, 0.35);
            ctx.Fill();

            using (var ringGrad = new LinearGradient(cx, cy - r, cx, cy + r))
            {
                // Top stop is 125% of the colour (capped at 1) and bottom is 45%, both dimmed to
                // 55% when locked. Example: R=0.8 unlocked gives 1.0 at top and 0.36 at bottom.
                double brightness = unlocked ? 1.0 : 0.55;
                ringGrad.AddColorStop(0,
                    new Cairo.Color(Math.Min(1, rc.R * 1.25 * brightness),
                                    Math.Min(1, rc.G * 1.25 * brightness),
                                    Math.Min(1, rc.B * 1.25 * brightness), 1));
                ringGrad.AddColorStop(1,
                    new Cairo.Color(rc.R * 0.45 * brightness,
                                    rc.G * 0.45 * brightness,
                                    rc.B * 0.45 * brightness, 1));
                ctx.NewPath();
                ctx.Arc(cx, cy, r, 0, 2 * Math.PI);
                ctx.SetSource(ringGrad);
                ctx.Fill();
            }

            // The inner disc covers 80% of the radius, leaving a ring band 0.2r wide.
            double innerR = r * 0.80;
            using (var innerGrad = new RadialGradient(cx - innerR * 0.3, cy - innerR * 0.4, innerR * 0.1,
                                                      cx, cy, innerR))
            {
                double tint = unlocked ? 0.32 : 0.14;
                innerGrad.AddColorStop(0,
                    new Cairo.Color(0.16 + rc.R * tint, 0.14 + rc.G * tint, 0.12 + rc.B * tint, 1));
                innerGrad.AddColorStop(1, new Cairo.Color(0.07, 0.06, 0.06, 1));
                ctx.NewPath();
                ctx.Arc(cx, cy, innerR, 0, 2 * Math.PI);
                ctx.SetSource(innerGrad);
                ctx.Fill();
            }

            // AchDisplayData.isSecret is only set while an achievement is still locked, so an
            // unlocked secret shows its real glyph.
            string glyphName = disp.isSecret ? "question" : (disp.glyph ?? "trophy");
            if (unlocked)
                ctx.SetSourceRGBA(Math.Min(1, rc.R * 1.15 + 0.10), Math.Min(1, rc.G * 1.15 + 0.10), Math.Min(1, rc.B * 1.15 + 0.10), 1);
            else
                ctx.SetSourceRGBA(0.55, 0.52, 0.48, 0.55);
            ProfileGlyphs.Draw(ctx, glyphName, cx, cy, innerR * 0.7);

            if (unlocked)
            {
                ctx.NewPath();
                // Save/Restore limits the scale to building the unit-circle path, giving an
                // ellipse 0.42r by 0.2r above and left of centre. The fill then runs without the
                // scale.
                ctx.Save();
                ctx.Translate(cx - r * 0.25, cy - r * 0.5);
                ctx.Scale(r * 0.42, r * 0.2);
                ctx.Arc(0, 0, 1, 0, 2 * Math.PI);
                ctx.Restore();
                ctx.SetSourceRGBA(1, 1, 1, 0.12);
                ctx.Fill();
            }

            // Only locked, non-secret entries get the padlock; locked secrets show the question
            // glyph with no badge.
            if (!disp.isUnlocked && !disp.isSecret)
            {
                double lockX = cx + r * 0.68;
                double lockY = cy + r * 0.68;
                double lr = r * 0.34;
                ctx.NewPath();
                ctx.Arc(lockX, lockY, lr * 0.95, 0, 2 * Math.PI);
                ctx.SetSourceRGBA(0.10, 0.09, 0.08, 1);
                ctx.Fill();
                ctx.SetSourceRGBA(0.62, 0.58, 0.52, 1);
                ctx.Rectangle(lockX - lr * 0.42, lockY - lr * 0.10, lr * 0.84, lr * 0.60);
                ctx.Fill();
                ctx.LineWidth = lr * 0.2;
                ctx.NewPath();
                // The arc from PI to 0 traces the upper half circle as the shackle, stroked in the
                // same colour as the lock body.
                ctx.Arc(lockX, lockY - lr * 0.12, lr * 0.28, Math.PI, 0);
                ctx.Stroke();
            }
        }

        /// <summary>
        /// The lower block is 0.52s tall and darker; the upper block is 0.5s tall and overlaps it
        /// by 0.1s. The whole 0.92s-tall shape is centred on cy. Example: s=20 gives y = cy - 9.2.
        /// When pressed, everything shifts down one unscaled pixel.
        /// </summary>
        private void DrawChestIcon(Context ctx, double cx, double cy, double s, bool pressed)
        {
            double bodyW = s;
            double bodyH = s * 0.40;
            double lidH = s * 0.52;
            double x = cx - bodyW / 2;
            double y = cy - (bodyH + lidH) / 2;
            double dy = pressed ? 1 : 0;

            var gold = new RGBA(0.72, 0.55, 0.22, 1);
            var goldDark = new RGBA(0.46, 0.33, 0.13, 1);
            var goldLight = new RGBA(0.95, 0.82, 0.45, 0.95);
            double cr = GuiElement.scaled(2);

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y + bodyH + dy, bodyW, lidH, cr, goldDark);
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y + dy, bodyW, bodyH + s * 0.1, cr, gold);

            ctx.SetSourceRGBA(0.2, 0.14, 0.05, 0.8);
            ctx.LineWidth = GuiElement.scaled(1);
            // Seam line at 0.45s below the top, inside the 0.1s overlap of the two blocks.
            ctx.MoveTo(x + GuiElement.scaled(1), y + bodyH + s * 0.05 + dy);
            ctx.LineTo(x + bodyW - GuiElement.scaled(1), y + bodyH + s * 0.05 + dy);
            ctx.Stroke();

            double lockW = s * 0.2;
            double lockH = s * 0.30;
            // The lock plate starts 35% of its height above the seam so it straddles both blocks;
            // the dot below marks the keyhole at its centre.
            ArcanumGuiTheme.FillRoundedRect(ctx, cx - lockW / 2, y + bodyH - lockH * 0.35 + dy, lockW, lockH, lockW * 0.25, goldLight);
            ctx.SetSourceRGBA(0.2, 0.14, 0.05, 1);
            ctx.Arc(cx, y + bodyH - lockH * 0.35 + lockH * 0.5 + dy, GuiElement.scaled(1), 0, 2 * Math.PI);
            ctx.Fill();

            // The half-pixel inset and 1-unit size reduction keep a 1-unit outline inside the
            // chest's bounds.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5 + dy, bodyW - 1, bodyH + lidH - 1, cr, goldLight, GuiElement.scaled(1));
        }

        /// <summary>
        /// Rebuilds only when flagged dirty or never built, and dereferences ClientCatalog, so the
        /// catalog must be non-null. Duplicate ids that differ only by case stay twice in the list,
        /// but the dictionary keeps the last one. It ends by marking the projection dirty so the
        /// display list is rebuilt from the new metadata.
        /// </summary>
        private void EnsureAchievementMetadata(AchievementSystem achSystem)
        {
            if (!_achMetadataDirty && _achievementMetadata != null) return;
            _achievementMetadata = new List<AchMetadata>(achSystem.ClientCatalog.Count);
            _achievementMetadataById = new Dictionary<string, AchMetadata>(StringComparer.OrdinalIgnoreCase);
            foreach (var dto in achSystem.ClientCatalog.Values)
            {
                string title = ResolveAchievementTitle(dto);
                var metadata = new AchMetadata
                {
                    definition = dto,
                    title = title,
                    description = LocalizationUtils.GetSafe(dto.description ?? "")
                };
                _achievementMetadata.Add(metadata);
                _achievementMetadataById[dto.id] = metadata;
            }
            _achMetadataDirty = false;
            _achProjectionDirty = true;
        }

        /// <summary>
        /// Picks a title in three steps. First, a localized title that is non-blank and not just
        /// the id, since a lookup that falls back to the id counts as untranslated. Next, the item
        /// name for a single, non-wildcard trigger code. Last, the id run through
        /// FormatRawBossName.
        /// </summary>
        private string ResolveAchievementTitle(AchievementDefDto dto)
        {
            string t = LocalizationUtils.GetSafe(dto.title ?? dto.id);
            if (!string.IsNullOrWhiteSpace(t) && !t.Equals(dto.id, StringComparison.OrdinalIgnoreCase)) return t;
            if (!string.IsNullOrWhiteSpace(dto.triggerCode) &&
                !string.Equals(dto.triggerCode, "*", StringComparison.OrdinalIgnoreCase) &&
                dto.triggerCode.IndexOf(',') < 0)
            {
                var resolved = ResolveCollectibleName(dto.triggerCode);
                if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            }
            return PlayerProfileDrawing.FormatRawBossName(dto.id);
        }

        private string ResolveCollectibleName(string code)
        {
            return LocalizationUtils.ResolveItemName(capi, code);
        }

        /// <summary>
        /// Defers metadata building to a main-thread task, then chains the seal-detail warmup.
        /// </summary>
        private void QueueAchievementMetadataWarmup()
        {
            if (_achMetadataWarmupQueued || !_achMetadataDirty) return;
            _achMetadataWarmupQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // Cleared before any early return so a later call can queue again. The dirty check
                // is repeated because metadata may have been built synchronously in the meantime.
                _achMetadataWarmupQueued = false;
                if (!_achMetadataDirty) return;
                var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);
                // An empty or absent catalog leaves the metadata dirty, so a later warmup call
                // will try again.
                if (achSystem?.ClientCatalog == null || achSystem.ClientCatalog.Count == 0) return;
                EnsureAchievementMetadata(achSystem);
                QueueSealDetailWarmup();
            }, "brinevan-achievement-metadata-warmup");
        }

        /// <summary>
        /// Filters by the current mode, then orders entries: showcased first, then unlocked, then
        /// newest unlock time, then ascending sortOrder. Example: two unlocked, non-showcased
        /// entries with times 500 and 900 come out as 900 then 500. Locked entries have time 0 and
        /// fall back to sortOrder.
        /// </summary>
        private void RebuildAchievementProjection(AchievementSystem achSystem)
        {
            var unlocked = GetDisplayUnlocked(achSystem);
            var progress = GetDisplayProgress(achSystem);
            var tiers = GetDisplayTier(achSystem);
            var showcase = GetDisplayShowcase(achSystem);
            var showcaseSet = new HashSet<string>(showcase, StringComparer.OrdinalIgnoreCase);

            IEnumerable<AchMetadata> filtered = _achievementMetadata ?? Enumerable.Empty<AchMetadata>();
            // Computed on every rebuild, though only the OutsideSeals filter reads it.
            var sealAchIds = GetSealAchievementIds();

            filtered = _achievementFilterMode switch
            {
                AchievementFilterMode.Completed => filtered.Where(a => unlocked.TryGetValue(a.definition.id, out bool v) && v),
                AchievementFilterMode.Incomplete => filtered.Where(a => !unlocked.TryGetValue(a.definition.id, out bool v) || !v),
                AchievementFilterMode.OutsideSeals => filtered.Where(a => !sealAchIds.Contains(a.definition.id)),
                _ => filtered
            };

            var unlockedAtMap = GetDisplayUnlockedAt(achSystem);
            var ordered = filtered
                .OrderByDescending(a => showcaseSet.Contains(a.definition.id))
                .ThenByDescending(a => unlocked.TryGetValue(a.definition.id, out bool v) && v)
                .ThenByDescending(a =>
                {
                    // TryGetValue leaves ts at 0 when no unlock time is recorded, sorting such
                    // entries after every positive timestamp.
                    unlockedAtMap.TryGetValue(a.definition.id, out long ts);
                    return ts;
                })
                .ThenBy(a => a.definition.sortOrder);

            _cachedAchDisplay = new List<AchDisplayData>();
            foreach (var metadata in ordered)
                _cachedAchDisplay.Add(CreateAchievementDisplay(metadata, unlocked, progress, tiers, showcaseSet));
            _achProjectionDirty = false;
        }

        /// <summary>
        /// Builds one display row from metadata and the state maps. Progress and threshold can be
        /// overridden by the prerequisite count or by the next tier, and rarity and label by the
        /// current tier.
        /// </summary>
        private AchDisplayData CreateAchievementDisplay(AchMetadata metadata,
            IReadOnlyDictionary<string, bool> unlocked,
            IReadOnlyDictionary<string, int> progress,
            IReadOnlyDictionary<string, int> tiers,
            HashSet<string> showcaseSet = null)
        {
            var dto = metadata.definition;
            bool u = unlocked.TryGetValue(dto.id, out var unlockedValue) && unlockedValue;
            int p = progress.TryGetValue(dto.id, out var progressValue) ? progressValue : 0;
            int thr = dto.threshold;
            string label = metadata.title;
            string desc = metadata.description;
            // For a locked achievement that shows prerequisite progress, progress becomes the
            // count of unlocked prerequisites. Example: 3 of 4 required ids unlocked gives 3/4 and
            // replaces the stored progress.
            bool multiHasProg = !u && dto.showRequiresProgress && dto.requires != null && dto.requires.Count > 0;
            if (multiHasProg)
            {
                p = 0;
                foreach (var reqId in dto.requires)
                    if (unlocked.TryGetValue(reqId, out var reqUnlocked) && reqUnlocked) p++;
                thr = dto.requires.Count;
            }
            bool tierHasNext = false;
            int tierIdx = -1;
            int rarity = dto.rarity;
            // With no recorded tier, tierIdx stays -1 and the next threshold is tier 0's. Example
            // with three tiers at index 1: rarity and label come from tier 1, the threshold from
            // tier 2, and tierHasNext is true. At index 2 no next threshold applies and the
            // earlier threshold is kept.
            if (dto.hasTiers && dto.tierDefs != null && dto.tierDefs.Count > 0)
            {
                if (tiers.TryGetValue(dto.id, out var tierValue)) tierIdx = tierValue;
                int highestIdx = dto.tierDefs.Count - 1;
                if (tierIdx >= 0 && tierIdx <= highestIdx)
                {
                    rarity = dto.tierDefs[tierIdx].rarity;
                    string tl = dto.tierDefs[tierIdx].label;
                    if (!string.IsNullOrWhiteSpace(tl)) label = LocalizationUtils.GetSafe(tl);
                }
                if (tierIdx < highestIdx)
                {
                    int nextIdx = tierIdx + 1;
                    thr = dto.tierDefs[nextIdx].threshold;
                    tierHasNext = true;
                }
            }
            long unlockedAt = 0L;
            bool rewardsClaimed = false;
            // Unlock time and claim state are looked up only for unlocked entries. Claims are read
            // only for your own profile, so another player's rows always show rewards as
            // unclaimed.
            if (u)
            {
                var unlockedAtMap = GetDisplayUnlockedAt(capi.ModLoader.GetModSystem<AchievementSystem>(true));
                unlockedAtMap.TryGetValue(dto.id, out unlockedAt);
                if (!IsViewingOtherProfile)
                {
                    var achS = capi.ModLoader.GetModSystem<AchievementSystem>(true);
                    achS?.ClientRewardsClaimed.TryGetValue(dto.id, out rewardsClaimed);
                }
            }
            return new AchDisplayData
            {
                id = dto.id, title = label, description = desc, isUnlocked = u,
                isSecret = dto.secret && !u, hasProgress = (!u && dto.threshold > 0 && !dto.hideProgress) || multiHasProg || tierHasNext,
                isShowcased = showcaseSet != null && showcaseSet.Contains(dto.id),
                progress = p, threshold = thr, unlockedAt = unlockedAt,
                hasRewards = dto.hasRewards, rewardsClaimed = rewardsClaimed,
                tier = tierIdx, hasTiers = dto.hasTiers,
                rarity = rarity,
                glyph = ProfileGlyphs.Resolve(dto.icon) ?? "trophy"
            };
        }

        /// <summary>
        /// Rebuilds the row for one changed id and every row whose prerequisites list it, without
        /// re-filtering or re-sorting. A newly unlocked entry therefore keeps its old position
        /// until the next full projection. The id match ignores case; the prerequisites lookup uses
        /// List.Contains, which does not.
        /// </summary>
        private void RefreshCachedAchievementState(string achievementId)
        {
            // With no cache or id to patch, falls back to marking the whole projection for
            // rebuild.
            if (string.IsNullOrWhiteSpace(achievementId) || _cachedAchDisplay == null || _achievementMetadataById == null)
            {
                _achProjectionDirty = true;
                return;
            }
            var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achSystem == null) return;
            var showcaseSet = new HashSet<string>(GetDisplayShowcase(achSystem), StringComparer.OrdinalIgnoreCase);
            var unlocked = GetDisplayUnlocked(achSystem);
            var progress = GetDisplayProgress(achSystem);
            var tiers = GetDisplayTier(achSystem);
            for (int i = 0; i < _cachedAchDisplay.Count; i++)
            {
                var existing = _cachedAchDisplay[i];
                if (existing.id.Equals(achievementId, StringComparison.OrdinalIgnoreCase))
                {
                    if (_achievementMetadataById.TryGetValue(achievementId, out var def))
                        _cachedAchDisplay[i] = CreateAchievementDisplay(def, unlocked, progress, tiers, showcaseSet);
                    continue;
                }
                if (_achievementMetadataById.TryGetValue(existing.id, out var d) &&
                    d.definition.showRequiresProgress && d.definition.requires != null &&
                    d.definition.requires.Contains(achievementId))
                {
                    _cachedAchDisplay[i] = CreateAchievementDisplay(d, unlocked, progress, tiers, showcaseSet);
                }
            }
        }

        /// <summary>
        /// Always counts from the local player's system, whatever profile is being viewed. An
        /// achievement counts when it has rewards, is unlocked, and is not marked claimed.
        /// </summary>
        private int CountUnclaimedAchievementRewards()
        {
            var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            var catalog = achSystem?.ClientCatalog;
            if (catalog == null || catalog.Count == 0) return 0;
            int count = 0;
            foreach (var def in catalog.Values)
            {
                if (!def.hasRewards) continue;
                if (!achSystem.ClientUnlocked.TryGetValue(def.id, out var unlocked) || !unlocked) continue;
                if (achSystem.ClientRewardsClaimed.TryGetValue(def.id, out var claimed) && claimed) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Greedy subtraction of the largest matching numeral, one recursive call per symbol.
        /// Example: 14 becomes "X" + ToRoman(4), which is "XIV". Zero or negative input yields an
        /// empty string.
        /// </summary>
        private static string ToRoman(int number)
        {
            if (number < 1) return "";
            if (number >= 1000) return "M" + ToRoman(number - 1000);
            if (number >= 900) return "CM" + ToRoman(number - 900);
            if (number >= 500) return "D" + ToRoman(number - 500);
            if (number >= 400) return "CD" + ToRoman(number - 400);
            if (number >= 100) return "C" + ToRoman(number - 100);
            if (number >= 90) return "XC" + ToRoman(number - 90);
            if (number >= 50) return "L" + ToRoman(number - 50);
            if (number >= 40) return "XL" + ToRoman(number - 40);
            if (number >= 10) return "X" + ToRoman(number - 10);
            if (number >= 9) return "IX" + ToRoman(number - 9);
            if (number >= 5) return "V" + ToRoman(number - 5);
            if (number >= 4) return "IV" + ToRoman(number - 4);
            if (number >= 1) return "I" + ToRoman(number - 1);
            return "";
        }
        /// <summary>
        /// Each entry is either an active quest or a completed quest id, with isActive telling
        /// which member applies. The heights array and total height are stored alongside the items.
        /// </summary>
        private List<(bool isActive, ActiveQuest active, string completedId)> _questItemsCache;
        private double[] _questCardHeightsCache;
        private double _questTotalHCache;
        private PlayerProfilePacket _questPacketCache;
        private QuestFilterMode _questFilterModeCache;
        /// <summary>
        /// A double, unlike the integer offsets used by the other tabs.
        /// </summary>
        private double _questScrollOffset;
        private const double QuestCardH = 64;

        private int _runeScrollOffset;
        private long _runeCdTickId;
        private long _lastRuneClickMs;
        private ClientHudSettingsSystem _hudSettings;
        private RuneSystem _runeSystemRef;
        /// <summary>
        /// The rune registry reference is kept together with a sorted list of its definitions, so
        /// the list does not have to be re-sorted on every draw.
        /// </summary>
        private IReadOnlyDictionary<string, RuneDef> _cachedRuneRegistry;
        private List<RuneDef> _cachedSortedRunes;

        private string _runeCoreLabel;
        private string _runeShardLabel;
        private string _runeSynergyNoneText;
        private string _runeLockedText;
        private string _runeSynergyText;
        private bool _runeSynergyActive;

        /// <summary>
        /// Seal-tab achievement rows, stored with the id they were built for.
        /// </summary>
        private List<AchDisplayData> _cachedSealAchDisplay;
        private string _cachedSealAchId;
        /// <summary>
        /// Warmup flags for seal details, mirroring the achievement metadata queue flag.
        /// </summary>
        private bool _sealDetailWarmupQueued;
        private bool _sealDetailWarmed;
    }
}
