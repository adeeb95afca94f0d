/*
 * Holds descriptions of profile overview widgets as plain data records and collects them in a mod
 * system that loads on both client and server. Register matches entries by WidgetId without regard
 * to case. A repeat id overwrites the existing entry at its current index, so it keeps its place
 * in order. A new id is appended to the end. Providers exposes the list in that registration
 * order.
 */
using System;
using System.Collections.Generic;
using Cairo;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Gui.PlayerProfile
{
public class OverviewWidgetProvider
    {
        public int SortOrder { get; set; } = 500;
public string WidgetId { get; set; }
        public string LangKey { get; set; }
        public string FallbackLabel { get; set; }
        public string TargetTabId { get; set; }
        public int TargetTabIndex { get; set; } = -1;
        public string ReplacesWidgetId { get; set; }
        public string? IconPath { get; set; }
        public Delegate DrawIcon { get; set; } = null!;
        public Delegate GetValue { get; set; } = null!;
        public Delegate GetColor { get; set; } = null!;
        public Delegate IsVisible { get; set; } = null!;
    }

    public class OverviewWidgetRegistry : ModSystem
    {
        /// <summary>
        /// Backing list for Providers, holding at most one entry per WidgetId when compared
        /// ignoring case.
        /// </summary>
        private readonly List<OverviewWidgetProvider> _providers = new();

        public IReadOnlyList<OverviewWidgetProvider> Providers => _providers;

        /// <summary>
        /// Silently ignores a null provider or one whose WidgetId is blank. Example: registering
        /// "Kills" after "kills" replaces the earlier entry in place, so the count stays the same
        /// and the new provider keeps the old position.
        /// </summary>
        public void Register(OverviewWidgetProvider provider)
        {
            if (provider == null || string.IsNullOrWhiteSpace(provider.WidgetId)) return;

            for (int i = 0; i < _providers.Count; i++)
            {
                if (string.Equals(_providers[i].WidgetId, provider.WidgetId, StringComparison.OrdinalIgnoreCase))
                {
                    _providers[i] = provider;
                    return;
                }
            }

            _providers.Add(provider);
        }

        public override bool ShouldLoad(EnumAppSide forSide) => true;
    }
}
