using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Shop
{
    /// <summary>
    /// Static registry for shop context providers and network handlers.
    /// Allows encounter-specific systems to register their own context providers.
    /// </summary>
    public static class ShopContextRegistry
    {
        /// <summary>
        /// Shop ids are matched case-insensitively in both maps.
        /// </summary>
        private static readonly Dictionary<string, IShopContextProvider> _providers = new Dictionary<string, IShopContextProvider>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ShopNetworkHandler> _handlers = new Dictionary<string, ShopNetworkHandler>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Register a provider and handler for a shop.
        /// </summary>
        public static void Register(string shopId, IShopContextProvider provider, ShopNetworkHandler handler)
        {
            // A blank id or null provider is ignored. A null handler is still stored, and a repeat
            // registration replaces both entries.
            if (string.IsNullOrWhiteSpace(shopId) || provider == null) return;
            _providers[shopId] = provider;
            _handlers[shopId] = handler;
        }

        /// <summary>
        /// Try to get provider by shop ID.
        /// </summary>
        public static bool TryGetProvider(string shopId, out IShopContextProvider provider)
        {
            // A null id is looked up as the empty string, which Register never stores, so the
            // lookup returns false.
            return _providers.TryGetValue(shopId ?? "", out provider);
        }

        /// <summary>
        /// Try to get handler by shop ID.
        /// </summary>
        public static bool TryGetHandler(string shopId, out ShopNetworkHandler handler)
        {
            return _handlers.TryGetValue(shopId ?? "", out handler);
        }

        /// <summary>
        /// Clear all registrations.
        /// </summary>
        public static void Clear()
        {
            // Both maps are static and shared process-wide, so clearing removes every shop's
            // registration at once.
            _providers.Clear();
            _handlers.Clear();
        }
    }
}
