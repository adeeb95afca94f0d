using Vintagestory.API.Common;

namespace GondolaCableCar;

/// <summary>
/// The base of the cabin kits that a finished cabin construction site hands out (small, standard
/// and Large house cabins). Each kit places its cabin on its own interaction.
/// </summary>
public abstract class ItemConstructedCabin : Item
{
}
