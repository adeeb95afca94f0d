/*
 * Identifies one chunk by its chunk-grid X, Y, Z and dimension, and compares by value.
 */
namespace GondolaCableCar;

readonly record struct NativeTransportChunkAddress(
    int X, int Y, int Z, int Dimension);
