/*
 * Signals that a player occupies the transport handover area.
 */
namespace GondolaCableCar;

sealed class NativeTransportOccupiedException : InvalidOperationException
{
    internal NativeTransportOccupiedException() : base("Player occupies the transport handover area.") { }
}
