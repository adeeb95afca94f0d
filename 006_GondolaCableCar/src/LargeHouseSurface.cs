namespace GondolaCableCar;

/// <summary>Horizontal collision/support rectangle.</summary>
internal readonly record struct LargeHouseSurface(
    double X1, double Z1, double X2, double Z2, double Y);
