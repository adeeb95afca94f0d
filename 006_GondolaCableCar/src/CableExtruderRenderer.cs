/*
 * Draws one cable extruder on the client and plays its working sound. Uploaded part meshes are
 * shared between renderers through a static cache keyed by client API and block id. The cache
 * counts holders in Users, and the last Dispose frees the meshes. Snapshot feeds the process state
 * into a CableExtruderMotion. Each frame advances that motion by the drive's speed, refreshes the
 * looping sound, then draws twelve parts with per-part transforms relative to the camera. At most
 * eight renderers play sound at once, tracked in the static Audible set.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

/// <summary>
/// Wire block renderer.
/// </summary>
internal sealed class CableExtruderRenderer : IRenderer {
    readonly ICoreClientAPI api;
    readonly BlockEntityCableExtruder owner;
    /// <summary>
    /// Quarter turns from the side variant: east 1, south 2, west 3, anything else 0.
    /// </summary>
    readonly int turn;
    SharedMeshes meshes;
    readonly Matrixf matrix = new();
    readonly Vec3f wireDie = new(.5f, 23 / 16f, .5f);
    readonly Vec3f wireEye = new();
    readonly Vec3f wireReel = new();
    readonly Vec3f wirePort = new();
    readonly CableExtruderMotion motion = new();
    readonly CableExtruderShaftMotion shaft = new();
    internal MeshData Body => meshes?.Body;
    public double RenderOrder => .392;
    public int RenderRange => 48;
    const int SoundRange = 24;
    ILoadedSound sound;
    bool disposed;
    bool registered;
    bool initialized;
    double soundTimer;
    long completed;

    internal CableExtruderRenderer(ICoreClientAPI api, BlockEntityCableExtruder owner)
    {
        this.api = api;
        this.owner = owner;
        turn = owner.Block.Variant["side"] switch {
            "east" => 1,
            "south" => 2,
            "west" => 3,
            _ => 0
        };
        var key = (api, owner.Block.Id);
        try {
            if (!Cache.TryGetValue(key, out meshes)) {
                meshes = new SharedMeshes(api, owner.Block, turn);
                Cache.Add(key, meshes);
            }
            // Users is counted before anything else can fail, so the Dispose in the catch releases
            // it.
            ++meshes.Users;
            Snapshot();
            api.Event.RegisterRenderer(this, EnumRenderStage.Opaque,
                "gcc-extruder-" + owner.Pos);
            registered = true;
        } catch {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resyncs the smoothed motion with the process. The first call only records Completed. Later,
    /// a rise of exactly one plays the completion sound if the working sound is on and the game
    /// runs, while bigger jumps are adopted silently.
    /// </summary>
    internal void Snapshot()
    {
        motion.Observe(owner.Process.Work, owner.Process.Completed, owner.Maximum);
        if (!initialized) {
            initialized = true;
            completed = owner.Process.Completed;
            return;
        }
        if (owner.Process.Completed != completed) {
            if (owner.Process.Completed == completed + 1
                && sound?.IsPlaying == true && !api.IsGamePaused)
                api.World.PlaySoundAt(CompletionSound,
                    owner.Pos.X + .5, owner.Pos.Y + 1, owner.Pos.Z + .5,
                    null, false, 12, .12f);
            completed = owner.Process.Completed;
        }
    }

    internal static int BodyRotationDegrees(int turn)
        => GameMath.Mod(-turn * 90, 360);

    internal static float ShaftAngle(int turn, float nativeAngle)
        => turn >= 2 ? nativeAngle : -nativeAngle;

    internal static Matrixf PlacementMatrix(Matrixf matrix, float dx, float dy,
        float dz, int turn)
        => matrix.Identity()
            .Translate(dx + .5f, dy, dz + .5f)
            .RotateY(-turn * MathF.PI / 2)
            .Translate(-.5f, 0, -.5f);

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        if (disposed || meshes is null || stage != EnumRenderStage.Opaque) return;
        var player = api.World.Player?.Entity;
        if (player is null) return;
        var distanceX = owner.Pos.X - player.CameraPos.X;
        var distanceY = owner.Pos.Y - player.CameraPos.Y;
        var distanceZ = owner.Pos.Z - player.CameraPos.Z;
        var distanceSquared = distanceX * distanceX + distanceY * distanceY + distanceZ * distanceZ;
        var belt = owner.GetBehavior<BEBehaviorCableExtruderConsumer>();
        var paused = api.IsGamePaused;
        // Speed is zero unless the machine is driven and can work, which also stops the working
        // sound.
        var speed = owner.HasDrive && owner.CanWork ? belt?.TrueSpeed ?? 0 : 0;
        var seconds = paused ? 0 : Math.Clamp((double)dt, 0, .1);
        // Motion and sound are updated before the range check, so progress keeps tracking while
        // the block is not drawn.
        motion.Advance(speed, seconds, paused);
        soundTimer += seconds;
        if (paused) StopSound();
        else if (soundTimer >= .1) {
            soundTimer = 0;
            UpdateSound(distanceSquared, speed);
        }
        if (distanceSquared > RenderRange * RenderRange) return;
        api.Render.GLEnableDepthTest();
        api.Render.GlEnableCullFace();
        var shaftAngle = ShaftAngle(turn, shaft.Sample(
            belt?.AngleRad ?? 0, owner.HasDrive && !paused));
        var pose = motion.Pose(owner.Process.Completed, owner.Maximum, paused);
        var feedAngle = pose.Feed;
        var progress = pose.Progress;
        var fill = CableExtruderMotion.WireFill(progress);
        var drumAngle = pose.Drum;
        var guideOffset = pose.Guide;
        var fillStage = CableExtruderMotion.FillStage(fill);
        var hasIron = CableExtruderProcess.IsIron(owner.Inventory[0].Itemstack);
        // Part indices by transform: 0–1 follow the shaft angle, 2–3 the feed angle in opposite
        // directions, 4 and 6 the drum, and 5 slides with the guide. Part 7 draws the ingots, 8
        // the wire segments, and 9–11 the winding for fill stages 1–3.
        for (var part = 0; part < meshes.Parts.Length; ++part) {
            PlacementMatrix(matrix, (float)distanceX, (float)distanceY, (float)distanceZ, turn);
            if (part is 0 or 1) {
                matrix.Translate(0, .5f, .5f).RotateX(shaftAngle).Translate(0, -.5f, -.5f);
            } else if (part is 2 or 3) {
                var feedZ = part == 2 ? CableExtruderMotion.FrontFeedZ : CableExtruderMotion.RearFeedZ;
                matrix.Translate(0, 27 / 16f, feedZ)
                    .RotateX(part == 2 ? feedAngle : -feedAngle)
                    .Translate(0, -27 / 16f, -feedZ);
            } else if (part is 4 or 6) {
                matrix.Translate(0, .9f, .5f).RotateX(drumAngle).Translate(0, -.9f, -.5f);
            } else if (part == 5) {
                matrix.Translate(guideOffset, 0, 0);
            } else if (part == 7) {
                if (!hasIron) continue;
                // Up to two ingots are drawn, each scaled in height by Ingot so it shrinks to
                // nothing as progress nears 1; parts under 0.0001 tall are skipped.
                for (var index = 0; index < Math.Min(2, owner.Inventory[0].StackSize); ++index) {
                    var ingot = CableExtruderMotion.Ingot(progress, index);
                    if (ingot.height <= .0001f) continue;
                    PlacementMatrix(matrix, (float)distanceX, (float)distanceY, (float)distanceZ, turn)
                        .Translate(.5f, ingot.y, .5f).Scale(1, ingot.height, 1);
                    Draw(part);
                }
                continue;
            } else if (part == 8) {
                if (fill <= .0001) continue;
                // The wire runs from the die to a point just beside the guide eye, and from the
                // eye down to the drum at ReelFront; both segments reuse the same mesh.
                wireEye.Set(.5f + guideOffset, 1.19375f, .325f);
                wireReel.Set(wireEye.X, .9f, CableExtruderMotion.ReelFront);
                GuideInlet(wireDie, wireEye, wirePort);
                PlacementMatrix(matrix, (float)distanceX, (float)distanceY, (float)distanceZ, turn);
                WireMatrix(matrix, wireDie, wirePort);
                Draw(part);
                PlacementMatrix(matrix, (float)distanceX, (float)distanceY, (float)distanceZ, turn);
                WireMatrix(matrix, wireEye, wireReel);
                Draw(part);
                continue;
            } else if (part >= 9) {
                // Only the winding mesh for the current stage is drawn, e.g. stage 2 selects part
                // 10, and it rotates with the drum.
                if (part != 8 + fillStage || fill <= .0001) continue;
                matrix.Translate(0, .9f, .5f).RotateX(drumAngle).Translate(0, -.9f, -.5f);
            }
            Draw(part);
        }
    }

    internal static readonly AssetLocation WorkingSound = new("game", "sounds/effect/metalgrinding.ogg");
    internal static readonly AssetLocation CompletionSound = new("game", "sounds/block/heavymetal-hit.ogg");

    /// <summary>
    /// Tilts the mesh's +Y axis onto the segment from → to. It rotates about Z by atan2(−dx, dy)
    /// and about X by the elevation of dz, then scales Y by the length. Example: (0,0,0) to (0,2,0)
    /// gives no rotation and scale 2.
    /// </summary>
    internal static Matrixf WireMatrix(Matrixf matrix, Vec3f from, Vec3f to)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var dz = to.Z - from.Z;
        var length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return matrix.Translate(from)
            .RotateZ((float)Math.Atan2(-dx, dy))
            .RotateX((float)Math.Atan2(dz, Math.Sqrt(dx * dx + dy * dy)))
            .Scale(1, length, 1);
    }

    /// <summary>
    /// Returns the point 0.01125 units from eye toward die, written into reuse when given so no
    /// vector is allocated per frame.
    /// </summary>
    internal static Vec3f GuideInlet(Vec3f die, Vec3f eye, Vec3f reuse = null)
    {
        var dx = die.X - eye.X;
        var dy = die.Y - eye.Y;
        var dz = die.Z - eye.Z;
        var scale = .01125f / (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return (reuse ?? new()).Set(
            eye.X + dx * scale, eye.Y + dy * scale, eye.Z + dz * scale);
    }

    void Draw(int index)
    {
        var shader = api.Render.PreparedStandardShader(owner.Pos.X, owner.Pos.Y,
            owner.Pos.Z);
        shader.AlphaTest = .05f;
        shader.NormalShaded = 1;
        shader.RgbaTint = ColorUtil.WhiteArgbVec;
        shader.OverlayOpacity = 0;
        shader.ExtraGlow = 0;
        shader.TempGlowMode = 0;
        shader.ModelMatrix = matrix.Values;
        shader.ViewMatrix = api.Render.CameraMatrixOriginf;
        shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        // Stop runs in finally so the shader is released even if the draw throws.
        try {
            api.Render.RenderMultiTextureMesh(meshes.Parts[index], "tex");
        } finally {
            shader.Stop();
        }
    }

    void UpdateSound(double distance, double speed)
    {
        // Beyond SoundRange or below 0.001 speed the loop is stopped, freeing a place in Audible.
        if (distance > SoundRange * SoundRange || speed <= .001) {
            StopSound();
            return;
        }
        if (sound is null) {
            // A ninth sound is not started; this renderer tries again on its next update.
            if (Audible.Count >= 8) return;
            sound = api.World.LoadSound(new() {
                Location = WorkingSound,
                ShouldLoop = true,
                DisposeOnFinish = false,
                Position = new(owner.Pos.X + .5f, owner.Pos.Y + 1, owner.Pos.Z + .5f),
                RelativePosition = false,
                Volume = .25f,
                Range = SoundRange,
                SoundType = EnumSoundType.Sound
            });
            if (sound is not null) {
                Audible.Add(this);
                sound.Start();
            }
        }
        // Pitch rises with speed: 1 gives 1.0, while 3 would give 1.7 and is held at 1.6.
        sound?.SetPitch((float)Math.Clamp(.65 + speed * .35, .65, 1.6));
    }

    void StopSound()
    {
        sound?.Stop();
        sound?.Dispose();
        sound = null;
        Audible.Remove(this);
    }

    public void Dispose()
    {
        // Repeat calls return here, so Users is decremented once per renderer.
        if (disposed) return;
        disposed = true;
        StopSound();
        if (registered) {
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            registered = false;
        }
        // The last user removes the cache entry and frees the uploaded meshes.
        if (meshes is not null && --meshes.Users == 0) {
            Cache.Remove((api, owner.Block.Id));
            meshes.Dispose();
        }
        meshes = null;
    }

    static readonly Dictionary<(ICoreClientAPI, int), SharedMeshes> Cache = new();
    static readonly HashSet<CableExtruderRenderer> Audible = new();

    sealed class SharedMeshes : IDisposable {
        internal int Users;
        internal readonly MeshData Body;
        internal readonly MultiTextureMeshRef[] Parts;

        internal SharedMeshes(ICoreClientAPI api, Block block, int turn)
        {
            // Only Body is pre-rotated by turn; Parts load unrotated and are turned by
            // PlacementMatrix at draw time.
            Body = CableExtruderModelMesh.Load(
                api, block, "cableextruder-body", BodyRotationDegrees(turn));
            Parts = new MultiTextureMeshRef[12];
            try {
                for (var index = 0; index < Parts.Length; ++index) {
                    var part = CableExtruderModelMesh.Load(
                        api, block, "cableextruder-part-" + index, 0);
                    Parts[index] = api.Render.UploadMultiTextureMesh(part);
                }
            } catch {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (var part in Parts) part?.Dispose();
        }
    }
}
