using zenvonix.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace zenvonix.Modules.AttributeSyncSafety
{
    /// <summary>
    /// Makes partial updates of synced watched attributes safe when the local attribute at the
    /// updated path does not have the type of the received value.
    ///
    /// The local attribute instance is created or replaced using the type id from the first
    /// payload byte before it is populated, so FromBytes always runs against a matching type.
    /// Protocol-compatible: no change to the network packet format.
    ///
    /// If the payload is corrupt (e.g. FromBytes throws mid-read), the update is skipped and
    /// a warning is logged once per path.
    /// </summary>
    public class AttributeSyncSafetyModule : IModule
    {
        public string Name => "AttributeSyncSafety";

        private static ILogger logger;

        /// <summary>
        /// The logger is kept in a static field because the Harmony prefix is static and has no
        /// module instance.
        /// </summary>
        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            logger = api.Logger;

            var target = AccessTools.Method(typeof(SyncedTreeAttribute), nameof(SyncedTreeAttribute.PartialUpdate));
            if (target == null)
            {
                api.Logger.Warning("[AttributeSyncSafety] SyncedTreeAttribute.PartialUpdate not found. Patch skipped.");
                return;
            }

            // The prefix always returns false, so the original PartialUpdate never runs once
            // patched.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(AttributeSyncSafetyModule), nameof(PartialUpdatePrefix)));
        }

        public void Dispose(Harmony harmony)
        {
            try
            {
                var original = AccessTools.Method(typeof(SyncedTreeAttribute), nameof(SyncedTreeAttribute.PartialUpdate));
                if (original != null)
                {
                    // Only prefixes registered under the "zenvonix" Harmony id are removed; errors
                    // during unpatching are swallowed.
                    harmony.Unpatch(original, HarmonyPatchType.Prefix, "zenvonix");
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared by all trees; it caps at 256 paths so a flood of distinct bad paths cannot grow
        /// it or the log without bound.
        /// </summary>
        private static readonly HashSet<string> warnedPaths = new HashSet<string>();

        private static void WarnOnce(string path, string reason)
        {
            // Null paths, paths already warned about, and any path after the cap are silently
            // ignored.
            if (path == null || warnedPaths.Count >= 256 || !warnedPaths.Add(path)) return;
            logger?.Warning("[AttributeSyncSafety] Skipped watched attribute update for '" + path + "': " + reason);
        }

        /// <summary>
        /// Replacement for SyncedTreeAttribute.PartialUpdate without type-mismatch crashes.
        /// </summary>
        private static bool PartialUpdatePrefix(SyncedTreeAttribute __instance, string path, byte[] data)
        {
            try
            {
                // An empty path is dropped without a warning, because WarnOnce would ignore it
                // anyway and the tree has no root slot to update.
                if (string.IsNullOrEmpty(path)) return false;

                // data == null is the vanilla delete-at-path signal
                if (data == null)
                {
                    __instance.DeleteAttributeByPath(path);
                    return false;
                }

                // At least one byte is required, since the first byte carries the attribute type
                // id.
                if (data.Length == 0)
                {
                    WarnOnce(path, "empty payload");
                    return false;
                }

                // A byte value gives a type id range of 0 to 255, compared against GetAttributeId
                // of the local attribute.
                int remoteTypeId = data[0];

                IAttribute localAttr = __instance.GetAttributeByPath(path);

                // If existing local attribute is missing or not of the same class type,
                // we must create a new local attribute instance.
                if (localAttr == null || localAttr.GetAttributeId() != remoteTypeId)
                {
                    if (localAttr != null)
                    {
                        WarnOnce(path, $"attribute type mismatch: client has id {localAttr.GetAttributeId()}, received id {remoteTypeId}; attribute recreated");
                    }
                    // The replacement is placed in the tree before it is filled, so a read failure
                    // below leaves a freshly created default attribute at the path.
                    localAttr = CreateAttributeAtPath(__instance, path, remoteTypeId);
                    if (localAttr == null)
                    {
                        WarnOnce(path, $"unknown attribute type id {remoteTypeId}");
                        return false;
                    }
                }

                try
                {
                    using (var m = new MemoryStream(data))
                    using (var reader = new BinaryReader(m))
                    {
                        // FromBytes expects the stream positioned after the type id, so the id
                        // byte is consumed first.
                        reader.ReadByte(); // skip the type id we just used to match
                        localAttr.FromBytes(reader);
                    }
                }
                catch (Exception readErr)
                {
                    // Listeners are not fired when the read fails.
                    WarnOnce(path, "corrupt payload skipped: " + readErr.GetType().Name + ": " + readErr.Message);
                    return false;
                }

                // fire listeners (same logic as vanilla)
                foreach (var modifiedListener in __instance.OnModified)
                {
                    // A listener with no path hears every change; otherwise it fires when the
                    // updated path starts with its path, e.g. listener "stats" fires for
                    // "stats/hp".
                    if (modifiedListener == null || modifiedListener.path == null || path.StartsWithOrdinal(modifiedListener.path))
                    {
                        // A null listener entry passes the condition above, and the resulting
                        // exception is handled by the outer catch.
                        modifiedListener.listener();
                    }
                }

                return false; // skip original
            }
            catch (Exception e)
            {
                // Any failure still returns false, so the original method is skipped even on
                // error.
                WarnOnce(path, "unexpected failure: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a fresh IAttribute instance matching the given Vintagestory type id and
        /// sets it in the tree at the given path. If all parent containers exist in the local
        /// tree, the attribute is set in its direct parent; otherwise it is set on the tree
        /// under the full path as key.
        /// </summary>
        private static IAttribute CreateAttributeAtPath(SyncedTreeAttribute tree, string path, int attrId)
        {
            // Ids missing from AttributeIdMapping give null and the caller skips the update.
            if (!TreeAttribute.AttributeIdMapping.TryGetValue(attrId, out var attrClass) || attrClass == null)
                return null;

            IAttribute newAttr;
            try
            {
                newAttr = (IAttribute)Activator.CreateInstance(attrClass);
            }
            catch
            {
                return null;
            }

            // Resolve ancestor containers: if they all exist, set the leaf in its parent.
            var parts = path.Split('/');
            ITreeAttribute parent = tree;
            bool containerResolved = true;

            // Walks every segment except the last; e.g. "a/b/c" needs containers "a" and "a/b" to
            // exist locally before "c" is set inside "a/b".
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var existing = parent[parts[i]] as ITreeAttribute;
                if (existing != null)
                {
                    parent = existing;
                    continue;
                }

                // Container doesn't exist locally - fall back to the full path as key.
                containerResolved = false;
                break;
            }

            if (containerResolved)
            {
                parent[parts[parts.Length - 1]] = newAttr;
            }
            else
            {
                // With a missing container, the whole path, slashes included, becomes a single
                // top-level key.
                tree[path] = newAttr;
            }

            return newAttr;
        }
    }
}
