// Stand-in of the maker's type ArcanumLib.Data.WatchedAttributesExtensions: set an entity's watched attribute and mark it for sync in one call.
using Vintagestory.API.Common.Entities;

namespace ArcanumLib.Data
{
    public static class WatchedAttributesExtensions
    {
        /// <summary>The subtree of the entity's watched attributes under the key, added when missing.</summary>
        public static global::Vintagestory.API.Datastructures.ITreeAttribute GetOrCreateTreeAttribute(this Entity entity, string key) => entity?.WatchedAttributes?.GetOrAddTreeAttribute(key);
        public static void SetAndMarkDirty(this Entity entity, string key, bool value) { if (entity == null) return; entity.WatchedAttributes.SetBool(key, value); entity.WatchedAttributes.MarkPathDirty(key); }
        public static void SetAndMarkDirty(this Entity entity, string key, int value) { if (entity == null) return; entity.WatchedAttributes.SetInt(key, value); entity.WatchedAttributes.MarkPathDirty(key); }
        public static void SetAndMarkDirty(this Entity entity, string key, long value) { if (entity == null) return; entity.WatchedAttributes.SetLong(key, value); entity.WatchedAttributes.MarkPathDirty(key); }
        public static void SetAndMarkDirty(this Entity entity, string key, float value) { if (entity == null) return; entity.WatchedAttributes.SetFloat(key, value); entity.WatchedAttributes.MarkPathDirty(key); }
        public static void SetAndMarkDirty(this Entity entity, string key, double value) { if (entity == null) return; entity.WatchedAttributes.SetDouble(key, value); entity.WatchedAttributes.MarkPathDirty(key); }
        public static void SetAndMarkDirty(this Entity entity, string key, string value) { if (entity == null) return; entity.WatchedAttributes.SetString(key, value); entity.WatchedAttributes.MarkPathDirty(key); }
    }
}
