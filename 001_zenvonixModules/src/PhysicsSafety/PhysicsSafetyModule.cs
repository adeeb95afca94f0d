/*
 * Module entry point that applies the physics-safety Harmony patches according to which side the
 * API belongs to. The server gets only the chisel SetVoxel guard. The client gets the animation
 * lerp, physics NaN, animator index and yaw-limit reset patches. Dispose does nothing, so patches
 * stay applied once Initialize has run.
 */
using HarmonyLib;
using zenvonix.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.PhysicsSafety;

/// <summary>
/// Physics-tick safety patches.
///
/// Lives in its own module so every patch here is gated together — including the
/// player-yaw-limit reset.
///
/// The chisel SetVoxel guard is applied on the server; the animation, physics NaN,
/// animator index and yaw-limit patches are applied on the client.
/// </summary>
public class PhysicsSafetyModule : IModule
{
    public string Name => "PhysicsSafety";

    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        // The two side checks are independent ifs, so an API object receives only the patch set
        // that matches its side.
        if (api is ICoreServerAPI)
        {
            ChiselSetVoxelGuardPatch.ApplyManualPatches(harmony);
        }

        if (api is ICoreClientAPI)
        {
            // Only the animation patch is handed a logger. The others find a logger at exception
            // time through the patched game objects, or do not log at all.
            AnimationLerpNullGuardPatch.ApplyManualPatches(harmony, api?.Logger);
            PhysicsNaNGuardPatch.ApplyManualPatches(harmony);
            ClientAnimatorIndexGuardPatch.ApplyManualPatches(harmony);
            PlayerYawLimitResetPatch.ApplyManualPatches(harmony);
        }
    }

    public void Dispose(Harmony harmony) { }
}
