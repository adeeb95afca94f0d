// A worn item's mesh bounds are measured on the player's body template
// (WearableBaked -> ComponentRenderer). A shape with stepparents -- the Seraph,
// the Crawler -- is drawn by the local template skeleton instead, and the two
// differ. The display then trusts item sizes.json, which knows only the native
// art, and lets the worn clothing spill over a neighbouring slot.
//
// GetCachedShape hands back a shared instance and the player's paper is one of them.
// The transforms are Mul-ed, never stored.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using HarmonyLib;
using Vintagestory.API.Config;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Replaces a worn item's display extent with one computed on the Seraph skeleton, when the
    /// item's shape hangs elements on step parents. Register bails out early on missing input or a
    /// shape with no step parent. Otherwise it fetches the bone world matrices, which SeraphBones
    /// builds once and shares, and Walk turns every drawn element into its eight corners. The
    /// corners go through the item's model transform into a vertex-only mesh. ExtentOf boxes both
    /// meshes, and IsSeraphMesh decides whether the computed box may replace the drawn one. All
    /// matrices are built per call in block units (voxels / 16).
    /// </summary>
    public static class ClothingExtent
    {
        /// <summary>
        /// Guards the one-time bone load; seraphTried is set before loading, so a failed load is
        /// not retried and null keeps being returned.
        /// </summary>
        private static readonly object seraphLock = new();
        private const string SeraphShape = "game:shapes/entity/humanoid/seraph-faceless.json";
        /// <summary>
        /// Lower-cased element name mapped to that element's 4x4 world matrix in the Seraph shape;
        /// shared by every call and only read after it is built.
        /// </summary>
        private static Dictionary<string, double[,]> seraphBones;
        private static bool seraphTried;
        /// <summary>
        /// Tolerances in blocks: Slack is 2 voxels, Extra is 4 voxels.
        /// </summary>
        private const float Slack = 0.125f;
        private const float Extra = 0.25f;

        /// <summary>
        /// The only effect is SetMeshExtent(mesh, wire). Every early return leaves the mesh's
        /// extent as it was, including when a step parent cannot be found among the bones.
        /// </summary>
        public static void Register(ICoreClientAPI capi, ItemSlot slot, ModelTransform transform, MeshData mesh)
        {
            if (capi == null || mesh == null) return;
            AssetLocation from = slot?.Itemstack?.Item?.Shape?.Base;
            if (from == null) return;
            Shape own = capi.TesselatorManager.GetCachedShape(from);
            if (own?.Elements == null || !HasStepParent(own.Elements)) return;
            var bones = SeraphBones(capi);
            if (bones == null) return;

            var points = new List<double[]>();
            if (!Walk(own.Elements, Ident(), bones, points) || points.Count == 0) return;
            // The corners are stored as bare vertices so that the same ModelTransform and ExtentOf
            // code used for the drawn mesh can run on them.
            var side = new MeshData(points.Count, 0, false, true, true, true);
            foreach (double[] p in points) side.AddVertexSkipTex((float)p[0], (float)p[1], (float)p[2]);
            if (transform != null)
            {
                // The corners pass through the item's model transform so the two boxes are
                // compared in the same space.
                transform.EnsureDefaultValues();
                side.ModelTransform(transform);
            }
            float[] wire = ExtentOf(side);
            float[] drawn = ExtentOf(mesh);
            if (wire == null || drawn == null || !IsSeraphMesh(drawn, wire)) return;
            BEUniversalDisplay.SetMeshExtent(mesh, wire);
        }

        /// <summary>
        /// Boxes are [minX, minY, minZ, maxX, maxY, maxZ]. The check fails when the drawn box sits
        /// inside the computed one by more than Slack on any side. It passes only if the drawn box
        /// also spills past it by more than Extra somewhere. Example: drawn x [-0.3, 0.5] against
        /// computed x [0, 0.5] gives -0.3 &gt; 0.125 false, 0.5 &lt; 0.375 false, and 0 - (-0.3) =
        /// 0.3 &gt; 0.25, so the result is true.
        /// </summary>
        private static bool IsSeraphMesh(float[] drawn, float[] wire)
        {
            bool grows = false;
            for (int a = 0; a < 3; a++)
            {
                if (drawn[a] > wire[a] + Slack || drawn[a + 3] < wire[a + 3] - Slack)
                    return false;
                if (wire[a] - drawn[a] > Extra || drawn[a + 3] - wire[a + 3] > Extra)
                    grows = true;
            }
            return grows;
        }

        /// <summary>
        /// Returns null for a missing or empty mesh; otherwise the running min and max of every
        /// vertex, in the same six-value layout.
        /// </summary>
        private static float[] ExtentOf(MeshData m)
        {
            if (m?.xyz == null || m.VerticesCount == 0) return null;
            var e = new[] {
                float.MaxValue, float.MaxValue, float.MaxValue,
                float.MinValue, float.MinValue, float.MinValue
            };
            for (int i = 0; i < m.VerticesCount; i++)
                for (int a = 0; a < 3; a++)
                {
                    float v = m.xyz[i * 3 + a];
                    if (v < e[a]) e[a] = v;
                    if (v > e[a + 3]) e[a + 3] = v;
                }
            return e;
        }

        /// <summary>
        /// Searches depth-first and is true as soon as any element, at any depth, names a step
        /// parent.
        /// </summary>
        private static bool HasStepParent(ShapeElement[] elements)
        {
            foreach (var e in elements ?? Array.Empty<ShapeElement>())
            {
                if (e == null)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(e.StepParentName) || HasStepParent(e.Children)) return true;
            }
            return false;
        }

        /// <summary>
        /// Bones are keyed lower-case by World, and Walk looks them up lower-case, so name case in
        /// either shape does not matter.
        /// </summary>
        private static Dictionary<string, double[,]> SeraphBones(ICoreClientAPI capi)
        {
            lock (seraphLock)
            {
                if (seraphTried) return seraphBones;
                seraphTried = true;
                Shape shape = Shape.TryGet(capi, new AssetLocation(SeraphShape));
                if (shape?.Elements == null) return null;
                var bones = new Dictionary<string, double[,]>();
                World(shape.Elements, Ident(), bones);
                return seraphBones = bones;
            }
        }

        /// <summary>
        /// Walks depth-first, carrying each parent's world matrix down. A step-parented element
        /// drops its tree parent and starts from the bone's matrix. An unknown bone aborts the
        /// whole walk with false. Each drawn element adds 8 corners. Corners run from 0 to the
        /// element's size because Local already moves to From. Example: From (0,0,0) To (8,16,4)
        /// gives w 0.5, h 1, l 0.25.
        /// </summary>
        private static bool Walk(ShapeElement[] els, double[,] parent, Dictionary<string, double[,]> bones, List<double[]> points)
        {
            foreach (var e in els ?? Array.Empty<ShapeElement>())
            {
                if (e == null)
                {
                    continue;
                }
                double[,] m = parent;
                if (!string.IsNullOrEmpty(e.StepParentName) &&
                    !bones.TryGetValue(e.StepParentName.ToLowerInvariant(), out m))
                    return false;
                m = Mul(m, Local(e));
                if (Drawn(e))
                {
                    double w = (e.To[0] - e.From[0]) / 16, h = (e.To[1] - e.From[1]) / 16, l = (e.To[2] - e.From[2]) / 16;
                    foreach (double ax in new[] { 0.0, w })
                        foreach (double ay in new[] { 0.0, h })
                            foreach (double az in new[] { 0.0, l })
                                points.Add(new[] {
                                    m[0,0]*ax + m[0,1]*ay + m[0,2]*az + m[0,3],
                                    m[1,0]*ax + m[1,1]*ay + m[1,2]*az + m[1,3],
                                    m[2,0]*ax + m[2,1]*ay + m[2,2]*az + m[2,3]
                                });
                }
                if (!Walk(e.Children, m, bones, points)) return false;
            }
            return true;
        }

        /// <summary>
        /// An element counts only if it has nonzero size on all three axes and at least one enabled
        /// face; FacesResolved is checked in preference to Faces when it is present.
        /// </summary>
        private static bool Drawn(ShapeElement el)
        {
            if (el.From == null || el.To == null) return false;
            for (int a = 0; a < 3; a++)
                if (Math.Abs(el.To[a] - el.From[a]) < 1e-6) return false;
            if (el.FacesResolved != null)
            {
                foreach (var f in el.FacesResolved)
                    if (f != null && f.Enabled) return true;
                return false;
            }
            if (el.Faces != null)
            {
                foreach (var f in el.Faces.Values)
                    if (f != null && f.Enabled) return true;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Maps element space (origin at From) to parent space. It moves to the rotation origin,
        /// rotates X then Y then Z, scales, then shifts by From minus origin. Example: From x 4 and
        /// origin x 8 with no rotation and unit scale give 0.5 - 0.25 = 0.25, which is From / 16.
        /// </summary>
        private static double[,] Local(ShapeElement e)
        {
            double[] o = e.RotationOrigin ?? new double[3], f = e.From ?? new double[3];
            double[,] m = Trans(o[0] / 16, o[1] / 16, o[2] / 16);
            m = Mul(m, Rot('x', e.RotationX));
            m = Mul(m, Rot('y', e.RotationY));
            m = Mul(m, Rot('z', e.RotationZ));
            m = Mul(m, Scale(e.ScaleX, e.ScaleY, e.ScaleZ));
            return Mul(m, Trans((f[0] - o[0]) / 16, (f[1] - o[1]) / 16, (f[2] - o[2]) / 16));
        }

        private static double[,] Ident() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
        private static double[,] Trans(double x, double y, double z) { var m = Ident(); m[0, 3] = x; m[1, 3] = y; m[2, 3] = z; return m; }
        private static double[,] Scale(double x, double y, double z) { var m = Ident(); m[0, 0] = x; m[1, 1] = y; m[2, 2] = z; return m; }
        /// <summary>
        /// Degrees in; any axis other than 'x', 'y' or 'z' yields the identity.
        /// </summary>
        private static double[,] Rot(char axis, double deg)
        {
            double r = deg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            var m = Ident();
            if (axis == 'x') { m[1, 1] = c; m[1, 2] = -s; m[2, 1] = s; m[2, 2] = c; }
            if (axis == 'y') { m[0, 0] = c; m[0, 2] = s; m[2, 0] = -s; m[2, 2] = c; }
            if (axis == 'z') { m[0, 0] = c; m[0, 1] = -s; m[1, 0] = s; m[1, 1] = c; }
            return m;
        }

        /// <summary>
        /// Row-major product a·b, so Mul(parent, Local(e)) applies the element's own transform
        /// first.
        /// </summary>
        private static double[,] Mul(double[,] a, double[,] b)
        {
            var r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        /// <summary>
        /// Records every named element's world matrix. A name met again later in the traversal
        /// overwrites the earlier entry.
        /// </summary>
        private static void World(ShapeElement[] els, double[,] parent, Dictionary<string, double[,]> bones)
        {
            foreach (var e in els ?? Array.Empty<ShapeElement>())
            {
                if (e == null)
                {
                    continue;
                }
                double[,] m = Mul(parent, Local(e));
                // Unnamed elements are still traversed so their named children get correct
                // matrices.
                if (e.Name != null) bones[e.Name.ToLowerInvariant()] = m;
                World(e.Children, m, bones);
            }
        }
    }
}
