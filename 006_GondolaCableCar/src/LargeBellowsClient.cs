/*
 * Renders two kinds of workshop furniture on the client without any placed block: bellows poses
 * and bloomery contents. LargeBellowsRenderMesh animates the block's own shape once, skins its
 * joint-tagged rest mesh for each of 40 sampled poses on demand, and keeps each upload until
 * Dispose. LargeBloomeryDisplayView turns a synced module tree into validated LargeBloomeryVisual
 * records and reuses its last list while layout, tree and revision are unchanged.
 * LargeBloomeryRenderMesh wraps the game's bloomery contents renderer and reaches its private mesh
 * and texture fields so callers can draw the fill themselves.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeBellowsRenderMesh : IDisposable
{
    /// <summary>
    /// Number of sampled poses; requested frames are clamped to 0..39 and each index gets at most
    /// one uploaded mesh.
    /// </summary>
    internal const int Frames = 40;
    private readonly ICoreClientAPI api;
    private readonly ClientAnimator animator;
    private readonly MeshData rest;
    private readonly CompositeShape orientation;
    private readonly Dictionary<string, AnimationMetaData> active;
    /// <summary>
    /// Lazily filled upload cache with one slot per sampled pose; slots stay null until Frame asks
    /// for them.
    /// </summary>
    private readonly MultiTextureMeshRef[] poses = new MultiTextureMeshRef[Frames];

    internal LargeBellowsRenderMesh(
        ICoreClientAPI api, Block block)
    {
        this.api = api;
        orientation = block.Shape;
        var renderedShape = Shape.TryGet(api, ShapeAsset(block.Shape.Base))?.Clone()
            ?? throw new InvalidOperationException(
                "Missing native bellows model.");
        var shape = renderedShape;
        shape.InitForAnimations(
            api.Logger, block.Code.ToString(), []);
        // Fixed scale 1 and empty callbacks: the animator is used only to compute joint matrices.
        animator = new ClientAnimator(
            () => 1,
            shape.Animations,
            shape.Elements,
            shape.JointsById,
            _ => { },
            (_, _) => { });
        var prototype = block.Attributes?["bellowAnimation"]
            .AsObject<AnimationMetaData>()?.Clone();
        prototype ??= new AnimationMetaData
        {
            Code = "bellowing",
            Animation = "bellowing",
            AnimationSpeed = 1.5f,
        };
        var animation = prototype;
        // Very high ease speeds give the animation full weight at once, so a posed frame does not
        // blend in from rest.
        animation.EaseInSpeed = 1000;
        animation.EaseOutSpeed = 1000;
        animation.Init();
        active = new() { [animation.Code] = animation };
        // A first tiny step starts the animation so that GetAnimationState can find its run in
        // Frame.
        animator.OnFrame(active, 0.001f);
        api.Tesselator.TesselateShapeWithJointIds(
            "gcc-mobile-bellows", shape, ref rest,
            api.Tesselator.GetTextureSource(block),
            new Vec3f(), null, null);
        // Skinning needs one joint id per vertex, so a mesh tesselated without them fails here
        // rather than at the first Frame.
        if (rest.CustomInts?.Values is null
            || rest.CustomInts.Count < rest.VerticesCount)
            throw new InvalidOperationException(
                "Native bellows mesh has no joint addresses.");
    }

    internal static AssetLocation ShapeAsset(AssetLocation source) =>
        source.Clone().WithPathPrefixOnce("shapes/")
            .WithPathAppendixOnce(".json");

    internal MultiTextureMeshRef Frame(int frame)
    {
        frame = Math.Clamp(frame, 0, Frames - 1);
        if (poses[frame] is { } posed)
            return posed;
        var run = animator.GetAnimationState("bellowing");
        run.EasingFactor = 1;
        // Maps the 40 samples linearly onto the clip: with QuantityFrames 31, frame 39 gives
        // 39*30/39 = 30 (the last frame) and frame 20 gives about 15.4.
        run.CurrentFrame = frame * (run.Animation.QuantityFrames - 1f)
            / (Frames - 1);
        // A zero delta recomputes the matrices for the frame just set without advancing it.
        animator.OnFrame(active, 0);
        var mesh = Skin(rest, animator.Matrices);
        // Rotates about the block centre by the block's own shape rotation, which is given in
        // degrees.
        mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f),
            orientation.rotateX * GameMath.DEG2RAD,
            orientation.rotateY * GameMath.DEG2RAD,
            orientation.rotateZ * GameMath.DEG2RAD);
        return poses[frame] = api.Render.UploadMultiTextureMesh(mesh);
    }

    /// <summary>
    /// Returns a copy of the rest mesh in which each vertex is moved by the 16-float matrix of its
    /// joint. A whole clone is transformed once per distinct joint and only that joint's vertices
    /// are copied across, so cost grows with joints times vertices.
    /// </summary>
    internal static MeshData Skin(MeshData rest, float[] matrices)
    {
        var skinned = rest.Clone();
        int[] joints = rest.CustomInts?.Values
            ?? throw new InvalidOperationException("Missing bellows joints.");
        var used = new HashSet<int>();
        for (int i = 0; i < rest.VerticesCount; i++) used.Add(joints[i]);
        foreach (int joint in used)
        {
            // Joint 2 reads floats 32..47, so the array must hold at least 48 values.
            if (joint < 0 || (joint + 1) * 16 > matrices.Length)
                throw new InvalidOperationException(
                    "Invalid bellows bone index.");
            var matrix = new float[16];
            Array.Copy(matrices, joint * 16, matrix, 0, 16);
            var transformed = rest.Clone().MatrixTransform(matrix);
            for (int i = 0; i < rest.VerticesCount; i++)
            {
                if (joints[i] != joint) continue;
                Array.Copy(transformed.xyz, i * 3, skinned.xyz, i * 3, 3);
                if (skinned.Flags != null) skinned.Flags[i] = transformed.Flags[i];
                if (skinned.Normals != null && i < skinned.NormalsCount)
                    skinned.Normals[i] = transformed.Normals[i];
            }
        }
        // Joint ids are dropped so the uploaded mesh carries no skinning data.
        skinned.CustomInts = null;
        skinned.CustomFloats = null;
        return skinned;
    }

    public void Dispose()
    {
        // Poses that were never requested are null and skipped.
        foreach (var frame in poses) frame?.Dispose();
    }
}

internal sealed record LargeBloomeryVisual(
    LargeHouseModulePlacement Placement,
    float Fill,
    bool Burning,
    int Glow);

internal sealed class LargeBloomeryDisplayView
{
    private IReadOnlyList<LargeHouseModulePlacement> layout;
    private ITreeAttribute tree;
    private long revision = -1;
    private IReadOnlyList<LargeBloomeryVisual> values =
        Array.Empty<LargeBloomeryVisual>();

    /// <summary>
    /// Rebuilds only when the layout list, the state tree object or its revision changed; in-place
    /// edits to the same tree without a revision bump return the cached list. A missing state reads
    /// as revision -1 and yields an empty list.
    /// </summary>
    internal IReadOnlyList<LargeBloomeryVisual> Read(
        IReadOnlyList<LargeHouseModulePlacement> latest,
        ITreeAttribute state)
    {
        long value = state?.GetLong("revision", -1) ?? -1;
        if (ReferenceEquals(latest, layout)
            && ReferenceEquals(tree, state) && value == revision)
            return values;
        layout = latest;
        tree = state;
        revision = value;
        var result = new List<LargeBloomeryVisual>();
        if (value >= 0 && state != null
            && state.GetInt("version") == 1)
        {
            var modules = state.GetTreeAttribute("modules");
            // Trees with over 512 entries are ignored entirely. Each bloomery placement is looked
            // up by its id in "N" form, and an entry is kept only if it is flagged, has a
            // revision, and has a finite fill within 0..14 and a glow within 0..250; any other
            // entry is skipped without error.
            if (modules != null && modules.Count <= 512)
                foreach (var placement in latest)
                    if (placement.Kind == LargeHouseModuleKind.Bloomery
                        && modules.GetTreeAttribute(
                            placement.Id.ToString("N")) is { } tank
                        && tank.GetBool("bloomery")
                        && tank.GetLong("revision", -1) >= 0
                        && float.IsFinite(tank.GetFloat("fill"))
                        && tank.GetFloat("fill") >= 0
                        && tank.GetFloat("fill") <= 14
                        && tank.GetInt("glow") is >= 0 and <= 250)
                        result.Add(new(
                            placement,
                            tank.GetFloat("fill"),
                            tank.GetBool("burning"),
                            tank.GetInt("glow")));
        }
        return values = result.AsReadOnly();
    }
}

internal sealed class LargeBloomeryRenderMesh : IDisposable
{
    /// <summary>
    /// Private renderer fields are read and written through Harmony field refs; the mesh ref is set
    /// to null when the bloomery is empty.
    /// </summary>
    private static readonly AccessTools.FieldRef<BloomeryContentsRenderer, MeshRef> MeshField =
        AccessTools.FieldRefAccess<BloomeryContentsRenderer, MeshRef>("cubeModelRef");
    private static readonly AccessTools.FieldRef<BloomeryContentsRenderer, int> TextureField =
        AccessTools.FieldRefAccess<BloomeryContentsRenderer, int>("textureId");
    private readonly BloomeryContentsRenderer native;

    /// <summary>
    /// Null while empty, whatever the renderer field holds.
    /// </summary>
    internal MeshRef Mesh => Visual.Fill > 0 ? MeshField(native) : null;
    internal int Texture => TextureField(native);
    internal LargeBloomeryVisual Visual { get; private set; }

    internal LargeBloomeryRenderMesh(
        ICoreClientAPI api, LargeBloomeryVisual visual)
    {
        native = new(new BlockPos(0), api);
        Visual = visual;
        // A failed first update releases any mesh already built before the exception continues.
        try
        {
            Update(visual);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Update(LargeBloomeryVisual visual)
    {
        Visual = visual;
        if (visual.Fill <= 0)
        {
            // Disposing and clearing the field means later updates and Dispose never release the
            // same mesh twice.
            MeshField(native)?.Dispose();
            MeshField(native) = null;
        }
        else native.SetFillLevel(visual.Fill);
    }

    public void Dispose()
    {
        MeshField(native)?.Dispose();
        MeshField(native) = null;
    }
}
