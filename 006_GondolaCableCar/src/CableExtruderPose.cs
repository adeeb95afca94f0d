/*
 * Immutable value holding an extruder's progress with feed, drum and guide values.
 */
namespace GondolaCableCar;

internal readonly record struct CableExtruderPose(
    double Progress,
    float Feed,
    float Drum,
    float Guide);
