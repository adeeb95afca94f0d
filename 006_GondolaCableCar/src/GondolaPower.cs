/*
 * Tuning constants and formulas for station power. The cabin variant scales both the power needed
 * for full speed and the resistance of an active station.
 */
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class GondolaPower
{
    internal const int ReferenceRapidWaterBlocks = 5;
    internal const double RapidWaterPushPerBlock = 0.004;
    internal const double WaterWheelTorqueScale = 750;
    internal const double WaterWheelTargetAngularSpeed = 0.3;
    internal const double ReferenceTorqueFactor = 15;
    internal const double ReferenceLoadTorque = 2.25;
    internal const double ReferenceFullSpeedPower = 0.33749999999999997;

    /// <summary>
    /// Viking cabins load the drive 1.6 times. Any other variant string, unknown ones included,
    /// uses 1.
    /// </summary>
    internal static double CabinLoadMultiplier(string variant) =>
        variant == "viking" ? 1.6 : 1;

    internal static double FullSpeedPower(
        GondolaCableCarConfig config, string variant)
    {
        return config.DriveContributionForFullSpeed * CabinLoadMultiplier(variant);
    }

    internal static float StationResistance(
        GondolaCableCarConfig config, string variant, bool active)
    {
        // Idle stations use the configured value unscaled. For example, ActiveStationResistance
        // 0.5 on a viking cabin gives 0.8.
        return active
            ? (float)(config.ActiveStationResistance * CabinLoadMultiplier(variant))
            : config.IdleStationResistance;
    }

    // Shaft resistance opposes motion, and the solver reads negative power as
    // regeneration. Clamp both signs so the station only ever absorbs power.
    internal static double ConsumedPower(float resistance, float trueSpeed) =>
        Math.Max(0, resistance) * Math.Abs(trueSpeed);
}
