/*
 * Keeps a shared map from app side and rider entity id to the cabin a rider stands on. Support
 * fills it, and Release, ReleaseAll or Clear empty it; queries ignore cabins that are no longer
 * alive. EnsurePlayerPhysicsPatch installs the moving-frame patch and an optional footstep postfix
 * once, and Clear resets both the map and that guard.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

/// <summary>
/// Tracks which cabin currently supports each standing rider and installs
/// the player physics and footstep patches.
/// </summary>
internal static class GondolaStandingPlatformRuntime
{
    /// <summary>
    /// The same 0.006 height that the cabin floor and runway support report.
    /// </summary>
    internal const double FloorHeight = 0.006;
    private static readonly AssetLocation[] CabinFootstepSounds =
    {
        new("game:sounds/walk/wood1"), new("game:sounds/walk/wood2"),
        new("game:sounds/walk/wood3")
    };
    /// <summary>
    /// Keyed by side as well as id, so client and server copies of one rider in the same process
    /// keep separate contacts.
    /// </summary>
    private static readonly ConcurrentDictionary<(EnumAppSide Side, long EntityId), StandingContact> Contacts = new();
    private sealed class StandingContact
    {
        internal StandingContact(EntityGondolaCabin cabin) => Cabin = cabin;
        internal EntityGondolaCabin Cabin { get; }
    }
    private static int patchState;
    private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static bool EnsurePlayerPhysicsPatch(Harmony harmony)
    {
        // Only the first caller past this check installs; later callers return true at once, even
        // while that install is still running.
        if (Interlocked.CompareExchange(ref patchState, 1, 0) != 0) return true;
        bool moving = GondolaMovingFrame.Install(harmony);
        // A failed moving-frame install resets the guard so a later call can try again.
        if (!moving) { patchState = 0; return false; }
        try
        {
            var footsteps = AccessTools.Method(typeof(EntityPlayer), "PlayStepSound",
                new[] { typeof(IPlayer), typeof(bool) });
            var footstepPostfix = AccessTools.Method(typeof(GondolaCabinFootstepPatch), nameof(GondolaCabinFootstepPatch.Postfix));
            if (footsteps != null && footstepPostfix != null)
                harmony.Patch(footsteps, postfix: new HarmonyMethod(footstepPostfix));
        }
        catch { /* the footstep patch is optional */ }
        return moving;
    }

    internal static void Support(EntityGondolaCabin cabin, EntityAgent rider)
    {
        // Supporting again on the same cabin keeps the existing entry, while another cabin
        // replaces it.
        if (Contacts.TryGetValue((cabin.Api.Side, rider.EntityId), out var existing) && ReferenceEquals(existing.Cabin, cabin))
            return;
        Contacts[(cabin.Api.Side, rider.EntityId)] = new StandingContact(cabin);
    }

    internal static bool IsSupported(EnumAppSide side, long riderId, long cabinId)
        => Contacts.TryGetValue((side, riderId), out var contact)
            && contact.Cabin.EntityId == cabinId && contact.Cabin.Alive;
    internal static bool TryGetSupportedCabin(EnumAppSide side, long riderId, out EntityGondolaCabin cabin)
    {
        if (Contacts.TryGetValue((side, riderId), out var contact) && contact.Cabin.Alive)
        {
            cabin = contact.Cabin;
            return true;
        }
        cabin = null;
        return false;
    }
    internal static bool ShouldPlayCabinFootstep(bool supported, bool mounted,
        bool solidWorldFloor) => supported && !mounted && !solidWorldFloor;

    internal static AssetLocation CabinFootstepSound(long entityId, long elapsedMilliseconds)
    {
        // The sound changes every 90 ms, offset by entity id, and Abs keeps a negative remainder
        // in range. Example: id 7 at 200 ms gives (7 + 2) % 3 = 0, the first sound.
        int index = (int)Math.Abs((entityId + elapsedMilliseconds / 90L)
            % CabinFootstepSounds.Length);
        return CabinFootstepSounds[index];
    }

    internal static void Release(EnumAppSide side, long riderId, long cabinId)
    {
        var key = (side, riderId);
        // Removes the contact only while this cabin still holds it, so a release from a cabin the
        // rider has left does not drop newer support.
        if (Contacts.TryGetValue(key, out var contact) && contact.Cabin.EntityId == cabinId)
            Contacts.TryRemove(key, out _);
    }

    internal static void ReleaseAll(EnumAppSide side, long riderId) => Contacts.TryRemove((side, riderId), out _);
    /// <summary>
    /// Resetting the guard lets the next EnsurePlayerPhysicsPatch call install again.
    /// </summary>
    internal static void Clear() { GondolaMovingFrame.Clear(); Contacts.Clear(); patchState = 0; }
}
