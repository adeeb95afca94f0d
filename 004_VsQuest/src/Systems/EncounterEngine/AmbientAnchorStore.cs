/*
 * Keeps anchor points grouped by encounter id, using case-insensitive keys for both encounter ids
 * and anchor ids. Registering an anchor id that already exists overwrites the stored point's
 * fields in place, so each encounter holds at most one point per anchor id. Readers get a freshly
 * sorted copy of the list. Every read and write takes the same lock, so the class can be called
 * from several threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Systems.BossLifecycle;
using Vintagestory.API.MathTools;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Describes one anchor. X, Y and Z are block coordinates, and the spawn position adds YOffset
    /// on top of Y. Dimension, the leash ranges and Order are stored but are not used by the spawn
    /// calculation.
    /// </summary>
    public class AmbientAnchorPoint : IAnchorPoint
    {
        public string AnchorId { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Dimension { get; set; }
        public float YOffset { get; set; }
        public float LeashRange { get; set; }
        public float OutOfCombatLeashRange { get; set; }
        public int Order { get; set; }

        string IAnchorPoint.FriendlyId => AnchorId;

        /// <summary>
        /// Only the vertical axis is offset. For example, X=10, Y=64, Z=-5 with YOffset 0.5 gives
        /// (10, 64.5, -5).
        /// </summary>
        public Vec3d GetSpawnPosition()
        {
            return new Vec3d(X, Y + YOffset, Z);
        }
    }

    public class AmbientAnchorStore
    {
        /// <summary>
        /// The OrdinalIgnoreCase comparer means "Boss_A" and "boss_a" share one list.
        /// </summary>
        private readonly Dictionary<string, List<AmbientAnchorPoint>> pointsByEncounter
            = new Dictionary<string, List<AmbientAnchorPoint>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A single lock covers the whole dictionary and all of its lists.
        /// </summary>
        private readonly object lockObj = new object();

        public void RegisterPoint(string encounterId, AmbientAnchorPoint point)
        {
            if (string.IsNullOrWhiteSpace(encounterId) || point == null) return;

            lock (lockObj)
            {
                if (!pointsByEncounter.TryGetValue(encounterId, out var list))
                {
                    list = new List<AmbientAnchorPoint>();
                    pointsByEncounter[encounterId] = list;
                }

                // An anchor id match updates the existing object field by field and keeps its
                // original AnchorId spelling, rather than replacing it. Two null AnchorIds also
                // count as a match here.
                var existing = list.FirstOrDefault(p =>
                    string.Equals(p.AnchorId, point.AnchorId, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.X = point.X;
                    existing.Y = point.Y;
                    existing.Z = point.Z;
                    existing.Dimension = point.Dimension;
                    existing.YOffset = point.YOffset;
                    existing.LeashRange = point.LeashRange;
                    existing.OutOfCombatLeashRange = point.OutOfCombatLeashRange;
                    existing.Order = point.Order;
                }
                else
                {
                    list.Add(point);
                }
            }
        }

        public bool UnregisterPoint(string encounterId, string anchorId)
        {
            if (string.IsNullOrWhiteSpace(encounterId) || string.IsNullOrWhiteSpace(anchorId)) return false;

            lock (lockObj)
            {
                if (!pointsByEncounter.TryGetValue(encounterId, out var list)) return false;

                // The search stops at the first match. RegisterPoint never adds duplicates, so one
                // removal is enough.
                for (int i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i].AnchorId, anchorId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The encounter's list stays in the dictionary even when it becomes empty,
                        // so GetPointCount then returns 0.
                        list.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }
        }

        public void UnregisterAll(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId)) return;
            lock (lockObj)
            {
                pointsByEncounter.Remove(encounterId);
            }
        }

        public List<AmbientAnchorPoint> GetOrderedPoints(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId)) return new List<AmbientAnchorPoint>();

            lock (lockObj)
            {
                if (!pointsByEncounter.TryGetValue(encounterId, out var list))
                    return new List<AmbientAnchorPoint>();

                // The sort runs by Order and then by AnchorId, so equal Orders still come back in
                // a stable, repeatable sequence. The returned list is new, but the point objects
                // inside it are the stored ones, and a later RegisterPoint for the same anchor
                // changes them.
                return list.OrderBy(p => p.Order).ThenBy(p => p.AnchorId).ToList();
            }
        }

        public int GetPointCount(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId)) return 0;

            lock (lockObj)
            {
                if (!pointsByEncounter.TryGetValue(encounterId, out var list))
                    return 0;
                return list.Count;
            }
        }

        public bool HasPoints(string encounterId)
        {
            return GetPointCount(encounterId) > 0;
        }

        public void Clear()
        {
            lock (lockObj)
            {
                pointsByEncounter.Clear();
            }
        }
    }
}
