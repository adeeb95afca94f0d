/*
 * Keeps a lookup of tab providers by key and turns a list of requested keys into tab data for one
 * player and entity. Providers are registered first. BuildTabs then asks each matching provider in
 * the order the keys are given, and skips blank keys, unknown keys and null results.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class CustomTabProviderRegistry
    {
        /// <summary>
        /// Keys compare ordinal and case-insensitive, so "Shop" and "shop" are one entry.
        /// Registering a provider with an existing key replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, ICustomTabProvider> _providers = new Dictionary<string, ICustomTabProvider>(StringComparer.OrdinalIgnoreCase);

        public void Register(ICustomTabProvider provider)
        {
            if (provider == null || string.IsNullOrWhiteSpace(provider.Key)) return;
            _providers[provider.Key] = provider;
        }

        public bool TryGetProvider(string key, out ICustomTabProvider provider)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                provider = null;
                return false;
            }
            return _providers.TryGetValue(key, out provider);
        }

        public List<CustomTabData> BuildTabs(ICoreServerAPI sapi, IServerPlayer player, long entityId, string[] providerKeys)
        {
            var result = new List<CustomTabData>();
            if (providerKeys == null || providerKeys.Length == 0) return result;

            foreach (var raw in providerKeys)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (!_providers.TryGetValue(raw, out var provider)) continue;

                // A provider that throws is logged and skipped, so the remaining tabs still build.
                try
                {
                    var tab = provider.BuildTabData(sapi, player, entityId);
                    if (tab != null) result.Add(tab);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("quests/quest-events", "[CustomTabProviderRegistry] Provider '{0}' failed: {1}", raw, ex);
                }
            }

            return result;
        }
    }
}
