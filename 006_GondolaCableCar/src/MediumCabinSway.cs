/*
 * Models the cabin's swing as an angle and velocity stored on the circuit with the game hour of
 * the last update. At advances that state to a given hour, and Update saves it and adds a kick
 * when the speed changes.
 */
using System;

namespace GondolaCableCar;

internal static class MediumCabinSway
{
    internal static (double Angle, double Velocity) At(
        MediumCircuitRecord circuit, double hours, double clockRate)
    {
        if (!double.IsFinite(hours) || !double.IsFinite(clockRate) || clockRate <= 0)
            return (0, 0);
        // SwayAtHours ≤ 0 means never set. Otherwise 0.01 hours at clockRate 60 gives 0.6 s.
        var elapsed = circuit.SwayAtHours <= 0 ? 0
            : Math.Max(0, (hours - circuit.SwayAtHours) * 3600 / clockRate);
        return SmallCabinSway.Advance(circuit.SwayAngle, circuit.SwayVelocity, elapsed);
    }

    internal static bool Update(MediumCircuitRecord circuit, double previousSpeed,
        double hours, double clockRate)
    {
        if (!double.IsFinite(previousSpeed) || !double.IsFinite(circuit.Speed)
            || !double.IsFinite(hours) || hours < 0
            || !double.IsFinite(clockRate) || clockRate <= 0) return false;
        (double angle, double velocity) = At(circuit, hours, clockRate);
        circuit.SwayAngle = angle;
        // A speed jump from 0 to 1 subtracts 0.18; the result is clamped to ±0.45.
        circuit.SwayVelocity = Math.Clamp(velocity - (circuit.Speed - previousSpeed) * .18,
            -.45, .45);
        circuit.SwayAtHours = hours;
        return true;
    }
}
