/*
 * Runs the profile dialog's lifecycle. The constructor subscribes to achievement, rune and
 * leaderboard events, and Dispose removes those handlers and frees cached icon surfaces.
 * OpenToTab, ViewPlayer and ViewMyProfile reset view state, ask the network handler for a profile
 * and queue redraws; the reply later arrives through UpdateFromPacket, which clears every cache
 * built from the previous packet. Redraw requests are coalesced with queued flags and main-thread
 * tasks, with separate paths for the whole dialog, the content panel, the background frame and the
 * sidebar. Tab visibility combines config switches with data-presence checks, and
 * EnsureValidDefaultTab moves curTab off any tab that became hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Achievements;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        public PlayerProfileGui(ICoreClientAPI capi) : base(capi)
        {
            // Resolve custom tabs early so TotalTabCount is accurate when the
            // server profile packet arrives before the first Draw/Recompose.
            EnsureCustomTabsLoaded();
            // If the current tab is hidden, this moves curTab to the first visible built-in tab,
            // or to CustomTabBaseIndex when none is visible.
            EnsureValidDefaultTab();

            // Each subscription below is null-guarded, so a missing mod system means that event is
            // never handled. Each has a matching removal in Dispose, and any new subscription
            // needs one there too.
            var achSys = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achSys != null)
            {
                achSys.CatalogUpdated += OnAchievementCatalogUpdated;
                achSys.StateUpdated += OnAchievementStateUpdated;
            }

            var runeSys = capi.ModLoader.GetModSystem<RuneSystem>(true);
            if (runeSys != null) runeSys.ClientStateUpdated += OnRuneClientStateUpdated;

            var netHandler = capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>(true);
            if (netHandler != null) netHandler.LeaderboardReceived += OnLeaderboardReceived;

            // The recompose is queued as a main-thread task rather than run inline in the
            // constructor.
            RequestRecompose();
            QueueAchievementMetadataWarmup();
        }

        /// <summary>
        /// A new catalog can change which achievements and seals exist, so all achievement and seal
        /// caches are dropped before the presence flags and default tab are recomputed.
        /// </summary>
        private void OnAchievementCatalogUpdated()
        {
            _achMetadataDirty = true; _achProjectionDirty = true; _sealCollectionsCache = null; _sealCompletionCache = null; _sealCardTextCache.Clear(); _sealProgressCache.Clear();
            var achSys = capi?.ModLoader?.GetModSystem<AchievementSystem>(true);
            // This assigns the flag both ways, unlike HasAchievementData, which only caches a
            // positive. An empty catalog sets it to false and can hide tab 4 when HideEmptyTabs is
            // on.
            _hasAchievementData = achSys?.ClientCatalog != null && achSys.ClientCatalog.Count > 0;
            // The cache is cleared here right before GetSealCollections so that call rebuilds the
            // collections from the new catalog. A null result makes the lifted comparison false.
            _sealCollectionsCache = null;
            _hasSealData = GetSealCollections()?.Count > 0;
            EnsureValidDefaultTab();
            QueueAchievementMetadataWarmup();
            // Indices 0, 3 and 4 are overview, seals and achievements in tabLangKeys order; other
            // tabs do not show catalog data, so they skip the redraw.
            if (IsOpened() && (curTab == 0 || curTab == 3 || curTab == 4)) RequestRedraw();
        }
        private void OnAchievementStateUpdated(AchievementStateChange change)
        {
            // While another player's profile is shown, local changes are ignored.
            // ResetProfileDisplayState marks these caches dirty anyway when the view switches
            // back.
            if (IsViewingOtherProfile) return;
            // A progress change refreshes only the one cached achievement. Any other kind marks
            // the whole projection dirty and also clears all per-seal progress below.
            if (change.Kind == AchievementStateChangeKind.Progress) RefreshCachedAchievementState(change.AchievementId);
            else { _achProjectionDirty = true; }
            _sealAchCacheDirty = true;
            _sealCompletionCache = null;
            if (change.Kind != AchievementStateChangeKind.Progress)
                _sealProgressCache.Clear();
            // Passing true asks for a content-only redraw, which keeps the dialog structure and
            // re-runs the content draw.
            if (IsOpened() && (curTab == 0 || curTab == 3 || curTab == 4)) RequestRedraw(true);
        }
        public override void Dispose()
        {
            var achSys = capi?.ModLoader?.GetModSystem<AchievementSystem>(true);
            if (achSys != null)
            {
                achSys.CatalogUpdated -= OnAchievementCatalogUpdated;
                achSys.StateUpdated -= OnAchievementStateUpdated;
            }

            var runeSys = capi?.ModLoader?.GetModSystem<RuneSystem>(true);
            if (runeSys != null) runeSys.ClientStateUpdated -= OnRuneClientStateUpdated;

            var dlSys = capi?.ModLoader?.GetModSystem<DiscordLinkSystem>(true);
            // The Discord link handler is removed only when _dlHooked records that it was added.
            if (dlSys != null && _dlHooked) dlSys.Changed -= OnDiscordLinkChanged;

            var netHandler = capi?.ModLoader?.GetModSystem<PlayerProfileNetworkHandler>(true);
            if (netHandler != null) netHandler.LeaderboardReceived -= OnLeaderboardReceived;

            // A tick id of 0 means no listener is registered. Resetting it to 0 keeps a second
            // Dispose from unregistering it again.
            if (_runeCdTickId != 0 && capi != null) { capi.Event.UnregisterGameTickListener(_runeCdTickId); _runeCdTickId = 0; }
            if (_archaicAnimTickId != 0 && capi != null) { capi.Event.UnregisterGameTickListener(_archaicAnimTickId); _archaicAnimTickId = 0; }

            // Dispose ImageSurfaces owned by the dialog.
            foreach (var kvp in _iconSurfaces) kvp.Value?.Dispose();
            _iconSurfaces.Clear();
            // Both surface dictionaries are emptied after disposal so no disposed surface stays
            // reachable, and this happens before base.Dispose.
            foreach (var kvp in _sealIconSurfaces) kvp.Value?.Dispose();
            _sealIconSurfaces.Clear();
            base.Dispose();
        }

        // ── Open & request ──
        public void OpenAndRequest() { OpenToTab(0); }

        public void OpenToTab(int tab)
        {
            _viewingPlayerUid = null;
            EnsureCustomTabsLoaded();
            // Clamps the request into [0, TotalTabCount - 1]. For example, tab 9 with
            // TotalTabCount 8 becomes 7, and -2 becomes 0.
            curTab = Math.Max(0, Math.Min(tab, TotalTabCount - 1));
            Recompose();
            _bossScrollOffset = 0; _questScrollOffset = 0; _sealScrollOffset = 0; _sealDetailScrollOffset = 0; _achScrollOffset = 0; _runeScrollOffset = 0; _leaderScrollOffset = 0;
            _runeSynergyDirty = true; _showingSealDetail = false; _selectedSealId = null;
            // A null uid requests the local player's own profile. Tab 6 is the leaders tab, so its
            // data is fetched only when opening directly onto it.
            capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>(true)?.RequestProfile(null);
            if (curTab == 6) RequestLeaderboardData();

            // Request the achievement catalog if the client has none yet.
            var achSys = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            // The catalog is requested over the "vsquest:ach" channel only when the client has
            // none. The result comes back through the CatalogUpdated handler above.
            if (achSys != null && (achSys.ClientCatalog == null || achSys.ClientCatalog.Count == 0))
            {
                var ch = capi.Network?.GetChannel("vsquest:ach");
                if (ch != null) ch.SendPacket(new VsQuest.Achievements.RequestMsg());
            }

            TryOpen();
            QueueAchievementMetadataWarmup();
            // The redraw helpers do nothing while the dialog is closed, so these only queue work
            // when TryOpen succeeded and a composer exists.
            if (SingleComposer != null) { RequestFrameRedraw(); RequestSidebarRedraw(); RequestRedraw(); return; }
        }

        public void ViewPlayer(string playerUid)
        {
            // Clearing _serverPacket keeps the previous profile from being drawn under the new
            // player's view until UpdateFromPacket delivers the reply. Unlike OpenToTab, this does
            // not open the dialog, so when it is closed the redraw requests below do nothing.
            _viewingPlayerUid = playerUid; _notifyOpen = false; _serverPacket = null;
            curTab = 0; _bossScrollOffset = 0; _questScrollOffset = 0; _sealScrollOffset = 0; _sealDetailScrollOffset = 0; _achScrollOffset = 0; _runeScrollOffset = 0; _leaderScrollOffset = 0;
            _showingSealDetail = false; _selectedSealId = null;
            ResetProfileDisplayState();
            capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>(true)?.RequestProfile(playerUid);
            RequestFrameRedraw(); RequestSidebarRedraw(); RequestRedraw();
        }

        public void ViewMyProfile()
        {
            // Unlike OpenToTab, this keeps the current tab and scroll offsets and does not redraw
            // the sidebar.
            _viewingPlayerUid = null;
            _serverPacket = null;
            ResetProfileDisplayState();
            capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>(true)?.RequestProfile(null);
            RequestFrameRedraw();
            RequestRedraw();
        }

        /// <summary>Request online player list from server to show picker dialog.</summary>
        public void OpenPlayerPicker()
        {
            var net = capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>(true);
            if (net == null) return;
            // Removing before adding keeps repeated picker requests from stacking handlers, so
            // each response is handled once.
            net.OnlinePlayerListReceived -= OnOnlinePlayerListReceived;
            net.OnlinePlayerListReceived += OnOnlinePlayerListReceived;
            net.RequestOnlinePlayerList();
        }

        /// <summary>
        /// The handler removes itself, making each subscription one-shot, and leaves building the
        /// picker dialog to the main-thread task queue.
        /// </summary>
        private void OnOnlinePlayerListReceived(OnlinePlayerListResponse response)
        {
            var net = capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>(true);
            if (net != null) net.OnlinePlayerListReceived -= OnOnlinePlayerListReceived;

            capi.Event.EnqueueMainThreadTask(() =>
            {
                ShowPlayerPickerDialog(response?.Players);
            }, "brinevan-player-picker");
        }

        private void ShowPlayerPickerDialog(List<OnlinePlayerEntry> players)
        {
            // A null or empty player list shows nothing and gives no message. Choosing a player in
            // the picker goes through ViewPlayer.
            if (players == null || players.Count == 0) return;

            var picker = new PlayerPickerDialog(capi, players, (uid) =>
            {
                ViewPlayer(uid);
            });
            capi.Gui.RegisterDialog(picker);
            picker.TryOpen();
        }

        // ── Update from packet ──
        public void UpdateFromPacket(PlayerProfilePacket packet)
        {
            // The stored packet is what the tab renderers read. Caches derived from the previous
            // packet are cleared right after.
            _serverPacket = packet;
            // A positive answer is kept for the life of the dialog; a negative one is replaced
            // once a later packet carries boss entries.
            _hasBossData = _hasBossData == true || (packet?.BossEntries is { Count: > 0 });
            ResetProfileDisplayState();
            // This runs after _hasBossData is updated, because the bosses tab's visibility depends
            // on it under HideEmptyTabs.
            EnsureValidDefaultTab();
            RequestFrameRedraw(); RequestRedraw();
        }

        private void ResetProfileDisplayState()
        {
            // A count cache of -1 means the value has not been computed for the current packet
            // yet.
            _cachedBossPacket = null; _bossNameCache.Clear(); _questItemsCache = null; _questActiveCountCache = -1; _questCompletedCountCache = -1;
            _achProjectionDirty = true; _sealProgressCache.Clear(); _sealCompletionCache = null; _sealAchCacheDirty = true; _runeSynergyDirty = true;
            // These other-player caches are nulled on every profile change so one player's data
            // never appears under another's view.
            _otherPlayerUnlockedCache = null; _otherPlayerShowcaseCache = null; _otherPlayerProgressCache = null;
            _otherPlayerTierCache = null; _otherPlayerUnlockedAtCache = null;
        }

        // Coalesce structural recomposition requests (packet updates, network callbacks) so we recompose
        // at most once per main-thread dispatch instead of once per call site.
        public void RequestRecompose()
        {
            if (recomposeQueued) return;
            recomposeQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // The flag is cleared before Recompose runs, so a request made during Recompose
                // queues another pass instead of being dropped.
                recomposeQueued = false;
                Recompose();
            }, "brinevan-profile-recompose");
        }

        /// <summary>Redraw only the inner content panel (no full recompose). Use for tab navigation,
        /// sorting, scrolling, filtering — anywhere the dialog structure stays the same and only the
        /// cards/text changes. Re-runs the existing bound Draw closure.</summary>
        public void RequestContentRedraw() => RequestRedraw(contentOnly: true);

        /// <summary>
        /// Every path returns early while the dialog is closed, so state changed while closed
        /// depends on the next open to show up.
        /// </summary>
        private void RequestRedraw(bool contentOnly = false)
        {
            if (!IsOpened()) return;
            if (contentOnly)
            {
                // A content redraw is skipped while a full redraw is queued, because the full
                // ReCompose also draws the content. The full path does not check the content flag,
                // so both can run in one dispatch.
                if (redrawQueued || _contentRedrawQueued) return;
                _contentRedrawQueued = true;
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    _contentRedrawQueued = false;
                    if (!IsOpened()) { return; }
                    // If no custom draw is registered under ContentDrawKey, the fallback
                    // recomposes the whole main composer.
                    var cdraw = SingleComposer?.GetCustomDraw(ContentDrawKey);
                    if (cdraw != null) cdraw.Redraw();
                    else SingleComposer?.ReCompose();
                }, "brinevan-profile-content-redraw");
            }
            else
            {
                if (redrawQueued) return;
                redrawQueued = true;
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    redrawQueued = false;
                    if (IsOpened()) SingleComposer?.ReCompose();
                }, "brinevan-profile-redraw");
            }
        }
        private void RequestFrameRedraw()
        {
            if (_frameRedrawQueued || !IsOpened()) return;
            _frameRedrawQueued = true;
            // Only the "profile-bg" composer is recomposed, and only if it exists when the task
            // runs.
            capi.Event.EnqueueMainThreadTask(() => { _frameRedrawQueued = false; if (IsOpened() && Composers.ContainsKey("profile-bg")) Composers["profile-bg"].ReCompose(); }, "brinevan-profile-frame-redraw");
        }
        private void RequestSidebarRedraw()
        {
            if (_sidebarRedrawQueued || !IsOpened()) return;
            _sidebarRedrawQueued = true;
            // Only the "profile-sidebar" composer is recomposed, under the same existence check as
            // the frame.
            capi.Event.EnqueueMainThreadTask(() => { _sidebarRedrawQueued = false; if (IsOpened() && Composers.ContainsKey("profile-sidebar")) Composers["profile-sidebar"].ReCompose(); }, "brinevan-profile-sidebar-redraw");
        }

        /// <summary>
        /// The order of this array sets the built-in tab indices 0 to 6 (overview, bosses, quests,
        /// seals, achievements, runes, leaders) that the literal numbers elsewhere rely on. Its
        /// length bounds the scan in EnsureValidDefaultTab.
        /// </summary>
        private readonly string[] tabLangKeys = new[] { "brinevan:profile-tab-overview", "brinevan:profile-tab-bosses", "brinevan:profile-tab-quests", "brinevan:profile-tab-seals", "brinevan:profile-tab-achievements", "brinevan:profile-tab-runes", "brinevan:profile-tab-leaders" };
        private List<(double x, double y, double w, double h)> _cardBounds = new();
        private List<int> _overviewCardTabs = new();
        private readonly List<(double x, double y, double w, double h, int tabIdx)> _sidebarTabBounds = new();
        private double _hoverX = -1, _hoverY = -1;
        private bool _mouseInside = false;
        private bool _mousePressed = false;
        private EnumMouseButton _pressedButton = EnumMouseButton.None;
        private readonly Dictionary<string, string> _bossNameCache = new();
        private readonly List<(double x, double y, double w, double h, string name)> _bossFilterBounds = new();
        private string _leaderCategory = "playtime";
        private readonly string[] _leaderCategoryKeys = new[] { "playtime", "achievements", "bosses", "quests", "pvp", "online" };
        /// <summary>
        /// There is one row per entry of _leaderCategoryKeys, six in both.
        /// </summary>
        private readonly double[,] _leaderCategoryBtnBounds = new double[6, 4];
        private string _settingsPage = "notify";
        private readonly List<(double x, double y, double w, double h, Action cb)> _settingsBtns = new();
        private readonly List<(double x, double y, double w, double h, string pq)> _settingsTabBounds = new();
        /// <summary>
        /// Keys are matched ignoring case, so "Chat" and "chat" share one pending mode.
        /// </summary>
        private readonly Dictionary<string, ChatNotifyMode> _notifyPending = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _locCache = new();
        /// <summary>
        /// Keys combine font height and text, built in GetTextWidth.
        /// </summary>
        private readonly Dictionary<string, double> _textWidthCache = new();
        private readonly List<(double x, double y, double z, double w, string text)> _customTooltipBounds = new();
        private readonly List<(double x, double y, double z, double w)> _customHoverBounds = new();
        /// <summary>
        /// Both surface dictionaries are owned by the dialog and disposed in Dispose.
        /// </summary>
        private readonly Dictionary<string, Cairo.ImageSurface> _iconSurfaces = new();
        private readonly Dictionary<string, Cairo.ImageSurface> _sealIconSurfaces = new();
        private int _questActiveCountCache = -1, _questCompletedCountCache = -1;
        private QuestFilterMode _questFilterMode = QuestFilterMode.Active;
        private double[,] _questFilterButtonBounds = new double[2, 4];
        private List<(double x, double y, double w, double h, int index)> _runeSlotBounds = new();
        private List<(double x, double y, double w, double h, string runeId)> _runeCardBounds = new();
        private List<(double x, double y, double w, double h, string abilityId, string abilityType, string nameLangKey, bool locked, bool fromAspects)> _runeAbilityBounds = new();
        private RuneFilterMode _runeFilterMode = RuneFilterMode.All;
        private double[,] _runeFilterButtonBounds = new double[3, 4];
        private readonly Dictionary<string, string> _runeNameCache = new(StringComparer.OrdinalIgnoreCase);
        private bool _runeSynergyDirty = true;
        private readonly List<(ItemStack stack, string sealId, double x, double y, double center, float pitch)> _sealItemIcons = new();
        private readonly Dictionary<string, ItemStack> _sealIconStacks = new(StringComparer.OrdinalIgnoreCase);
        private bool _sealAchCacheDirty = true;
        private readonly Dictionary<string, SealCardTextData> _sealCardTextCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds per-seal counts keyed case-insensitively by seal id. It is cleared on catalog
        /// changes, on non-progress state changes and on profile switches.
        /// </summary>
        private readonly Dictionary<string, (int completed, int total, bool sealCompleted)> _sealProgressCache = new(StringComparer.OrdinalIgnoreCase);
        private bool _achMetadataDirty = true;
        private bool _achProjectionDirty = true;
        private double[,] _showcaseSlotBounds = new double[3, 4];
        private List<(double x, double y, double w, double h, int index)> _pinIconBounds = new();
        private List<(double x, double y, double w, double h, int index)> _claimBtnBounds = new();
        private AchievementFilterMode _achievementFilterMode = AchievementFilterMode.All;
        private double[,] _achievementFilterButtonBounds = new double[4, 4];

        /// <summary>
        /// Loads only once, because an empty list also counts as loaded, so providers registered
        /// afterward are not picked up by this dialog.
        /// </summary>
        private void EnsureCustomTabsLoaded()
        {
            if (_customTabs != null) return;
            var registry = capi?.ModLoader?.GetModSystem<ProfileTabRegistry>(true);
            if (registry?.Providers != null)
            {
                capi?.Logger?.Notification("[PlayerProfileGui] Loading {0} custom tab provider(s): {1}", registry.Providers.Count, string.Join(", ", System.Linq.Enumerable.Select(registry.Providers, p => p.DisplayName)));
                var entries = registry.Providers.Select((p, i) => (p, i)).ToList();
                // List.Sort is not stable, so the original index breaks ties. For example,
                // priorities 5, 1, 5 at indices 0, 1, 2 sort to the providers at 1, 0, 2.
                entries.Sort((a, b) => { int c = a.p.Priority.Value.CompareTo(b.p.Priority.Value); return c != 0 ? c : a.i.CompareTo(b.i); });
                _customTabs = entries.Select(e => e.p).ToList();
            }
            else
            {
                _customTabs = new List<ProfileTabProvider>();
            }
        }

        private ProfileTabProvider GetTabReplacement(int builtInTabIdx)
        {
            // Indices outside the built-in range have no replacement and give null without
            // querying the registry.
            if (builtInTabIdx < 0 || builtInTabIdx >= ProfileTabRegistry.BuiltInTabIds.Length) return null;
            var registry = capi?.ModLoader?.GetModSystem<ProfileTabRegistry>(true);
            return registry?.GetReplacement(builtInTabIdx);
        }

        /// <summary>
        /// Returns -1 for blank or unknown ids. Built-in ids are checked first, case-insensitively,
        /// so a custom tab reusing a built-in id never resolves. A custom tab maps to
        /// CustomTabBaseIndex plus its position in the priority-sorted list.
        /// </summary>
        public int ResolveTabId(string tabId)
        {
            if (string.IsNullOrWhiteSpace(tabId)) return -1;

            for (int i = 0; i < ProfileTabRegistry.BuiltInTabIds.Length; i++)
            {
                if (string.Equals(ProfileTabRegistry.BuiltInTabIds[i], tabId, StringComparison.OrdinalIgnoreCase)) return i;
            }

            EnsureCustomTabsLoaded();
            if (_customTabs != null)
            {
                for (int i = 0; i < _customTabs.Count; i++)
                {
                    if (string.Equals(_customTabs[i].TabId, tabId, StringComparison.OrdinalIgnoreCase)) return CustomTabBaseIndex + i;
                }
            }

            return -1;
        }

        private (double relX, double relY) GetRelativeMouse(double absX, double absY)
        {
            // Before background bounds exist, every point maps to (0, 0).
            if (_bgBounds == null) return (0, 0);
            return (absX - _bgBounds.absX, absY - _bgBounds.absY);
        }

        public string L(string key)
        {
            // Each key's lookup result is cached for the life of the dialog and never refreshed.
            if (_locCache.TryGetValue(key, out var val)) return val;
            val = LocalizationUtils.GetSafe(key);
            _locCache[key] = val;
            return val;
        }

        public void AddCustomTooltipBounds(double x, double y, double w, double h, string text)
        {
            // These lists only grow here; nothing in this part clears them between draws.
            _customTooltipBounds.Add((x, y, w, h, text));
        }

        public void AddCustomHoverBounds(double x, double y, double w, double h)
        {
            _customHoverBounds.Add((x, y, w, h));
        }

        public double GetTextWidth(Cairo.Context ctx, string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // The key uses the round-trip "R" format of the font height, so the same text at
            // different sizes is cached separately. For example, height 14 and "Boss" gives
            // "14|Boss". Font face and weight are not part of the key.
            var key = $"{ctx.FontExtents.Height:R}|{text}";
            if (_textWidthCache.TryGetValue(key, out var cached)) return cached;
            var ext = ctx.TextExtents(text);
            _textWidthCache[key] = ext.Width;
            return ext.Width;
        }

        private PlayerProfileCoreConfig ProfileCfg
        {
            get
            {
                if (_profileCfgCache != null) return _profileCfgCache;
                // When the quest system or its config is missing, a default
                // PlayerProfileCoreConfig is used. The static silhouette switch is set only on the
                // first load.
                _profileCfgCache = QuestSystemCache.Get(capi)?.CoreConfig?.PlayerProfile ?? new PlayerProfileCoreConfig();
                VsQuest.Gui.Icons.Glyphs.ProfileGlyphs.SilhouetteEnabled = UseSilhouetteIcons;
                return _profileCfgCache;
            }
        }

        /// <summary>
        /// This reads the cached config directly, so before ProfileCfg has been read it sees null,
        /// which is not "classic", and gives true.
        /// </summary>
        private bool UseSilhouetteIcons => !string.Equals(_profileCfgCache?.IconStyle, "classic", StringComparison.OrdinalIgnoreCase);

        private bool IsTabVisible(int tabIdx)
        {
            // Custom tabs are always visible. The leaders tab is forced visible when viewing
            // another player, and unknown built-in indices default to visible.
            if (tabIdx >= CustomTabBaseIndex) return true;
            var hideEmpty = ProfileCfg.HideEmptyTabs;
            return tabIdx switch
            {
                0 => ProfileCfg.ShowOverviewTab,
                1 => ProfileCfg.ShowBossesTab && (!hideEmpty || HasBossData()),
                2 => ProfileCfg.ShowQuestsTab,
                3 => ProfileCfg.ShowSealsTab && (!hideEmpty || HasSealData()),
                4 => ProfileCfg.ShowAchievementsTab && (!hideEmpty || HasAchievementData()),
                5 => ProfileCfg.ShowRunesTab && (!hideEmpty || HasRuneData()),
                6 => ProfileCfg.ShowLeadersTab || IsViewingOtherProfile,
                _ => true,
            };
        }

        private bool HasBossData()
        {
            // With no boss packet yet, the bosses tab is treated as having data.
            if (_hasBossData.HasValue) return _hasBossData.Value;
            // Assume present until the server sends boss entries.
            return true;
        }

        private bool HasSealData()
        {
            if (_hasSealData.HasValue) return _hasSealData.Value;
            var collections = GetSealCollections();
            bool result = collections != null && collections.Count > 0;
            // On a cache miss this always returns true. It gives false only when _hasSealData
            // already holds false, as OnAchievementCatalogUpdated can set.
            if (result) _hasSealData = true; // Only cache positive — empty may be transient (config still loading)
            return true; // Never hide — data load is async
        }

        private bool HasAchievementData()
        {
            // A cached false, which only OnAchievementCatalogUpdated assigns here, is the one way
            // this returns false.
            if (_hasAchievementData.HasValue) return _hasAchievementData.Value;
            var sys = capi?.ModLoader?.GetModSystem<AchievementSystem>(true);
            bool result = sys?.ClientCatalog != null && sys.ClientCatalog.Count > 0;
            if (result) _hasAchievementData = true;
            return true; // Never hide — catalog is client-server protocol, loads async
        }

        private bool HasRuneData()
        {
            // Returns false only when _hasRuneData already holds false; a cache miss always counts
            // as visible.
            if (_hasRuneData.HasValue) return _hasRuneData.Value;
            var runeSys = GetRuneSystem();
            bool result = runeSys?.Registry != null && runeSys.Registry.Count > 0;
            if (result) _hasRuneData = true;
            return true; // Never hide — rune registry is data-dependent, loads async
        }

        private void EnsureValidDefaultTab()
        {
            // For example, if curTab is 1 and bosses is now hidden while overview is off and
            // quests is on, the scan stops at index 2. If no built-in tab is visible, curTab falls
            // to CustomTabBaseIndex.
            if (IsTabVisible(curTab)) return;
            for (int i = 0; i < tabLangKeys.Length; i++)
            {
                if (IsTabVisible(i)) { curTab = i; return; }
            }
            curTab = CustomTabBaseIndex;
        }
    }
}
