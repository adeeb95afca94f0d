/*
 * Lets the local player climb the attic ladder of a moving cabin by patching the game's controlled
 * physics. Install adds a transpiler that calls ApplyContact inside ApplyTests just before the
 * native climbing check, and a prefix on SetPlayerControls that runs the same contact test without
 * moving the player; Clear removes both. Contact maps the player into cabin-local coordinates,
 * sets or clears IsClimbing and the climbing faces, and, when allowed, writes the vertical motion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

// Attic ladders inside a moving cabin drive the native climbing state of the
// local player.
internal static class LargeHouseLadderPhysics
{
    /// <summary>
    /// Reads the private climb-up speed of the physics behaviour being patched.
    /// </summary>
    private static readonly AccessTools.FieldRef<EntityBehaviorControlledPhysics,
        float> UpSpeed = AccessTools.FieldRefAccess<EntityBehaviorControlledPhysics,
        float>("climbUpSpeed");
    private static Harmony patch;

    internal static void Install()
    {
        // A second Install while already patched does nothing.
        if (patch != null) return;
        var harmony = new Harmony("gondolacablecar.large-house-ladder");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(EntityBehaviorControlledPhysics),
                    "ApplyTests"),
                transpiler: new(typeof(LargeHouseLadderPhysics),
                    nameof(InsertContact)));
            harmony.Patch(AccessTools.Method(typeof(EntityBehaviorPlayerPhysics),
                    "SetPlayerControls"),
                prefix: new(typeof(LargeHouseLadderPhysics),
                    nameof(ControlsReady)));
            patch = harmony;
        }
        catch
        {
            // If either patch fails, including the transpiler throwing, whatever was already
            // applied under this id is removed before the error is passed on.
            harmony.UnpatchAll(harmony.Id);
            throw;
        }
    }

    internal static void Clear()
    {
        patch?.UnpatchAll(patch.Id);
        patch = null;
    }

    // Inserts a call to ApplyContact right before the native climbing check
    // that precedes the first use of the climb-up speed.
    private static IEnumerable<CodeInstruction> InsertContact(
        IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var speed = AccessTools.Field(typeof(EntityBehaviorControlledPhysics),
            "climbUpSpeed");
        var climbing = AccessTools.Field(typeof(EntityControls),
            nameof(EntityControls.IsClimbing));
        int gravity = list.FindIndex(
            c => c.LoadsField(speed));
        // Searches backward from the first read of climbUpSpeed for the last read of IsClimbing
        // before it.
        int branch = gravity < 0 ? -1 : list.FindLastIndex(gravity,
            c => c.LoadsField(climbing));
        // The instruction before that read must load argument 2, the controls; the call is
        // inserted in front of it.
        if (branch < 1 || list[branch - 1].opcode != OpCodes.Ldarg_2)
            throw new MissingMethodException(
                "Native ladder-contact branch changed.");
        int target = branch - 1;
        var first = new CodeInstruction(OpCodes.Ldarg_0);
        // Moving the labels makes any jump that targeted the climbing check run the inserted call
        // first.
        list[target].MoveLabelsTo(first);
        // Arguments 0 to 3 are passed straight through, so ApplyContact's parameters must match
        // the patched method's instance and its first three arguments.
        list.InsertRange(target, [first, new(OpCodes.Ldarg_1),
            new(OpCodes.Ldarg_2), new(OpCodes.Ldarg_3),
            new(OpCodes.Call, AccessTools.Method(typeof(LargeHouseLadderPhysics),
                nameof(ApplyContact)))]);
        return list;
    }

    // Before player controls are applied only the climbing state is set; no
    // motion is applied here.
    private static void ControlsReady(EntityBehaviorPlayerPhysics __instance,
        EntityPos __0, EntityControls __1, float __2)
    {
        Contact(__instance, __0, __1, __2, false);
    }

    internal static void ApplyContact(EntityBehaviorControlledPhysics physics,
        EntityPos pos, EntityControls controls, float dt)
    {
        Contact(physics, pos, controls, dt, true);
    }

    internal static void Contact(EntityBehaviorControlledPhysics physics,
        EntityPos pos, EntityControls controls, float dt = 1 / 60f)
    {
        // Public entry that defaults to one sixtieth of a second and never writes motion.
        Contact(physics, pos, controls, dt, false);
    }

    private static void Contact(EntityBehaviorControlledPhysics physics,
        EntityPos pos, EntityControls controls, float dt, bool applyMotion)
    {
        var frame = LargeCabinMovingFrame.Current;
        // Only the current moving frame's own player is handled, and only when it uses its own
        // position object and is able to climb.
        if (frame?.Cabin == null || physics.entity != frame.Player ||
            !ReferenceEquals(pos, frame.Player.Pos) ||
            frame.Player.Properties?.CanClimb != true) return;
        Vec3d local = LargeHousePicking.ToLocal(pos.XYZ, frame.Pose,
            frame.Yaw, false);
        Cuboidf box = frame.Player.CollisionBox;
        // Shifts the local point to the bottom of the collision box before the ladder test.
        local.Y += box.Y1;
        if (!LargeHouseCollision.OnAtticLadder(local,
                GondolaCabinPlatformPhysics.HorizontalRadius(box),
                box.Y2 - box.Y1, frame.Cabin.HouseDoors)) return;
        var yaw = LargeHousePicking.ToLocal(controls.WalkVector, new(),
            frame.Yaw, false);
        // Positive local X means walking toward the ladder; walking away (negative X) lets go
        // unless Jump is held or the player is at the top.
        double inward = yaw.X;
        // A height of 6.42 or more without Sneak counts as the top.
        bool top = local.Y >= 6.42 &&
            !controls.Sneak, jumpOff = inward < -1e-7 && !top;
        if (!jumpOff || controls.Jump)
        {
            controls.IsClimbing = true;
            // The climbing face is the world direction of local -X, snapped to its larger
            // horizontal axis.
            var attached = LargeHousePicking.ToWorld(new(-1, 0, 0), new(), frame.Yaw);
            var face = Math.Abs(attached.X) > Math.Abs(attached.Z) ?
                attached.X > 0 ? BlockFacing.EAST : BlockFacing.WEST :
                attached.Z > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH;
            frame.Player.ClimbingOnFace = face;
            frame.Player.ClimbingIntoFace = face;
            // At the top, any walk input eases the player toward 6.525: from 6.45 the upward
            // motion is 0.0375. Below the top, pushing inward climbs at climbUpSpeed scaled by
            // dt·60, which is exactly climbUpSpeed at 60 frames per second; a dt above 0.25 gives
            // no motion.
            if (top && applyMotion && !controls.Jump &&
                Math.Abs(yaw.X) + Math.Abs(yaw.Z) > 1e-7)
                pos.Motion.Y = Math.Max(0,
                    (6.525 - local.Y) * .5);
            else if (!top && applyMotion && !controls.Sneak &&
                !controls.Jump && inward > 1e-7 && dt > 0 && dt <= .25 &&
                UpSpeed(physics) > 0)
                pos.Motion.Y = UpSpeed(physics) * dt * 60f;
        }
        else
        {
            // Walking away below the top without Jump releases the ladder and clears both faces.
            controls.IsClimbing = false;
            frame.Player.ClimbingOnFace = null;
            frame.Player.ClimbingIntoFace = null;
        }
    }
}
