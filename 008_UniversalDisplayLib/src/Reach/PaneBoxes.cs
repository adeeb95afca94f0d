using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.Reach;

/// <summary>
/// Boxes of a display case, measured straight out of its shape file: the groups of unmoving
/// elements under an element whose name begins with "static", the remaining unmoving carcass,
/// and the elements each configured animation moves - shut, open and along the sweep.
/// </summary>
public sealed class PaneBoxes {
  static readonly Dictionary<string, PaneBoxes> Cache = new();

  /// <summary>One box per group of unmoving elements that hang under an element named "static…".</summary>
  public Cuboidf[] Fixed { get; private init; } = Array.Empty<Cuboidf>();
  /// <summary>The unmoving elements outside any static group, with duplicates dropped and touching boxes joined.</summary>
  public Cuboidf[] Solid { get; private init; } = Array.Empty<Cuboidf>();
  /// <summary>
  /// Per animation, the shut bounds of all elements it moves, or null when it moves nothing.
  /// </summary>
  public Cuboidf[]   Shut   { get; private init; } = Array.Empty<Cuboidf>();
  /// <summary>
  /// Per animation, the same elements' bounds at the last key frame.
  /// </summary>
  public Cuboidf[]   Open   { get; private init; } = Array.Empty<Cuboidf>();
  /// <summary>Per animation, the bounds of each moved element at every sweep step, in sweep order.</summary>
  public Cuboidf[][] Sweep { get; private init; } = Array.Empty<Cuboidf[]>();
  /// <summary>One set of boxes per <c>animOpen</c> entry, in the configured order: each moved element in its open pose.</summary>
  public Cuboidf[][] OpenParts { get; private init; } = Array.Empty<Cuboidf[]>();

  public static PaneBoxes? For(ICoreAPI api, CompositeShape? shape, string[] animOpen) {
    if(shape?.Base == null) return null;
    var asset = shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
    // The key includes the ignored elements and the animation list in their order, so the same
    // shape with a different open list is measured apart.
    var key = $"{(string)asset}|{string.Join(",", shape.IgnoreElements ?? Array.Empty<string>())}|{string.Join(",", animOpen)}";
    // One lock covers both the lookup and the measuring, so callers wait while any shape is
    // measured.
    lock(Cache) {
      if(Cache.TryGetValue(key, out var hit)) return hit;
      var model = Shape.TryGet(api, asset);
      var made = model == null ? null : Measure(model, animOpen, shape.IgnoreElements);
      // A failed load or measure is cached as null too, so a missing shape is not retried.
      Cache[key] = made;
      return made;
    }
  }

  static PaneBoxes? Measure(Shape model, string[] animOpen, string[]? ignore) {
    var skip   = new HashSet<string>(ignore ?? Array.Empty<string>());
    var shut   = Parts(model, (Animation?)null, skip);
    var moved = new HashSet<string>[animOpen.Length];
    var open  = new Cuboidf?[animOpen.Length];
    var shutP = new Cuboidf?[animOpen.Length];
    var sweep = new Cuboidf[animOpen.Length][];
    var parts = new Cuboidf[animOpen.Length][];
    for(int i = 0; i < animOpen.Length; i++) {
      var anim = Find(model, animOpen[i]);
      moved[i] = Moved(anim);
      sweep[i] = Array.Empty<Cuboidf>();
      parts[i] = Array.Empty<Cuboidf>();
      // An animation that moves nothing keeps empty sweep and parts, and null shut and open
      // entries.
      if(moved[i].Count == 0) continue;
      var roots = moved[i];
      // A part belongs to this animation if it or any of its ancestors is moved, so children swing
      // with their parent.
      shutP[i] = Bounds(shut.Where(p => p.chain.Any(roots.Contains)));
      open[i]  = Bounds(Parts(model, anim, skip).Where(p => p.chain.Any(roots.Contains)));
      var parted = Parts(model, anim, skip).Where(p => p.chain.Any(roots.Contains))
        .Select(p => Bounds(new[] { p })!).Where(b => b != null);
      parts[i] = parted.ToArray();
      // Sample the animation evenly up to its last key frame.
      var period = anim?.KeyFrames is { Length: > 0 } kf
        ? kf.Where(k => k != null).Select(k => (double)k.Frame).DefaultIfEmpty(0).Max() : 0;
      var swept = new List<Cuboidf>();
      // Steps run from 1 to SweepSteps, so frame 0 is never sampled and the last sample lands on
      // the final key frame. With a period of 24 the frames are 2, 4 and so on up to 24.
      for(int n = 1; n <= SweepSteps; n++)
        foreach(var p in Parts(model, PoseAt(anim, period * n / SweepSteps), skip)
                  .Where(p => p.chain.Any(roots.Contains)))
          swept.Add(Bounds(new[] { p })!);
      sweep[i] = swept.Where(b => b != null!).ToArray();
    }
    // Anything any animation moves is kept out of both the fixed and the solid boxes.
    var allMoving = new HashSet<string>(moved.SelectMany(m => m));
    // The parts that no animation moves.
    var others = shut.Where(p => !p.chain.Any(allMoving.Contains)).ToList();
    var staticGroups = StaticGroups(others);
    // Static-named groups become the fixed boxes; the rest of the unmoving parts the solid ones.
    return new PaneBoxes {
      Fixed = staticGroups ?? Array.Empty<Cuboidf>(),
      Solid = Joined(Distinct(others.Where(p => !p.chain.Any(IsStatic)).Select(p => Bounds(new[] { p })!))),
      Shut  = shutP.ToArray()!, Open = open.ToArray()!, Sweep = sweep, OpenParts = parts,
    };
  }

  // ---- the animation ----------------------------------------------------------------------

  /// <summary>The animation whose code (or lower-cased name) matches, or null.</summary>
  static Animation? Find(Shape model, string code) {
    if(string.IsNullOrEmpty(code) || model.Animations == null) return null;
    // An animation with no Code is matched by its lower-cased Name, and either way the match
    // ignores case.
    return model.Animations.FirstOrDefault(a =>
      a != null && string.Equals(a.Code ?? a.Name?.ToLowerInvariant(), code, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>The names of all elements that some key frame rotates or offsets.</summary>
  static HashSet<string> Moved(Animation? anim) {
    var moved = new HashSet<string>();
    foreach(var k in anim?.KeyFrames ?? Array.Empty<AnimationKeyFrame>()) {
      if(k?.Elements == null) continue;
      foreach(var (name, el) in k.Elements) {
        if(el == null) continue;
        // Only non-zero values count. An element keyed at zero in every frame is not treated as
        // moving.
        if((el.RotationX ?? 0) != 0 || (el.RotationY ?? 0) != 0 || (el.RotationZ ?? 0) != 0 ||
           (el.OffsetX ?? 0) != 0 || (el.OffsetY ?? 0) != 0 || (el.OffsetZ ?? 0) != 0)
          moved.Add(name);
      }
    }
    return moved;
  }

  /// <summary>Every element's pose at the animation's last key frame.</summary>
  static Dictionary<string, double[]> PoseAtEnd(Animation? anim) {
    var end = new Dictionary<string, double[]>();
    // The last key frame means the one with the highest frame number, not the last one listed.
    var last = anim?.KeyFrames?.Where(k => k != null).OrderBy(k => k.Frame).LastOrDefault();
    if(last == null) return end;
    // Each element holds its own last keyed pose, even when the final key frame does not list it.
    return PoseAt(anim, last.Frame);
  }

  /// <summary>Every element's pose at a sampled frame, interpolated linearly between its key frames - each element its own timeline, a pose holding once passed.</summary>
  static Dictionary<string, double[]> PoseAt(Animation? anim, double frame) {
    var keys = new Dictionary<string, List<(double frame, double[] v)>>();
    foreach(var k in anim?.KeyFrames ?? Array.Empty<AnimationKeyFrame>()) {
      if(k?.Elements == null) continue;
      foreach(var (name, el) in k.Elements) {
        if(el == null) continue;
        if(!keys.TryGetValue(name, out var list)) keys[name] = list = new();
        list.Add((k.Frame, new[] {
          el.RotationX ?? 0,el.RotationY ?? 0,el.RotationZ ?? 0,
          el.OffsetX ?? 0,el.OffsetY ?? 0,el.OffsetZ ?? 0 }));
      }
    }
    var pose = new Dictionary<string, double[]>();
    foreach(var (name, list) in keys) {
      list.Sort((a, b) => a.frame.CompareTo(b.frame));
      // An element whose first key frame comes after frame 0 starts from a zero pose at frame 0,
      // so early samples ease in from rest.
      if(list[0].frame > 0) list.Insert(0, (0, new double[6]));
      var (f0, v0) = list[0];
      var (f1, v1) = list[0];
      // f0 ends on the last key at or before the frame and f1 on the first one after it. Past the
      // last key both stay on it, so t is 0 and that pose holds.
      foreach(var (f, v) in list) { if(f <= frame) (f0, v0) = (f, v); else { (f1, v1) = (f, v); break; } }
      // For example, keys at frames 0 and 10 with rotation 0 and 90 give 45 at frame 5.
      var t = f1 > f0 ? Math.Clamp((frame - f0) / (f1 - f0), 0, 1) : 0;
      pose[name] = Enumerable.Range(0,6).Select(i => v0[i] + (v1[i] - v0[i]) * t).ToArray();
    }
    return pose;
  }

  // ---- world-space boxes ------------------------------------------------------------------

  static List<(string[] chain, double[] box)> Parts(Shape model, Animation? anim, HashSet<string> skip)
    => Parts(model, PoseAtEnd(anim), skip);

  static List<(string[] chain, double[] box)> Parts(Shape model, Dictionary<string, double[]> pose, HashSet<string> skip) {
    var parts = new List<(string[], double[])>();
    foreach(var e in model.Elements ?? Array.Empty<ShapeElement>()) Walk(e, Ident(), Array.Empty<string>(), pose, skip, parts);
    return parts;
  }

  static void Walk(ShapeElement? e, double[,] parent, string[] chain, Dictionary<string, double[]> pose,
                   HashSet<string> skip, List<(string[], double[])> parts) {
    if(e == null || e.Name != null && skip.Contains(e.Name)) return;
    var here = chain.Append(e.Name ?? "").ToArray();
    // Shape coordinates are in sixteenths of a block, so 16 becomes 1.0.
    var rot  = (e.RotationOrigin ?? new double[3]).Select(v => v / 16).ToArray();
    var from = (e.From ?? new double[3]).Select(v => v / 16).ToArray();
    var to   = (e.To   ?? new double[3]).Select(v => v / 16).ToArray();
    var p    = pose.TryGetValue(e.Name ?? "", out var v) ? v : new double[6];
    // The order of steps is move to the rotation origin, rotate X then Y then Z, scale, then move
    // back by the origin and on to From. Reordering these changes every box.
    var m = Mul(parent, Trans(rot[0],rot[1],rot[2]));
    m = Mul(m, Rot('x', e.RotationX + p[0]));
    m = Mul(m, Rot('y', e.RotationY + p[1]));
    m = Mul(m, Rot('z', e.RotationZ + p[2]));
    m = Mul(m, Scale(e.ScaleX, e.ScaleY, e.ScaleZ));
    // Offsets are in shape units like From, so they are divided by 16 too; an offset of 8 moves
    // the element half a block.
    m = Mul(m, Trans(from[0] + p[3] / 16 - rot[0], from[1] + p[4] / 16 - rot[1], from[2] + p[5] / 16 - rot[2]));
    var (dx, dy, dz) = (to[0] - from[0], to[1] - from[1], to[2] - from[2]);
    // Elements that are flat on any axis add no box, though their children are still walked with
    // this matrix.
    if(Math.Abs(dx) > 1e-6 && Math.Abs(dy) > 1e-6 && Math.Abs(dz) > 1e-6) {
      var b = new [] { double.MaxValue,double.MaxValue,double.MaxValue, double.MinValue,double.MinValue,double.MinValue };
      // All eight corners are transformed, so a rotated element gets the axis-aligned box around
      // its turned corners.
      foreach(var x in new[] { 0d,dx }) foreach(var y in new[] { 0d,dy }) foreach(var z in new[] { 0d,dz })
        for(int i = 0; i < 3; i++) {
          var w = m[i,0]*x + m[i,1]*y + m[i,2]*z + m[i,3];
          b[i] = Math.Min(b[i], w); b[i+3] = Math.Max(b[i+3], w);
        }
      parts.Add((here, b));
    }
    foreach(var c in e.Children ?? Array.Empty<ShapeElement>()) Walk(c, m, here, pose, skip, parts);
  }

  static Cuboidf? Bounds(IEnumerable<(string[] c, double[] box)> parts) {
    var b = new [] { double.MaxValue,double.MaxValue,double.MaxValue, double.MinValue,double.MinValue,double.MinValue };
    foreach(var (_, box) in parts)
      for(int i = 0; i < 3; i++) { b[i] = Math.Min(b[i], box[i]); b[i+3] = Math.Max(b[i+3], box[i+3]); }
    // If there were no parts, the min stays above the max and the result is null.
    return b[0] > b[3] ? null : new Cuboidf((float)b[0], (float)b[1], (float)b[2], (float)b[3], (float)b[4], (float)b[5]);
  }

  // An element counts as static by its name.
  static bool IsStatic(string? name) => name != null && name.StartsWith("static", StringComparison.OrdinalIgnoreCase);

  static Cuboidf[]? StaticGroups(List<(string[] chain, double[] box)> parts) {
    var groups = new Dictionary<string, List<(string[], double[])>>();
    var names  = new List<string>();
    foreach(var p in parts) {
      // The innermost static-named ancestor is the group key, so nested static elements form their
      // own groups. Equal names share one group.
      var root = p.chain.LastOrDefault(IsStatic);
      if(root == null) continue;
      if(!groups.TryGetValue(root, out var list)) { groups[root] = list = new(); names.Add(root); }
      list.Add(p);
    }
    // The result is null only when no part has a static-named element in its chain. Otherwise the
    // array can be empty, and Measure turns null into an empty array anyway.
    return names.Count == 0 && !parts.Any(p => p.chain.Any(IsStatic))
      ? null : names.Select(g => Bounds(groups[g])).Where(b => b != null).ToArray()!;
  }

  // Drops every box that lies inside a later, larger one or inside one already kept.
  static Cuboidf[] Distinct(IEnumerable<Cuboidf> boxes) {
    var list = boxes.Where(b => b != null).ToList();
    var keep = new List<Cuboidf>();
    for(int i = 0; i < list.Count; i++)
      if(!list.Skip(i + 1).Any(b => within(list[i], b) && !within(b, list[i])) &&
         !keep.Any(k => within(list[i], k))) keep.Add(list[i]);
    return keep.ToArray();
  }

  // Boxes that match on two axes and touch on the third become one box, until none are left to join.
  static Cuboidf[] Joined(Cuboidf[] boxes) {
    var list = boxes.ToList();
    bool grew = true;
    while(grew) {
      grew = false;
      // After each merge the scan starts over, since the merged box may now join boxes it skipped
      // before.
      for(int i = 0; i < list.Count && !grew; i++)
      for(int j = i + 1; j < list.Count && !grew; j++) {
        var a = list[i]; var b = list[j];
        var sameX = eq(a.X1, b.X1) && eq(a.X2, b.X2);
        var sameY = eq(a.Y1, b.Y1) && eq(a.Y2, b.Y2);
        var sameZ = eq(a.Z1, b.Z1) && eq(a.Z2, b.Z2);
        var touchX = a.X1 <= b.X2 + 0.001f && b.X1 <= a.X2 + 0.001f;
        var touchY = a.Y1 <= b.Y2 + 0.001f && b.Y1 <= a.Y2 + 0.001f;
        var touchZ = a.Z1 <= b.Z2 + 0.001f && b.Z1 <= a.Z2 + 0.001f;
        // Only boxes that match exactly on two axes merge, so the union adds no empty space. Boxes
        // that overlap or sit within 0.001 on the third axis still count.
        if(!((sameY && sameZ && touchX) || (sameX && sameZ && touchY) ||
             (sameX && sameY && touchZ))) continue;
        list[i] = new Cuboidf(Math.Min(a.X1, b.X1), Math.Min(a.Y1, b.Y1), Math.Min(a.Z1, b.Z1),
                              Math.Max(a.X2, b.X2), Math.Max(a.Y2, b.Y2), Math.Max(a.Z2, b.Z2));
        list.RemoveAt(j);
        grew = true;
      }
    }
    return list.ToArray();
  }

  // Coordinates equal to within a thousandth.
  static bool eq(float a, float b) => Math.Abs(a - b) <= 0.001f;

  // Whether box a lies inside box b, allowing a tolerance of 0.0001.
  static bool within(Cuboidf a, Cuboidf b)
    => a.X1 >= b.X1 - 0.0001f && a.Y1 >= b.Y1 - 0.0001f && a.Z1 >= b.Z1 - 0.0001f &&
       a.X2 <= b.X2 + 0.0001f && a.Y2 <= b.Y2 + 0.0001f && a.Z2 <= b.Z2 + 0.0001f;

  /// <summary>Number of poses sampled along each animation.</summary>
  const int SweepSteps = 12;

  // ---- 4x4 transform matrices -------------------------------------------------------------

  static double[,] Ident() => new double[,] { {1,0,0,0},{0,1,0,0},{0,0,1,0},{0,0,0,1} };
  static double[,] Trans(double x, double y, double z) { var m = Ident(); m[0,3] = x; m[1,3] = y; m[2,3] = z; return m; }
  static double[,] Scale(double x, double y, double z) { var m = Ident(); m[0,0] = x; m[1,1] = y; m[2,2] = z; return m; }
  static double[,] Rot(char axis, double deg) {
    var r = deg * Math.PI / 180; var c = Math.Cos(r); var s = Math.Sin(r); var m = Ident();
    // These are right-handed rotation matrices with the angle given in degrees.
    if(axis=='x'){ m[1,1]=c; m[1,2]=-s; m[2,1]=s; m[2,2]=c; }
    if(axis=='y'){ m[0,0]=c; m[0,2]=s; m[2,0]=-s; m[2,2]=c; }
    if(axis=='z'){ m[0,0]=c; m[0,1]=-s; m[1,0]=s; m[1,1]=c; }
    return m;
  }
  static double[,] Mul(double[,] a, double[,] b) {
    var o = new double[4,4];
    for(int i=0;i<4;i++) for(int j=0;j<4;j++)
      o[i,j] = a[i,0]*b[0,j]+a[i,1]*b[1,j]+a[i,2]*b[2,j]+a[i,3]*b[3,j];
    return o;
  }
}
