/*
 * Holds mutable per-route runtime values: cabin center, power and activity timestamps, drive
 * contribution, and flags. Its constants give the cabin window radius in chunks and release and
 * power-grace delays in milliseconds.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal sealed class RouteRuntimeState
{
    internal const int CabinWindowRadius = 1;
    internal const int MovingReleaseDelayMs = 10_000;
    internal const int WarmReleaseDelayMs = 20_000;
    internal const long PowerGraceMs = 20_000;

    internal ChunkColumn? CabinCenter;
    internal long LastUsefulPowerMs;
    internal long LastActivityMs;
    internal double DriveContribution;
    internal bool WaitingForCabinWindow;
    internal bool CabinWindowReadyOnPreviousTick;
    internal int CabinRestoreAttempts;
    internal bool MissingCabinWarningWritten;
    internal bool RuntimeDirty;

    public RouteRuntimeState()
    {
    }
}
