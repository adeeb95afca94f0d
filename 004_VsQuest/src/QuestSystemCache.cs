using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Thread-local cache for QuestSystem to avoid repeated GetModSystem calls.
    /// This class caches the QuestSystem instance to reduce repeated mod system lookups.
    /// </summary>
    public static class QuestSystemCache
    {
        /// <summary>
        /// This is one static value shared across all threads, unlike the thread-local cache.
        /// </summary>
        private static ICoreAPI _api;

        public static ICoreAPI Api => _api;

        /// <summary>
        /// Stores the core API and resets the cached value for the current thread.
        /// </summary>
        public static void Initialize(ICoreAPI api)
        {
            _api = api;
            CachedInstance.Value = null;
        }

        /// <summary>
        /// Simple static accessor for the cached core API.
        /// </summary>
        public static ICoreAPI GetApi() => _api;

        /// <summary>
        /// Returns a cached QuestSystem instance using the global API or a provided ICoreAPI.
        /// </summary>
        public static QuestSystem Get(ICoreAPI api = null)
        {
            // Once a value is cached, the api argument is ignored on this thread, even if it
            // differs.
            if (CachedInstance.Value != null)
            {
                return CachedInstance.Value;
            }

            var coreApi = api ?? _api;
            if (coreApi?.ModLoader == null)
            {
                return null;
            }

            var system = coreApi.ModLoader.GetModSystem<QuestSystem>(true);
            // A null result is not cached, so later calls retry the lookup.
            if (system != null)
            {
                CachedInstance.Value = system;
            }
            return system;
        }

        /// <summary>
        /// Returns a cached QuestSystem instance derived from the supplied entity.
        /// </summary>
        public static QuestSystem GetFromEntity(Entity entity)
        {
            if (entity?.Api == null)
            {
                return null;
            }

            return Get(entity.Api);
        }

        /// <summary>
        /// Clears the cache (useful when disposing the mod system).
        /// </summary>
        public static void Clear()
        {
            CachedInstance.Value = null;
        }

        /// <summary>
        /// Each thread holds its own cached value. Initialize and Clear reset only the calling
        /// thread's copy, and other threads keep their previous instance.
        /// </summary>
        private static readonly ThreadLocal<QuestSystem> CachedInstance = new ThreadLocal<QuestSystem>();
    }
}
