/*
 * Latches the shaft angle: follows the reported angle while powered or before the first sample,
 * else holds it.
 */
namespace GondolaCableCar;

internal sealed class CableExtruderShaftMotion {
    float angle;
    bool initialized;

    internal float Sample(float nativeAngle, bool powered)
    {
        if (!float.IsFinite(nativeAngle)) return angle;
        if (!initialized || powered) {
            angle = nativeAngle;
            initialized = true;
        }
        return angle;
    }
}
