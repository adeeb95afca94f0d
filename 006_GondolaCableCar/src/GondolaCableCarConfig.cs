/*
 * Holds the tunable numbers for cable extruder power, cable geometry, cabin travel, station power,
 * structure sizes, route limits and tick timing, as public fields the mod config loader fills from
 * JSON. Normalize must run after loading: it first runs the one-time extruder timing migration and
 * then clamps each field into a fixed range. Several ranges depend on fields clamped just before
 * them, so the order of the clamps matters. Only the three extruder fields are checked for
 * non-finite values and reset to their defaults.
 */
using System;

namespace GondolaCableCar
{
    public sealed class GondolaCableCarConfig
    {
        /// <summary>
        /// The loader compares this against 2 and 3 to decide which migrations to apply; a fresh
        /// instance already holds 3, so it skips both.
        /// </summary>
        public int ConfigVersion = 3;

        public float CableExtruderActiveResistance = 0.20f;
        public float CableExtruderIdleResistance = 0.0005f;
        /// <summary>
        /// Defaults to 0, so a config without this field counts as older than the extruder timing
        /// migration, which then raises it to 1.
        /// </summary>
        public int CableExtruderTimingVersion;
        public double CableExtruderWorkPerSpool = 30.0;

        public double MaxGrade = 1.0;
        public double MaxCurveDegrees = 15.0;
        public double MinSpanBlocks = 8.0;
        public double MaxSpanBlocks = 256.0;
        public double SagRatio = 0.06;
        public double MinSagBlocks = 0.35;
        public double MaxSagBlocks = 12.0;
        public double CableSampleSpacing = 1.0;
        public double ClearanceSampleSpacing = 0.5;
        public double CabinClearanceMargin = 0.5;
        public double CableDiameterBlocks = 0.06;

        public double MaxTravelSpeed = 5.0;
        public double StationPassSpeed = 1.25;
        public double TravelAcceleration = 1.2;
        public double TravelBraking = 2.4;
        public double IntermediateSlowRadius = 12.0;
        public double StopSnapDistance = 0.12;
        public double RequestedStopSeconds = 15.0;
        public double TerminalStopSeconds = 5.0;
        public double MinimumDriveContribution = 0.0001;
        /// <summary>
        /// 27 / 80 evaluates to 0.3375.
        /// </summary>
        public double DriveContributionForFullSpeed = 27.0 / 80.0;

        public float ActiveStationResistance = 2.25f;
        public float IdleStationResistance = 0.02f;
        public int PowerSampleIntervalMs = 200;

        public int TowerHalfWidth = 3;
        public int TowerHalfLength = 2;
        public int TowerHeight = 14;
        public int StationHalfWidth = 4;
        public int StationHalfLength = 6;
        public int StationHeight = 8;
        public int StationGuideHalfWidth = 3;
        public int StationGuideHalfLength = 1;
        public int StationGuideHeight = 8;
        public double StationGuideSnapDistance = 8.0;
        public double StationGuideMaxDistance = 24.0;
        public double StationGuideMaxFoundationDelta = 1.0;

        public int MaxNodesPerRoute = 2048;
        public int ClientRouteSyncIntervalMs = 1000;
        public int ServerTickIntervalMs = 50;

        public void Normalize()
        {
            // Must come before the clamp below, because the migration tests for exactly 20.0 on
            // the unclamped value.
            NormalizeExtruderTiming();
            this.CableExtruderActiveResistance = float.IsFinite(this.CableExtruderActiveResistance) ? Math.Clamp(this.CableExtruderActiveResistance, 0.0005f, 20f) : 0.20f;
            // The upper bound is the active resistance already clamped above, so idle never
            // exceeds active; for example, active 0.1 and idle 0.5 give idle 0.1.
            this.CableExtruderIdleResistance = float.IsFinite(this.CableExtruderIdleResistance) ? Math.Clamp(this.CableExtruderIdleResistance, 0f, this.CableExtruderActiveResistance) : 0.0005f;
            this.CableExtruderWorkPerSpool = double.IsFinite(this.CableExtruderWorkPerSpool) ? Math.Clamp(this.CableExtruderWorkPerSpool, 0.1, 3600.0) : 30.0;
            this.MaxGrade = Math.Clamp(this.MaxGrade, 0.05, 4.0);
            this.MaxCurveDegrees = Math.Clamp(this.MaxCurveDegrees, 0.0, 90.0);
            this.MinSpanBlocks = Math.Clamp(this.MinSpanBlocks, 2.0, 64.0);
            // Each dependent lower bound stays below its upper bound (here MinSpanBlocks is at
            // most 64, well under 2048), so Math.Clamp, which throws when min exceeds max, cannot
            // throw on any of these lines.
            this.MaxSpanBlocks = Math.Clamp(this.MaxSpanBlocks, this.MinSpanBlocks, 2048.0);
            this.SagRatio = Math.Clamp(this.SagRatio, 0.0, 0.25);
            this.MinSagBlocks = Math.Clamp(this.MinSagBlocks, 0.0, 8.0);
            this.MaxSagBlocks = Math.Clamp(this.MaxSagBlocks, this.MinSagBlocks, 64.0);
            this.CableSampleSpacing = Math.Clamp(this.CableSampleSpacing, 0.25, 4.0);
            this.ClearanceSampleSpacing = Math.Clamp(this.ClearanceSampleSpacing, 0.2, 2.0);
            this.CabinClearanceMargin = Math.Clamp(this.CabinClearanceMargin, 0.0, 2.0);
            this.CableDiameterBlocks = Math.Clamp(this.CableDiameterBlocks, 0.015, 0.25);
            this.MaxTravelSpeed = Math.Clamp(this.MaxTravelSpeed, 0.25, 20.0);
            // A pass speed above the clamped top speed is cut down to it; for example, top speed
            // 1.0 and pass speed 1.25 give 1.0.
            this.StationPassSpeed = Math.Clamp(this.StationPassSpeed, 0.1, this.MaxTravelSpeed);
            this.TravelAcceleration = Math.Clamp(this.TravelAcceleration, 0.05, 20.0);
            // Braking is never weaker than acceleration; for example, acceleration 3.0 and braking
            // 2.4 give braking 3.0.
            this.TravelBraking = Math.Clamp(this.TravelBraking, this.TravelAcceleration, 30.0);
            this.IntermediateSlowRadius = Math.Clamp(this.IntermediateSlowRadius, 2.0, 64.0);
            this.StopSnapDistance = Math.Clamp(this.StopSnapDistance, 0.02, 1.0);
            this.RequestedStopSeconds = Math.Clamp(this.RequestedStopSeconds, 1.0, 300.0);
            this.TerminalStopSeconds = Math.Clamp(this.TerminalStopSeconds, 1.0, 60.0);
            this.MinimumDriveContribution = Math.Clamp(this.MinimumDriveContribution, 0.000001, 10.0);
            this.DriveContributionForFullSpeed = Math.Clamp(this.DriveContributionForFullSpeed, this.MinimumDriveContribution, 100.0);
            this.ActiveStationResistance = Math.Clamp(this.ActiveStationResistance, 0.001f, 20f);
            this.IdleStationResistance = Math.Clamp(this.IdleStationResistance, 0f, this.ActiveStationResistance);
            this.PowerSampleIntervalMs = Math.Clamp(this.PowerSampleIntervalMs, 50, 5000);

            this.TowerHalfWidth = Math.Clamp(this.TowerHalfWidth, 1, 12);
            this.TowerHalfLength = Math.Clamp(this.TowerHalfLength, 1, 12);
            this.TowerHeight = Math.Clamp(this.TowerHeight, 4, 32);
            this.StationHalfWidth = Math.Clamp(this.StationHalfWidth, 2, 16);
            this.StationHalfLength = Math.Clamp(this.StationHalfLength, 3, 24);
            this.StationHeight = Math.Clamp(this.StationHeight, 4, 24);
            this.StationGuideHalfWidth = Math.Clamp(this.StationGuideHalfWidth, 2, 8);
            this.StationGuideHalfLength = Math.Clamp(this.StationGuideHalfLength, 1, 4);
            this.StationGuideHeight = Math.Clamp(this.StationGuideHeight, 5, 24);
            // The guide must sit beyond the station body plus guide half-length, and never closer
            // than the minimum span. With the defaults this is max(8, 6 + 1 + 1) = 8. At most it
            // is max(64, 24 + 4 + 1) = 64, so the clamp below keeps ordered bounds. It relies on
            // the three fields clamped above.
            var minimumGuideDistance = Math.Max(this.MinSpanBlocks, this.StationHalfLength + this.StationGuideHalfLength + 1.0);
            this.StationGuideMaxDistance = Math.Clamp(this.StationGuideMaxDistance, minimumGuideDistance, 64.0);
            // The snap distance lies between the minimum guide distance and the max distance just
            // clamped; with the defaults, 8 stays within [8, 24].
            this.StationGuideSnapDistance = Math.Clamp(this.StationGuideSnapDistance, minimumGuideDistance, this.StationGuideMaxDistance);
            this.StationGuideMaxFoundationDelta = Math.Clamp(this.StationGuideMaxFoundationDelta, 0.0, 4.0);

            this.MaxNodesPerRoute = Math.Clamp(this.MaxNodesPerRoute, 2, 32768);
            this.ClientRouteSyncIntervalMs = Math.Clamp(this.ClientRouteSyncIntervalMs, 250, 10000);
            this.ServerTickIntervalMs = Math.Clamp(this.ServerTickIntervalMs, 20, 1000);
        }

        private void NormalizeExtruderTiming()
        {
            // Once the version is 1 or higher the migration never runs again, even when the spool
            // work value is 20.
            if (this.CableExtruderTimingVersion >= 1)
                return;
            // Only the exact former default of 20 is migrated to 30; every
            // other value is an administrator setting.
            if (this.CableExtruderWorkPerSpool == 20.0)
                this.CableExtruderWorkPerSpool = 30.0;
            // Set even when no value changed, so later loads skip the migration.
            this.CableExtruderTimingVersion = 1;
        }
    }
}
