/*
 * Plays a cabin footstep sound after the game's own player step sound, when the player stands on a
 * gondola cabin floor rather than on world blocks. On a client, it only acts for the local
 * player's own entity. The cabin check and the choice of sound come from
 * GondolaStandingPlatformRuntime. The world-floor probe below the feet is combined with the mount
 * state to decide whether the step counts as a cabin step.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Runs after every player step sound on both sides; the body decides whether a cabin footstep is due.
/// </summary>
[HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.PlayStepSound))]
internal static class GondolaCabinFootstepPatch
{
    internal static void Postfix(EntityPlayer __instance, IPlayer player, bool playingInsideSound)
    {
        // On a client, steps of other players' entities are ignored, so each client only produces
        // the cabin step for its own player.
        if (__instance.Api.Side == EnumAppSide.Client
            && __instance.Api is ICoreClientAPI clientApi
            && clientApi.World.Player?.Entity?.EntityId != __instance.EntityId)
        {
            return;
        }
        bool standingOnCabin = GondolaStandingPlatformRuntime.TryGetSupportedCabin(
            __instance.Api.Side,
            __instance.EntityId,
            out _);
        bool worldFloorBelow = HasWorldFloorBelow(__instance);
        if (!GondolaStandingPlatformRuntime.ShouldPlayCabinFootstep(
                standingOnCabin,
                __instance.MountedOn is not null,
                worldFloorBelow))
        {
            return;
        }

        // Sneaking halves the volume and an inside sound takes a further 0.8, so a sneaking step
        // indoors plays at 0.4.
        float volume = __instance.Controls.Sneak ? 0.5f : 1f;
        if (playingInsideSound)
        {
            volume *= 0.8f;
        }
        AssetLocation sound = GondolaStandingPlatformRuntime.CabinFootstepSound(
            __instance.EntityId,
            __instance.World.ElapsedMilliseconds);
        // The server passes the stepping player to PlaySoundAt, while the client passes null.
        __instance.World.PlaySoundAt(
            sound,
            __instance,
            __instance.Api.Side == EnumAppSide.Server ? player : null,
            randomizePitch: true,
            range: 12f,
            volume: volume);
    }

    private static bool HasWorldFloorBelow(EntityPlayer player)
    {
        // Two probes below the feet are checked in the player's block column and dimension. At Y =
        // 64.0 both land in block 63, while at Y = 64.5 they reach blocks 64 and 63. Any block
        // with a nonzero id in either probe counts as a world floor.
        int blockX = (int)Math.Floor(player.Pos.X), blockZ = (int)Math.Floor(player.Pos.Z);
        foreach (double friendlyOffset in new[] { -0.03, -0.7 })
        {
            var friendlyPos = new BlockPos(
                blockX,
                (int)Math.Floor(player.Pos.Y + friendlyOffset),
                blockZ,
                player.Pos.Dimension);
            if (player.World.BlockAccessor.GetBlock(friendlyPos).Id != 0)
            {
                return true;
            }
        }
        return false;
    }
}
