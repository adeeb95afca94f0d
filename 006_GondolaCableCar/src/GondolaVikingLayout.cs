/*
 * Describes the viking cabin's eight bays (5 through 12), which map to inventory slots 29 to 44 as
 * lower and upper pairs. It gives each bay a model-space centre, which side of the animal rows it
 * is on, and the interior half-width along the hull.
 */
namespace GondolaCableCar;

internal static class GondolaVikingLayout
{
    internal const string Variant = "viking";
    internal const int FirstBay = 5, BayCount = 8, FirstSlot = 29, InventorySize = 45;
    internal const double PowerMultiplier = 1.6;
    internal static readonly string[] Codes =
    [
        "viking-front-left", "viking-front-right", "viking-aft-near-left", "viking-aft-near-right",
        "viking-aft-middle-left", "viking-aft-middle-right", "viking-aft-end-left", "viking-aft-end-right"
    ];

    internal static bool IsBay(int bay) => bay is >= 5 and < 13;
    /// <summary>
    /// Bay 5 uses slots 29 and 30, and bay 12 uses 43 and 44.
    /// </summary>
    internal static int LowerSlot(int bay) => IsBay(bay) ? FirstSlot + (bay - 5) * 2 : -1;

    internal static bool TrySlotBay(int slot, out int bay, out bool upper)
    {
        var index = slot - FirstSlot;
        // The odd offset within a pair is the upper slot. Slot 30, for example, is bay 5 upper.
        var valid = index is >= 0 and < 16;
        bay = valid ? 5 + index / 2 : -1;
        upper = valid && index % 2 != 0;
        return valid;
    }

    internal static (double X, double Y, double Z) Center(int bay)
    {
        if (!IsBay(bay)) throw new ArgumentOutOfRangeException(nameof(bay));
        var index = bay - 5;
        var pair = index / 2;
        // Even bay indexes go left and odd go right of x 8. The last pair sits narrower. Bay 6:
        // index 1, pair 0, inset 14, so the centre is (22, 0, -17).
        var inset = pair == 3 ? 8.0 : 14.0;
        return (8.0 + (index % 2 == 0 ? -inset : inset), 0, (pair switch { 0 => -9, 1 => 27, 2 => 43, _ => 57 }) - 8.0);
    }

    /// <summary>
    /// Bays 5 and 6 get -1 and so never match a post bay's side.
    /// </summary>
    internal static int AnimalSide(int bay) => IsBay(bay) && bay >= 7 ? (bay - 5) % 2 : -1;
    internal static bool IsPostBay(int bay) => bay is 11 or 12;
    internal static bool SameAnimalRow(int postBay, int targetBay) => IsPostBay(postBay) && AnimalSide(targetBay) == AnimalSide(postBay);

    internal static double InteriorHalfWidth(double modelZ)
    {
        if (modelZ is < -44 or > 60) return 0;
        // Z below 8 is mirrored about 8. The width holds at 22.2 to z 40, falls to 17.2 by z 56,
        // then falls to about 13.87 at z 60. For example, z 48 gives 19.7.
        if (modelZ < 8) modelZ = 16 - modelZ;
        return modelZ <= 40 ? 22.2 : modelZ <= 56 ? 22.2 - (modelZ - 40) * (5.0 / 16.0) : 17.2 - (modelZ - 56) * (5.0 / 6.0);
    }
}
