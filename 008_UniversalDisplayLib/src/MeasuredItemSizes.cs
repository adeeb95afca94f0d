/*
 * Measures display items' drawn sizes on the client and shares them with the server. Measure boxes
 * the mesh in its own coordinates and turns it into a voxel size. It stores the size under a key
 * built from code, typed key, look and category. The first time for each key and kind, it queues a
 * packet to the server and a generation bump on the main thread. Receive checks incoming sizes and
 * stores them the same way. Store, under one lock, lets a real measurement replace a StandIn one
 * but never the reverse.
 */
using System;
using System.Collections.Concurrent;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>A display item's drawn size, sent once per key per client.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class MeasuredItemSizePacket
    {
        public string Key;
        public float Width;
        public float Height;
        public float Length;
        /// <summary>A stand-in rather than the item's measured size.</summary>
        public bool StandIn;
    }

    /// <summary>
    /// Measures an item's drawn mesh on the client, where the tesselator runs, announces it once,
    /// and lets every side read it.
    /// </summary>
    public static class MeasuredItemSizes
    {
        // Written on the client's mesh threads, read on the game thread while drawing.
        private static readonly ConcurrentDictionary<string, Size3f> sizes = new();
        /// <summary>What this client has announced already, so each distinct item is sent once.</summary>
        private static readonly ConcurrentDictionary<string, byte> sent = new();
        /// <summary>
        /// Keys whose stored size came flagged StandIn and may still be replaced.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> standIns = new();
        private static readonly object storeLock = new();
        /// <summary>
        /// Passed to MeshBounds so bounds are taken in the mesh's own coordinates.
        /// </summary>
        private static readonly float[] Identity = new float[] {
            1f, 0f, 0f, 0f,
            0f, 1f, 0f, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f
        };

        /// <summary>Drops everything, so a second run does not start with an earlier run's
        /// measurements.</summary>
        public static void ForgetAll()
        {
            sizes.Clear();
            sent.Clear();
            standIns.Clear();
        }

        /// <summary>
        /// Example key: "code|typed|look|shelf". The look part is left out when LookKey returns
        /// null, and a null category becomes "shelf".
        /// </summary>
        private static string KeyOf(ItemSlot slot, string category)
        {
            CollectibleObject col = slot?.Itemstack?.Collectible;
            if (col?.Code == null) return null;
            string look = WornShapeMesh.LookKey(slot.Itemstack);
            return col.Code + "|" + BlockBehaviorDisplaySurfaces.TypedKeyOf(slot) + (look == null ? "" : "|" + look) + "|" + (category ?? "shelf");
        }

        /// <summary>
        /// Whether the item's measured mesh is used, which is decided by
        /// <see cref="BlockBehaviorDisplaySurfaces.OutlineFromSize"/> rather than re-derived.
        /// </summary>
        public static bool Applies(ItemSlot slot, string category)
        {
            if (slot?.Itemstack?.Collectible == null) return false;
            if (slot.Itemstack.Block is BlockMicroBlock) return false;
            return !BlockBehaviorDisplaySurfaces.OutlineFromSize(slot, category);
        }

        /// <summary>Whether this client has a measurement for the item.</summary>
        public static bool TryGet(ItemSlot slot, string category, out Size3f size)
        {
            size = null;
            // The IsEmpty test skips building a key while nothing has been measured.
            if (sizes.IsEmpty || !Applies(slot, category)) return false;
            string key = KeyOf(slot, category);
            return key != null && sizes.TryGetValue(key, out size);
        }

        /// <summary>Called from the item meshers, so on the client's thread pool.</summary>
        public static bool Measure(ICoreClientAPI capi, ItemSlot slot, string category, MeshData mesh, bool standIn = false)
        {
            if (capi == null || mesh?.xyz == null || mesh.VerticesCount == 0 || !Applies(slot, category)) return false;
            string key = KeyOf(slot, category);
            if (key == null) return false;
            // A real measurement is nothing to improve on, so nothing updates it; the two can race, so
            // this test may let two measure apiece, and Store settles who wins.
            if (sizes.ContainsKey(key) && (standIn || !standIns.ContainsKey(key))) return false;

            Cuboidf b = BEUniversalDisplay.MeshBounds(mesh, Identity);
            if (b == null) return false;

            // Width and length are spans, but height is the top Y alone, so it is measured from y
            // 0 rather than from the mesh's lowest point. Example: X 0.25 to 0.75 gives 8 voxels
            // and Y2 0.3 gives 4.8.
            var size = new Size3f(Clean((b.X2 - b.X1) * 16f), Clean(b.Y2 * 16f), Clean((b.Z2 - b.Z1) * 16f));
            if (!Store(key, size, standIn)) return false;
            // StandIn sends use a separate sent key, so one item can be announced once as StandIn
            // and once more when really measured.
            if (sent.TryAdd(standIn ? key + "|standin" : key, 0))
            {
                var packet = new MeasuredItemSizePacket
                {
                    Key = key, Width = size.Width, Height = size.Height, Length = size.Length,
                    StandIn = standIn
                };
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    UniversalDisplayLibMod.ClientChannel?.SendPacket(packet);
                    BlockBehaviorDisplaySurfaces.BumpGeneration();
                }, "universaldisplaylib-measuredsize");
            }
            return true;
        }

        public static void Receive(IServerPlayer player, MeasuredItemSizePacket packet)
        {
            // Keys over 400 characters are dropped, and each size must be a number from 0.5 to 48,
            // the same range Clean produces.
            if (packet == null || packet.Key == null || packet.Key.Length > 400) return;
            if (!Sane(packet.Width) || !Sane(packet.Height) || !Sane(packet.Length)) return;
            if (Store(packet.Key, new Size3f(packet.Width, packet.Height, packet.Length), packet.StandIn))
            {
                BlockBehaviorDisplaySurfaces.BumpGeneration();
                BEUniversalDisplay.ItemSizesChanged();
            }
        }

        /// <summary>
        /// Returns true only when the stored size changed. A StandIn value is added only if the key
        /// is absent. A real value overwrites a key still marked StandIn, and otherwise is added
        /// only if absent.
        /// </summary>
        private static bool Store(string key, Size3f size, bool standIn)
        {
            lock (storeLock)
            {
                if (standIn)
                {
                    if (!sizes.TryAdd(key, size)) return false;
                    standIns[key] = 0;
                    return true;
                }
                // A real measurement replaces a stand-in.
                if (standIns.TryRemove(key, out _))
                {
                    sizes[key] = size;
                    return true;
                }
                return sizes.TryAdd(key, size);
            }
        }

        /// <summary>
        /// Rounds to a tenth of a voxel and clamps: 7.96 gives 8.0, 0.2 gives 0.5 and 60 gives 48,
        /// so the result always passes Sane.
        /// </summary>
        private static float Clean(float voxels) => Math.Clamp(MathF.Round(voxels * 10f) / 10f, 0.5f, 48f);
        private static bool Sane(float v) => !float.IsNaN(v) && v >= 0.5f && v <= 48f;
    }
}
