/*
 * Realigns the first-person camera to a moving cabin by patching the client camera update with
 * Harmony. A transpiler inserts a call to AlignTranslation right after the camera offset's
 * Vec3d.Set result is discarded. That call moves the camera from the cabin pose the player used to
 * the cabin's current rendered pose. Start must run before the hook does anything, because the
 * hook reads the stored client API, and Stop removes the patch and clears that state.
 */
using HarmonyLib;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace GondolaCableCar;

internal static class GondolaWalkingCamera
{
    private static ICoreClientAPI? api;
    private static Harmony? harmony;

    internal static void Start(ICoreClientAPI client)
    {
        // Clearing first prevents a second Start from stacking another patch.
        Stop();
        var patcher = new Harmony("gondolacablecar.walking-camera");
        try
        {
            patcher.Patch(AccessTools.Method(typeof(PlayerCamera), "OnBeforeRenderFrame3D")!,
                transpiler: new(typeof(GondolaWalkingCamera), nameof(InsertTranslation)));
            // The API and Harmony instance are stored only after patching succeeds, so a failed
            // patch leaves the hook inert.
            api = client;
            harmony = patcher;
        }
        catch (Exception exception)
        {
            // Any failure, including the layout check in InsertTranslation, removes partial
            // patches and keeps the normal camera.
            patcher.UnpatchAll(patcher.Id);
            client.Logger.Warning("[GondolaCableCar] Walking camera alignment unavailable; ordinary camera retained: {0}", exception.Message);
        }
    }

    internal static void Stop()
    {
        harmony?.UnpatchAll(harmony.Id);
        harmony = null;
        api = null;
    }

    private static IEnumerable<CodeInstruction> InsertTranslation(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var offset = AccessTools.Field(typeof(EntityPlayer), nameof(EntityPlayer.CameraPosOffset));
        var set = AccessTools.Method(typeof(Vec3d), nameof(Vec3d.Set), [typeof(double), typeof(double), typeof(double)]);
        var load = code.FindIndex(c => c.LoadsField(offset));
        // Searches for the first Set(double,double,double) call after the first load of
        // CameraPosOffset. The following Pop shows that the returned Vec3d is discarded, which is
        // where the call is inserted.
        var translation = load < 0 ? -1 : code.FindIndex(load, c => c.Calls(set));
        if (translation < 0 || translation + 1 >= code.Count || code[translation + 1].opcode != OpCodes.Pop)
            throw new MissingMethodException("Player camera interpolation layout changed");
        code.Insert(translation + 2, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(GondolaWalkingCamera), nameof(AlignTranslation))));
        return code;
    }

    internal static Vec3d AlignPoint(Vec3d point, Vec3d consumed, float consumedYaw, Vec3d rendered, float renderedYaw) =>
        GondolaCabinPlatformPhysics.TransformBetweenPoses(point, consumed, consumedYaw, rendered, renderedYaw);

    private static void AlignTranslation()
    {
        var player = api?.World.Player?.Entity;
        // Runs only in first person while the game is unpaused.
        if (player == null || api!.IsGamePaused || api.World.Player.CameraMode != EnumCameraMode.FirstPerson) return;
        // The three frame kinds are tried in order, and only the first match moves the camera.
        // Large cabins use their own Carry rather than AlignPoint.
        if (GondolaMovingFrame.TryGetRenderFrame(player, out var contact) && contact?.Cabin != null)
            player.CameraPos.Set(AlignPoint(player.CameraPos, contact.Pose, contact.Yaw, contact.Cabin.Pos.XYZ, contact.Cabin.Pos.Yaw));
        else if (SmallCabinMovingFrame.TryGetRenderFrame(player, out var small) && small?.Cabin != null)
            player.CameraPos.Set(AlignPoint(player.CameraPos, small.Pose, small.Yaw, small.Cabin.Pos.XYZ, small.Cabin.Pos.Yaw));
        else if (LargeCabinMovingFrame.TryGetRenderFrame(player, out var large) && large?.Cabin != null)
            player.CameraPos.Set(LargeCabinMovingFrame.Carry(player.CameraPos, large.Pose, large.Yaw, large.Cabin.Pos.XYZ, large.Cabin.Pos.Yaw));
    }
}
