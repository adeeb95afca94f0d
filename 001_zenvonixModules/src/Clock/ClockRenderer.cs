/*
 * Draws the moving parts of a clock block on the client in each opaque render pass: an hour hand,
 * a minute hand and, on full-size clocks, four turning gears. Hand angles come from ClockTime
 * using a smoothed copy of the calendar time, or spin freely while a temporal storm is active.
 * Each part is placed by rebuilding one shared model matrix: it starts at the block centre
 * relative to the camera, is pushed along the face normal by a depth and turned by the facing yaw,
 * then is drawn with the standard shader. BlockEntityClock creates it and calls Dispose.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Clock;

public sealed class ClockRenderer : IRenderer
{
    private readonly ICoreClientAPI capi;
    private readonly BlockEntityClock blockEntity;
    private readonly string hourHandShapePath;
    private readonly string minuteHandShapePath;
    private readonly float scale;
    private readonly float baseDepth;
    private readonly Matrixf modelMatrix = new();

    private MultiTextureMeshRef gearMesh;
    private MultiTextureMeshRef hourMesh;
    private MultiTextureMeshRef minuteMesh;
    private float gearSpin;
    private double smoothedTotalHours;
    private float stormHourAngle;
    private float stormMinuteAngle;
    private const float StormSpinSpeed = MathF.PI * 3f;
    private const float StormMinuteSpinSpeed = -MathF.PI * 6f;
    private SystemTemporalStability temporalStability;
    private bool loadErrorLogged;

    public double RenderOrder => 0.5;
    public int RenderRange => 64;

    public ClockRenderer(ICoreClientAPI capi, BlockEntityClock blockEntity)
    {
        this.capi = capi;
        this.blockEntity = blockEntity;
        var blockPath = blockEntity.Block?.Code?.Path ?? "";
        // Luxury wins over temporal, and small adds its own suffix; for example, a small temporal
        // clock uses hand-small-temporal.json.
        var variant = blockPath.Contains("luxury") ? "-luxury" : blockPath.Contains("temporal") ? "-temporal" : "";
        var small = blockPath.Contains("small") ? "-small" : "";
        hourHandShapePath = $"zenvonix:shapes/block/clock/hand{small}{variant}.json";
        minuteHandShapePath = $"zenvonix:shapes/block/clock/minute-hand{small}{variant}.json";
        scale = blockPath.Contains("small") ? 0.2f : 1f;
        // Depth along the face normal is -0.125 at full size and -0.425 when small (scale 0.2).
        baseDepth = -0.5f + 0.375f * scale;

        LoadMeshes();
        // Seeding the smoothed time and storm angles from the current time keeps the hands from
        // sweeping on the first frame.
        smoothedTotalHours = capi.World.Calendar.TotalHours;
        stormHourAngle = ClockTime.GetHourAngle(smoothedTotalHours);
        stormMinuteAngle = ClockTime.GetMinuteAngle(smoothedTotalHours);
        temporalStability = capi.ModLoader.GetModSystem<SystemTemporalStability>(true);
        capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, $"clock-{blockEntity.Pos}");
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (blockEntity.Block == null) return;
        // If no mesh loaded, there is nothing to draw.
        if (gearMesh == null && hourMesh == null && minuteMesh == null) return;

        var cameraPos = capi.World.Player.Entity.CameraPos;
        // Compares the squared distance with 64 squared to skip far clocks without a square root.
        if (cameraPos.SquareDistanceTo(blockEntity.Pos.ToVec3d()) > RenderRange * RenderRange) return;

        // Gears turn at 0.6 rad/s, wrapped to one turn.
        gearSpin = (gearSpin + deltaTime * 0.6f) % (MathF.PI * 2f);

        var yaw = GetYaw(blockEntity.Side);
        var normal = GetNormal(blockEntity.Side);
        var totalHours = capi.World.Calendar.TotalHours;
        var hoursChange = totalHours - smoothedTotalHours;
        // Changes over 0.05 hours, such as time skips, snap at once. Smaller ones ease in
        // independently of frame rate; at 16 ms per frame the ratio is about 0.12.
        if (Math.Abs(hoursChange) > 0.05)
        {
            smoothedTotalHours = totalHours;
        }
        else
        {
            var ratio = 1.0 - Math.Exp(-8.0 * deltaTime);
            smoothedTotalHours += hoursChange * ratio;
        }

        var hourAngle = ClockTime.GetHourAngle(smoothedTotalHours);
        var minuteAngle = ClockTime.GetMinuteAngle(smoothedTotalHours);
        var isStormActive = temporalStability?.StormData?.nowStormActive == true;
        // Normal time makes the angles more negative. In a storm the hour hand turns the other way
        // at 1.5 turns per second, while the minute hand keeps the normal direction at 3 turns per
        // second; GameMath.Mod wraps its negative angle.
        if (isStormActive)
        {
            stormHourAngle = (stormHourAngle + deltaTime * StormSpinSpeed) % (MathF.PI * 2f);
            stormMinuteAngle =
                GameMath.Mod(stormMinuteAngle + deltaTime * StormMinuteSpinSpeed, MathF.PI * 2f);
            hourAngle = stormHourAngle;
            minuteAngle = stormMinuteAngle;
        }
        else
        {
            // Outside a storm the storm angles follow real time, so spinning starts from the shown
            // position.
            stormHourAngle = hourAngle;
            stormMinuteAngle = minuteAngle;
        }

        // Gears sit at baseDepth*1.333 and the minute hand 0.02 below baseDepth. At full size that
        // gives about -0.167, -0.145 and -0.125, so the layers stay apart.
        var handDepth = baseDepth * 1.333f;
        var minuteDepth = baseDepth - 0.02f;
        RenderGears(cameraPos, normal, yaw, handDepth);
        RenderHand(minuteMesh, cameraPos, normal, yaw, minuteAngle, minuteDepth);
        RenderHand(hourMesh, cameraPos, normal, yaw, hourAngle, baseDepth);
    }

    private void LoadMeshes()
    {
        try
        {
            hourMesh = LoadMesh(hourHandShapePath, "hour");
            minuteMesh = LoadMesh(minuteHandShapePath, "minute");
            // Only full-size clocks load gears; small ones leave gearMesh null.
            gearMesh = scale > 0.9f ? LoadMesh("survival:shapes/block/devastation/machinery/gear24.json", "gear") : null;
        }
        catch (Exception exception)
        {
            if (!loadErrorLogged)
            {
                capi.Logger.Error("[Clock] Failed to load renderer meshes at {0}: {1}", blockEntity.Pos, exception);
                loadErrorLogged = true;
            }
        }
    }

    /// <summary>
    /// Logs and returns null when the shape is missing or fails to tessellate, so the other parts
    /// can still be drawn.
    /// </summary>
    private MultiTextureMeshRef LoadMesh(string shapePath, string name)
    {
        try
        {
            var shape = Shape.TryGet(capi, shapePath);
            if (shape == null)
            {
                capi.Logger.Error("[Clock] Missing {0} shape at {1}: {2}", name, blockEntity.Pos, shapePath);
                return null;
            }

            capi.Tesselator.TesselateShape(blockEntity.Block, shape, out var data);
            return capi.Render.UploadMultiTextureMesh(data);
        }
        catch (Exception exception)
        {
            capi.Logger.Error("[Clock] Failed to tessellate {0} mesh at {1}: {2}", name, blockEntity.Pos, exception);
            return null;
        }
    }

    private void RenderGears(Vec3d cameraPos, Vec3f normal, float yaw, float depth)
    {
        // Uses the same full-size test as LoadMeshes.
        if (scale < 0.9f) return;
        var offsets = new[]
        {
            new Vec2f(-2.1f, -2.1f),
            new Vec2f(2.1f, -2.1f),
            new Vec2f(-2.1f, 2.1f),
            new Vec2f(2.1f, 2.1f),
        };
        for (var index = 0; index < offsets.Length; index++)
        {
            // Gears at even and odd indexes turn in opposite directions.
            var direction = index % 2 == 0 ? 1 : -1;
            var spin = direction * gearSpin;
            PrepareBaseMatrix(cameraPos, normal, yaw, depth);
            // Matrix calls compose so the last one applies first to vertices. The gear is centred
            // on its origin, spun, shrunk to 0.9 and moved 2.1 units to its corner; the leading
            // Scale is 1 here.
            modelMatrix
                .Scale(scale, scale, scale)
                .Translate(offsets[index].X, offsets[index].Y, 0)
                .Scale(0.9f, 0.9f, 0.9f)
                .RotateZ(spin)
                .Translate(-0.5f, -0.5f, -0.5f);
            RenderMesh(gearMesh);
        }
    }

    private void RenderHand(
        MultiTextureMeshRef mesh,
        Vec3d cameraPos,
        Vec3f normal,
        float yaw,
        float angle,
        float depth
    )
    {
        if (mesh == null) return;

        PrepareBaseMatrix(cameraPos, normal, yaw, depth);
        modelMatrix
            .RotateZ(angle)
            .Translate(-0.5f, -0.5f, 0);
        RenderMesh(mesh);
    }

    /// <summary>
    /// The translation is camera-relative to match CameraMatrixOriginf in RenderMesh; depth has no
    /// Y part because every normal is horizontal.
    /// </summary>
    private void PrepareBaseMatrix(Vec3d cameraPos, Vec3f normal, float yaw, float depth)
    {
        modelMatrix
            .Identity()
            .Translate(
                (float)(blockEntity.Pos.X + 0.5 - cameraPos.X + normal.X * depth),
                (float)(blockEntity.Pos.Y + 0.5 - cameraPos.Y),
                (float)(blockEntity.Pos.Z + 0.5 - cameraPos.Z + normal.Z * depth)
            )
            .RotateY(yaw);
    }

    private void RenderMesh(MultiTextureMeshRef mesh)
    {
        var render = capi.Render;
        // Each mesh gets its own shader prepared for the block position, which is stopped after
        // drawing.
        var shader = render.PreparedStandardShader(blockEntity.Pos.X, blockEntity.Pos.Y, blockEntity.Pos.Z);
        shader.ModelMatrix = modelMatrix.Values;
        shader.ViewMatrix = render.CameraMatrixOriginf;
        shader.ProjectionMatrix = render.CurrentProjectionMatrix;
        render.RenderMultiTextureMesh(mesh, "tex");
        shader.Stop();
    }

    /// <summary>
    /// Any side other than north, east or south falls to the last arm, and GetNormal uses the same
    /// mapping.
    /// </summary>
    private static float GetYaw(string side)
    {
        return side switch
        {
            "north" => 0,
            "east" => -MathF.PI / 2,
            "south" => MathF.PI,
            _ => MathF.PI / 2,
        };
    }

    private static Vec3f GetNormal(string side)
    {
        return side switch
        {
            "north" => new Vec3f(0, 0, 1),
            "east" => new Vec3f(-1, 0, 0),
            "south" => new Vec3f(0, 0, -1),
            _ => new Vec3f(1, 0, 0),
        };
    }

    public void Dispose()
    {
        // Clearing the meshes after release makes any later frame return early.
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        gearMesh?.Dispose();
        hourMesh?.Dispose();
        minuteMesh?.Dispose();
        gearMesh = null;
        hourMesh = null;
        minuteMesh = null;
    }
}
