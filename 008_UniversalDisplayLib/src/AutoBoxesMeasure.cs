/*
 * Computes one axis-aligned box around a block shape's geometry, in block units. FromModel builds
 * a cache key from the shape path and the ignored element names, then measures under a lock.
 * Measure recurses through the element tree with a 4x4 matrix per element, widening shared min/max
 * arrays with each element's eight corners. The static cache holds failed results as null too.
 * Shape rotation is applied to a copy of the cached box.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// Fit one collision box around a block's rendered model. Each element is placed by
/// translating to its rotation origin, rotating about X, Y and Z, scaling, then
/// translating by the element's offset from that origin; children inherit the parent
/// transform. Shape rotation is applied after probing. Elements with a zero-size axis
/// add no extent. Cached in memory per shape and ignored-element list.
/// </summary>
public static class AutoBoxesMeasure {
    /// <summary>
    /// Keys are the shape path plus ignored names joined in order, so the same names listed in a
    /// different order make a separate entry.
    /// </summary>
    static readonly Dictionary<string, Cuboidf> Cache = new();

    public static Cuboidf FromModel(ICoreAPI api, Block block, bool withShapeTurn = true) {
        CompositeShape? cs = block?.Shape;
        if (cs?.Base == null) return null;
        // Turns the shape base into a shape asset path so lookup and key agree.
        AssetLocation loc = cs.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        string key = loc + "|" + string.Join(",", cs.IgnoreElements ?? Array.Empty<string>());
        Cuboidf measured;
        // The lock keeps two threads from walking the same shape at once.
        lock (Cache) {
            if (!Cache.TryGetValue(key, out measured)) {
                measured = Measure(Shape.TryGet(api, loc), cs.IgnoreElements);
                if (measured == null) api.Logger.Warning("[AutoBoxes] Could not measure {0} from {1} - no auto boxes for it.", block.Code, loc);
                // A null result is stored as well, so a shape that cannot be measured logs its
                // warning only once.
                Cache[key] = measured;
            }
        }
        if (measured == null) return null;
        // Returns a copy so that changing the result cannot alter the cached box.
        if (!withShapeTurn || (cs.rotateX == 0 && cs.rotateY == 0 && cs.rotateZ == 0)) return measured.Clone();
        return measured.RotatedCopy(cs.rotateX, cs.rotateY, cs.rotateZ, new Vec3d(0.5, 0.5, 0.5));
    }

    static Cuboidf? Measure(Shape? shape, string[] ignore) {
        if (shape?.Elements == null) return null;
        var skip = new HashSet<string>(ignore ?? Array.Empty<string>());
        double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
        foreach (ShapeElement? e in shape.Elements) Walk(e, Ident(), skip, lo, hi);
        if (lo[0] > hi[0]) return null;
        return new Cuboidf((float)lo[0], (float)lo[1], (float)lo[2], (float)hi[0], (float)hi[1], (float)hi[2]);
    }

    static void Walk(ShapeElement? e, double[,] parent, HashSet<string> skip, double[] lo, double[] hi) {
        if (e == null || (e.Name != null && skip.Contains(e.Name))) return;
        // Shape coordinates are in sixteenths of a block, so 16 becomes 1.0; a missing array
        // counts as zeros.
        double[] origin = (e.RotationOrigin ?? new double[3]).Select(v => v / 16.0).ToArray();
        double[] from = (e.From ?? new double[3]).Select(v => v / 16.0).ToArray();
        double[] to = (e.To ?? new double[3]).Select(v => v / 16.0).ToArray();
        // m becomes parent·T(origin)·Rx·Ry·Rz·S·T(from−origin). Points are multiplied on the
        // right, so the offset is applied first and the parent transform last.
        double[,] m = parent;
        m = Mul(m, Trans(origin[0], origin[1], origin[2]));
        m = Mul(m, Rot('x', e.RotationX));
        m = Mul(m, Rot('y', e.RotationY));
        m = Mul(m, Rot('z', e.RotationZ));
        m = Mul(m, Scale(e.ScaleX, e.ScaleY, e.ScaleZ));
        m = Mul(m, Trans(from[0] - origin[0], from[1] - origin[1], from[2] - origin[2]));
        double sx = to[0] - from[0], sy = to[1] - from[1], sz = to[2] - from[2];
        if (Math.Abs(sx) > 1e-6 && Math.Abs(sy) > 1e-6 && Math.Abs(sz) > 1e-6) {
            // Visits the eight corners at local offsets 0 or size. For From (4,0,4) and To
            // (12,8,12) with no rotation, x spans 0.25 to 0.75 and y spans 0 to 0.5.
            foreach (double a in new[] { 0.0, sx })
            foreach (double b in new[] { 0.0, sy })
            foreach (double c in new[] { 0.0, sz })
                for (int i = 0; i < 3; i++) {
                    double v = m[i, 0] * a + m[i, 1] * b + m[i, 2] * c + m[i, 3];
                    lo[i] = Math.Min(lo[i], v);
                    hi[i] = Math.Max(hi[i], v);
                }
        }
        // Children receive the full matrix, which includes this element's From translation.
        if (e.Children != null) foreach (ShapeElement ch in e.Children) Walk(ch, m, skip, lo, hi);
    }

    static double[,] Ident() => new[,] { { 1.0, 0, 0, 0 }, { 0, 1.0, 0, 0 }, { 0, 0, 1.0, 0 }, { 0, 0, 0, 1.0 } };
    static double[,] Trans(double x, double y, double z) { var m = Ident(); m[0, 3] = x; m[1, 3] = y; m[2, 3] = z; return m; }
    static double[,] Scale(double x, double y, double z) { var m = Ident(); m[0, 0] = x; m[1, 1] = y; m[2, 2] = z; return m; }

    static double[,] Rot(char axis, double deg) {
        double r = deg * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
        var m = Ident();
        if (axis == 'x') { m[1, 1] = c; m[1, 2] = -s; m[2, 1] = s; m[2, 2] = c; }
        if (axis == 'y') { m[0, 0] = c; m[0, 2] = s; m[2, 0] = -s; m[2, 2] = c; }
        if (axis == 'z') { m[0, 0] = c; m[0, 1] = -s; m[1, 0] = s; m[1, 1] = c; }
        return m;
    }

    /// <summary>
    /// Row-by-column product a·b, so b acts on a point before a does.
    /// </summary>
    static double[,] Mul(double[,] a, double[,] b) {
        var r = new double[4, 4];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
            r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
        return r;
    }
}
