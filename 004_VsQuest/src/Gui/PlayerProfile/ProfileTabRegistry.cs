/*
 * Collects profile tabs that mods register and serves them to the profile screen and the server
 * code that builds profile packets. Register sorts each provider into one of three collections:
 * replacements keyed by a built-in tab id, right-docked tabs, and left-docked tabs. GetReplacement
 * finds the provider that stands in for a built-in tab, by id or by index into BuiltInTabIds. The
 * two populate methods let every registered provider add data to a PlayerProfilePacket, for an
 * online player or for an offline uid, invoking each provider's delegate on its own so a failure
 * in one is logged and the rest still run.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using System.Collections.Generic;

namespace VsQuest.Gui.PlayerProfile
{
    /// <summary>A mod-provided profile tab.</summary>
    public class ProfileTabProvider
    {
        /// <summary>
        /// The one required field: Register ignores a provider whose TabId is null or blank.
        /// </summary>
        public string TabId { get; set; }
        public string RowWithTabId { get; set; }
        public string LangKey { get; set; }
        public string FallbackLabel { get; set; }

        /// <summary>
        /// Held as plain Delegate, and the registry's populate methods call these through
        /// DynamicInvoke, so a mismatched signature only surfaces as an exception at call time.
        /// </summary>
        public Delegate DrawIcon { get; set; }
        public Delegate DrawContent { get; set; }
        /// <summary>Server side: fill custom data into the packet: (IServerPlayer, PlayerProfilePacket) -> void.</summary>
        public Delegate PopulatePacketData { get; set; }
        /// <summary>Server side: (uid, ICoreServerAPI, PlayerProfilePacket) -> void. Offline profiles.</summary>
        public Delegate PopulateOfflinePacketData { get; set; }

        /// <summary>Render in this built-in tab's place.</summary>
        public string ReplacesTabId { get; set; }
        public string ContextTabId { get; set; }
        public string SidebarGroup { get; set; }
        public int SidebarGroupOrder { get; set; }
        public double SidebarGroupShare { get; set; } = 1.0;
        public double RowShare { get; set; } = 0.25;

        /// <summary>"left" or "right".</summary>
        public string Dock { get; set; } = "left";

        public Delegate OnMouseDown { get; set; }
        public Delegate OnMouseWheel { get; set; }
        public bool HideSidebarLabel { get; set; }
        public bool ShowSidebarButton { get; set; } = true;

        public Delegate GetBadgeCount { get; set; }

        /// <summary>Sidebar order among the custom tabs (lower first).</summary>
        public int? Priority { get; set; } = 0;
        /// <summary>
        /// Falls back to TabId when FallbackLabel is blank; for example, TabId "stats" with no
        /// label displays as "stats".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(FallbackLabel) ? TabId : FallbackLabel;
    }

    public class ProfileTabRegistry : ModSystem
    {
        /// <summary>The fixed vanilla tab order.</summary>
        public static readonly string[] BuiltInTabIds =
            { "overview", "bosses", "quests", "seals", "achievements", "runes", "leaders" };

        /// <summary>
        /// Register puts each accepted provider into exactly one of these three collections.
        /// </summary>
        private readonly List<ProfileTabProvider> _providers = new List<ProfileTabProvider>();
        private readonly Dictionary<string, ProfileTabProvider> _replacements = new Dictionary<string, ProfileTabProvider>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ProfileTabProvider> rightProviders = new List<ProfileTabProvider>();

        public IReadOnlyList<ProfileTabProvider> Providers
        {
            get { return _providers; }
        }

        public IReadOnlyDictionary<string, ProfileTabProvider> Replacements
        {
            get { return _replacements; }
        }

        public IReadOnlyList<ProfileTabProvider> RightProviders
        {
            get { return rightProviders; }
        }

        /// <summary>
        /// ReplacesTabId takes precedence over Dock, so a replacement marked "right" goes only into
        /// the replacement map. Dock matching ignores case, and null or any value other than
        /// "right" lands in the left list. Duplicates aren't checked: registering a provider twice
        /// lists it twice, and a second replacement for the same built-in id overwrites the first.
        /// </summary>
        public void Register(ProfileTabProvider provider)
        {
            if (provider == null || string.IsNullOrWhiteSpace(provider.TabId))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(provider.ReplacesTabId))
            {
                // The map compares keys ignoring case, so "Bosses" and "bosses" target the same
                // slot.
                _replacements[provider.ReplacesTabId] = provider;
            }
            else if (string.Equals(provider.Dock, "right", StringComparison.OrdinalIgnoreCase))
            {
                rightProviders.Add(provider);
            }
            else
            {
                _providers.Add(provider);
            }
        }

        public ProfileTabProvider GetReplacement(string builtInTabId)
        {
            if (string.IsNullOrWhiteSpace(builtInTabId))
            {
                return null;
            }

            ProfileTabProvider provider;
            return _replacements.TryGetValue(builtInTabId, out provider) ? provider : null;
        }

        /// <summary>
        /// Example: index 1 maps to "bosses", while -1 or 7 (past the seven built-in ids) returns
        /// null without any lookup.
        /// </summary>
        public ProfileTabProvider GetReplacement(int builtInTabIndex)
        {
            if (builtInTabIndex < 0 || builtInTabIndex >= BuiltInTabIds.Length)
            {
                return null;
            }

            return GetReplacement(BuiltInTabIds[builtInTabIndex]);
        }

        /// <summary>
        /// Loads on both client and server, so each side has its own registry instance.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return true;
        }

        public void PopulatePacketData(IServerPlayer player, PlayerProfilePacket packet)
        {
            if (player == null || packet == null)
            {
                return;
            }

            // Providers without this delegate are skipped by the ?. operator. A throwing delegate
            // is caught and logged per provider, and DynamicInvoke wraps an exception from the
            // target in TargetInvocationException.
            foreach (ProfileTabProvider provider in GetAllProviders())
            {
                try
                {
                    provider.PopulatePacketData?.DynamicInvoke(player, packet);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[ProfileTabRegistry] Error in PopulatePacketData for tab '{0}': {1}", provider.TabId, ex);
                }
            }
        }

        /// <summary>
        /// Unlike the online variant, sapi is not checked here and is passed to each delegate as
        /// given.
        /// </summary>
        public void PopulateOfflinePacketData(string uid, ICoreServerAPI sapi, PlayerProfilePacket packet)
        {
            if (string.IsNullOrWhiteSpace(uid) || packet == null)
            {
                return;
            }

            foreach (ProfileTabProvider provider in GetAllProviders())
            {
                try
                {
                    provider.PopulateOfflinePacketData?.DynamicInvoke(uid, sapi, packet);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[ProfileTabRegistry] Error in PopulateOfflinePacketData for tab '{0}': {1}",
                        provider.TabId, ex);
                }
            }
        }

        /// <summary>
        /// Yields the left list first, then the right list, then the replacements, so when two
        /// providers write the same packet member, the later one's value stands.
        /// </summary>
        private IEnumerable<ProfileTabProvider> GetAllProviders()
        {
            foreach (var provider in _providers)
            {
                yield return provider;
            }
            foreach (var provider in rightProviders)
            {
                yield return provider;
            }
            foreach (var provider in _replacements.Values)
            {
                yield return provider;
            }
        }
    }
}
