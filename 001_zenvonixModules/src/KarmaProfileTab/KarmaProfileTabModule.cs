/*
 * Adds a karma tab and a karma overview widget to the player profile screen. On the server,
 * Initialize registers only the tab provider, whose callbacks write karma points, level and
 * colours into a profile packet's CustomData. On the client, work waits for LevelFinalize, then
 * sets up localization, the tab provider and the overview widget, which reads those same
 * CustomData keys back. The string keys karmaPoints, karmaLevel, karmaColor and karmaColors link
 * the two sides. Nothing is registered on either side when EnableKarmaTab is off, and Dispose does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zenvonix.Core;
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Karma;
using CyterexServerMods.Modules.Karma.Data;
using ArcanumLib.Common;
using ArcanumLib.Core;
using ArcanumLib.Gui.Theme;
using Cairo;
using HarmonyLib;
using VsQuest;
using VsQuest.Gui.Data;
using VsQuest.Gui.Icons.Glyphs;
using VsQuest.Gui.PlayerProfile;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.KarmaProfileTab
{
    public class KarmaProfileTabModule : IModule
    {
        /// <summary>
        /// The dynamic resolver that was installed before ResolveKarmaAlias; lookups
        /// ResolveKarmaAlias cannot answer are passed on to it, and it stays null if none was
        /// installed.
        /// </summary>
        private static LocalizationUtils.DynamicLocalizationResolver _previousResolver;

        public string Name => "KarmaProfileTab";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (!ZenvoNix.Config.EnableKarmaTab)
            {
                api.Logger.Notification($"[KarmaProfileTab] Disabled by config (EnableKarmaTab=false)");
                return;
            }
            if (api is ICoreServerAPI sapi)
            {
                RegisterTabProvider(api);
                sapi.Logger.Notification($"[KarmaProfileTab] Server initialized");
            }
            else if (api is ICoreClientAPI capi)
            {
                // Client work is not done here but in a LevelFinalize handler, so localization and
                // both registries are touched only when that event fires.
                capi.Event.LevelFinalize += () => ClientLevelFinalize(capi);
                api.Logger.Notification($"[KarmaProfileTab] Client initialized");
            }
        }

        public void Dispose(Harmony harmony)
        {
        }

        private static void ClientLevelFinalize(ICoreClientAPI capi)
        {
            EnsureLocalizationDomainRegistered(capi);
            RegisterTabProvider(capi);
            RegisterOverviewWidget(capi);
        }

        private static void EnsureLocalizationDomainRegistered(ICoreClientAPI capi)
        {
            try
            {
                var domains = new[] { "zenvonix", "zenvonix" };
                var current = LocalizationUtils.GetNestedLocalizationDomains();
                var list = new List<string>(current);

                // A domain is appended only if no case-insensitive match is already in the list,
                // so repeated calls leave the list unchanged.
                foreach (string domain in domains)
                {
                    if (!list.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)))
                    {
                        list.Add(domain);
                    }
                }

                // The caches are invalidated and the nested language files reloaded so that the
                // updated domain list takes effect before the probes below.
                LocalizationUtils.SetNestedLocalizationDomains(list);
                LocalizationUtils.InvalidateCaches();
                LocalizationUtils.LoadNestedLanguageFiles(capi);

                // If keys still don't resolve under zenvonix, fallback to zenvonix.
                string probeTab = LocalizationUtils.GetSafe("zenvonix:profile-tab-karma");
                string probeOverview = LocalizationUtils.GetSafe("zenvonix:profile-overview-karma");
                // A GetSafe result equal to the key itself is treated as unresolved; if either
                // probe misses, ResolveKarmaAlias becomes the dynamic resolver.
                if (probeTab == "zenvonix:profile-tab-karma" || probeOverview == "zenvonix:profile-overview-karma")
                {
                    // The delegates compare equal when ResolveKarmaAlias, a static method, is
                    // already installed; this stops a second call from storing it as its own
                    // predecessor, which would make the fallback at the end of ResolveKarmaAlias
                    // call itself without end.
                    if (!Equals(LocalizationUtils.DynamicResolver, (LocalizationUtils.DynamicLocalizationResolver)ResolveKarmaAlias))
                    {
                        _previousResolver = LocalizationUtils.DynamicResolver;
                    }
                    LocalizationUtils.DynamicResolver = ResolveKarmaAlias;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; ClientLevelFinalize still goes on to register the tab
                // and the widget.
                capi.Logger.Warning("[KarmaProfileTab] Failed to register localization domain: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Handles only the two karma keys, compared case-insensitively, by looking up the
        /// lowercase key for the requested language. A blank result, or one equal to the key,
        /// counts as a miss. Misses and all other keys go to _previousResolver; when there is none,
        /// the method returns false.
        /// </summary>
        private static bool ResolveKarmaAlias(string key, string languageCode, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(key)) return false;

            string mappedKey = null;
            if (key.Equals("zenvonix:profile-tab-karma", StringComparison.OrdinalIgnoreCase))
            {
                mappedKey = "zenvonix:profile-tab-karma";
            }
            else if (key.Equals("zenvonix:profile-overview-karma", StringComparison.OrdinalIgnoreCase))
            {
                mappedKey = "zenvonix:profile-overview-karma";
            }

            if (mappedKey != null)
            {
                value = LocalizationUtils.GetL(languageCode, mappedKey);
                if (!string.IsNullOrWhiteSpace(value) && !value.Equals(mappedKey, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return _previousResolver != null && _previousResolver(key, languageCode, out value);
        }

        private static void RegisterTabProvider(ICoreAPI api)
        {
            try
            {
                var registry = api.ModLoader.GetModSystem<ProfileTabRegistry>();
                if (registry == null)
                {
                    api.Logger.Warning("[KarmaProfileTab] ProfileTabRegistry ModSystem not found");
                    return;
                }

				// TabId karma is the value the overview widget's TargetTabId refers to.
				// PopulatePacketData fills the packet for an online player, and
				// PopulateOfflinePacketData fills it for a player looked up by UID.
				var provider = new ProfileTabProvider
            {
                TabId = "karma",
                LangKey = "zenvonix:profile-tab-karma",
                FallbackLabel = "Карма",
                ShowSidebarButton = false,
                PopulatePacketData = new Action<IServerPlayer, PlayerProfilePacket>(PopulatePacketDataServer),
                PopulateOfflinePacketData = new Action<string, ICoreServerAPI, PlayerProfilePacket>(PopulateOfflinePacketDataServer),
                DrawIcon = new Action<Context, double, double, double, object>(DrawKarmaIconStyled),
                DrawContent = new Action<Context, double, double, double, double, object, object>(KarmaTabDrawing.DrawKarmaContent)
            };

			registry.Register(provider);
			api.Logger.Notification($"[KarmaProfileTab] Registered karma tab provider");
			}
			catch (Exception e)
			{
				// Errors are logged with their stack trace and swallowed, so module initialization
				// continues.
				api.Logger.Error($"[KarmaProfileTab] Failed to register tab provider: {e.Message}");
				api.Logger.Error($"[KarmaProfileTab] Stack: {e.StackTrace}");
			}
        }

		/// <summary>
		/// Регистрирует провайдер виджета "Карма" для вкладки Обзор,
		/// заменяющего штатный диагностический виджет "pvp".
		/// </summary>
		private static void RegisterOverviewWidget(ICoreAPI api)
		{
			try
			{
				var registry = api.ModLoader.GetModSystem<OverviewWidgetRegistry>();
				if (registry == null)
				{
					api.Logger.Warning("[KarmaProfileTab] OverviewWidgetRegistry ModSystem not found");
					return;
				}

				// Takes the place of the widget with id pvp and is tied to the karma tab through
				// TargetTabId.
				var provider = new OverviewWidgetProvider
				{
					WidgetId = "karma",
					LangKey = "zenvonix:profile-overview-karma",
					FallbackLabel = "Karma",
					ReplacesWidgetId = "pvp",
					SortOrder = 600,
					TargetTabId = "karma",
					DrawIcon = new Action<Context, double, double, double, object>(DrawKarmaIconStyled),
					GetValue = new Func<PlayerProfilePacket, string>(packet =>
					{
						// Shows the karmaPoints string exactly as the server sent it; a missing
						// packet, CustomData or key shows 0.
						if (packet?.CustomData == null) return "0";
						if (packet.CustomData.TryGetValue("karmaPoints", out var v)) return v;
						return "0";
					}),
					GetColor = new Func<PlayerProfilePacket, object>(packet =>
					{
						if (packet?.CustomData == null) return KarmaTabDrawing.GetLevelColorForOverview(0);
						// A missing or non-numeric karmaLevel, for example "abc", gets the colour
						// for level 0.
						if (packet.CustomData.TryGetValue("karmaLevel", out var v) &&
							int.TryParse(v, out int lvl))
						{
							return KarmaTabDrawing.GetLevelColorForOverview(lvl);
						}
						return KarmaTabDrawing.GetLevelColorForOverview(0);
					})
				};

				registry.Register(provider);
				api.Logger.Notification("[KarmaProfileTab] Registered karma overview widget (replaces pvp)");
			}
			catch (Exception e)
			{
				api.Logger.Error($"[KarmaProfileTab] Failed to register overview widget: {e.Message}");
			}
		}

		/// <summary>
		/// Иконка Кармы: предпочитаем рельефный силуэт «весы» из файла,
		/// при его отсутствии — штатный векторный путь.
		/// </summary>
		private static void DrawKarmaIconStyled(Context ctx, double cx, double cy, double size, object colorObj)
		{
			// With silhouettes enabled, the colour comes from colorObj only if it is a boxed RGBA,
			// and otherwise from the theme's secondary text colour. The scales glyph is then drawn
			// at 92% of size, so size 20 gives 18.4. If silhouettes are off or Draw returns false,
			// the vector icon is drawn with the original colorObj.
			if (ProfileGlyphs.SilhouetteEnabled)
			{
				var color = (colorObj as RGBA?) ?? ArcanumLib.Gui.Theme.ArcanumGuiTheme.TextSecondary;
				color.Apply(ctx);
				if (ProfileGlyphs.Draw(ctx, "scales", cx, cy, size * 0.92))
				{
					return;
				}
			}

			KarmaTabDrawing.DrawKarmaIcon(ctx, cx, cy, size, colorObj);
		}

        private static void PopulatePacketDataServer(IServerPlayer player, PlayerProfilePacket packet)
        {
            // Any exception is swallowed, leaving the packet with whatever keys were written
            // before the failure.
            try
            {
                var karmaManager = ModServices.Get<KarmaManager>();
                int points;
                int karma;

                // The karma manager is preferred. Without it, points and level come from the
                // entity's watched attributes: missing attributes give 0 for both, but a null
                // entity or attribute tree gives points 0 and level 3 through the ?? fallback.
                if (karmaManager != null)
                {
                    points = karmaManager.GetPlayerKarmaPoints(player.PlayerUID);
                    karma = (int)karmaManager.GetPlayerKarma(player.PlayerUID);
                }
                else
                {
                    points = player.Entity?.WatchedAttributes?.GetInt("karmaPoints", 0) ?? 0;
                    karma = player.Entity?.WatchedAttributes?.GetInt("karmaLevel", 0) ?? 3;
                }

                // Nothing is written when CustomData is null. karmaColor and karmaColors are added
                // only when the manager exists, so they are absent in the fallback case.
                if (packet.CustomData != null)
                {
                    packet.CustomData["karmaPoints"] = points.ToString();
                    packet.CustomData["karmaLevel"] = karma.ToString();

                    if (karmaManager != null)
                    {
                        packet.CustomData["karmaColor"] = karmaManager.GetPlayerKarmaColor(player.PlayerUID);

                        var colors = karmaManager.GetKarmaColors();
                        packet.CustomData["karmaColors"] = JoinColorsByKey(colors);
                    }
                }
            }
            catch
            {
            }
        }

        private static void PopulateOfflinePacketDataServer(string uid, ICoreServerAPI sapi, PlayerProfilePacket packet)
        {
            try
            {
                var karmaManager = ModServices.Get<KarmaManager>();
                int points;
                int karma;

                if (karmaManager != null)
                {
                    points = karmaManager.GetPlayerKarmaPoints(uid);
                    karma = (int)karmaManager.GetPlayerKarma(uid);
                }
                else
                {
                    // Without the manager, values come from the online-player cache; a UID not
                    // found there yields points 0 and level 3.
                    var cached = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(uid);
                    points = cached?.Entity?.WatchedAttributes?.GetInt("karmaPoints", 0) ?? 0;
                    karma = cached?.Entity?.WatchedAttributes?.GetInt("karmaLevel", 0) ?? 3;
                }

                if (packet.CustomData != null)
                {
                    packet.CustomData["karmaPoints"] = points.ToString();
                    packet.CustomData["karmaLevel"] = karma.ToString();

                    if (karmaManager != null)
                    {
                        packet.CustomData["karmaColor"] = karmaManager.GetPlayerKarmaColor(uid);
                        var colors = karmaManager.GetKarmaColors();
                        packet.CustomData["karmaColors"] = JoinColorsByKey(colors);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sorts the colours by the integer value of their enum key and joins them with commas, so
        /// each colour's position follows its key's order. Example: {2:"#0000ff", 1:"#ff0000"}
        /// gives "#ff0000,#0000ff"; empty input gives an empty string.
        /// </summary>
        private static string JoinColorsByKey<TKey>(IEnumerable<KeyValuePair<TKey, string>> colors)
            where TKey : struct, Enum
        {
            var list = new List<KeyValuePair<TKey, string>>(colors);
            list.Sort((a, b) => Convert.ToInt32(a.Key).CompareTo(Convert.ToInt32(b.Key)));
            var vals = new List<string>(list.Count);
            foreach (var kv in list) vals.Add(kv.Value);
            return string.Join(",", vals);
        }
    }
}
