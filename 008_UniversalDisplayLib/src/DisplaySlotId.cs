/*
 * Builds and parses slot id strings of the form surfaceIndex-x-z with an optional -y, using
 * invariant culture. Decode also recognises and strips PlacedPrefix, recording it as IsPlacedItem,
 * which Encode does not write. UpCopy and WithY produce modified copies and leave the original
 * untouched.
 */
using System;
using System.Globalization;

namespace UniversalDisplayLib
{
    public class DisplaySlotId
    {
        /// <summary>Marker prefixed to <see cref="Encoded"/> for placed (in-world) items so they
        /// share one Dictionary keyspace with shelf slots without colliding on the
        /// surfaceIndex/x/y/z shape. Both server and client strip it via <see cref="Decode"/>.</summary>
        public const string PlacedPrefix = "p-";

        public int SurfaceIndex;
        public float X;
        public float Y;
        public float Z;
        public bool IsPlacedItem;

        /// <summary>
        /// Arguments go in x, z, y order, matching the string layout.
        /// </summary>
        public string Encoded => Encode(SurfaceIndex, X, Z, Y);

        /// <summary>
        /// Y is written only when positive, so Y 0 and no Y give the same string. Example: (2, 0.5,
        /// 0.25, 0) gives "2-0.5-0.25", and y 1 gives "2-0.5-0.25-1".
        /// </summary>
        public static string Encode(int surfaceIndex, float x, float z, float y)
        {
            string full = $"{surfaceIndex.ToString(CultureInfo.InvariantCulture)}-{x.ToString(CultureInfo.InvariantCulture)}-{z.ToString(CultureInfo.InvariantCulture)}";
            return y > 0f ? full + "-" + y.ToString(CultureInfo.InvariantCulture) : full;
        }

        /// <summary>
        /// Returns null on an empty id, fewer than three parts, or an unparseable index, x or z. An
        /// unparseable fourth part leaves y at 0 because TryParse zeroes its output on failure.
        /// Parts after the fourth are ignored.
        /// </summary>
        public static DisplaySlotId Decode(string slotId)
        {
            if (string.IsNullOrEmpty(slotId)) return null;
            bool isPlaced = slotId.StartsWith(PlacedPrefix, StringComparison.Ordinal);
            string body = isPlaced ? slotId.Substring(PlacedPrefix.Length) : slotId;
            var parts = body.Split('-');
            if (parts.Length < 3) return null;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int surfaceIndex)) return null;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return null;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return null;
            float y = 0f;
            if (parts.Length > 3) float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            return new DisplaySlotId { SurfaceIndex = surfaceIndex, X = x, Y = y, Z = z, IsPlacedItem = isPlaced };
        }

        /// <summary>The same slot one Y step up.</summary>
        public DisplaySlotId UpCopy() => new()
        {
            SurfaceIndex = SurfaceIndex, X = X, Y = Y + 1f, Z = Z, IsPlacedItem = IsPlacedItem
        };

        /// <summary>
        /// Copy with only Y replaced, IsPlacedItem kept.
        /// </summary>
        public DisplaySlotId WithY(float y) => new()
        {
            SurfaceIndex = SurfaceIndex, X = X, Y = y, Z = Z, IsPlacedItem = IsPlacedItem
        };
    }
}
