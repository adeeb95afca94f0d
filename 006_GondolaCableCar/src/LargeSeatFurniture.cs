/*
 * Describes which seats may be installed and how each looks and collides. ValidCode whitelists
 * this mod's gondola seats and a fixed set of stock chairs, and IsSeat and Resolve build on it.
 * Height, ShapeCode and Boxes pick one of three item variants, in that order of precedence:
 * luxury, cushioned (a cushion other than "none") or regular. Block seats use 10/16 height and
 * their own boxes. LargeSeatRenderMesh tessellates an installed seat shape and shifts it forward
 * by MeshZOffset.
 */
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

// Seat catalogue, placement heights, shapes and collision boxes.
internal static class LargeSeatFurniture
{
    // Module state key holding the seat descriptor.
    internal const string StateKey = "seat";
    // One pixel forward correction applied to every seat mesh.
    internal const float MeshZOffset = 1f / 16f;

    // Accepts only this mod's gondola seats and the listed stock chairs.
    internal static bool ValidCode(string code) =>
        code.Length <= 128 && (code.StartsWith("gondolacablecar:gondola-seat-", StringComparison.Ordinal) ||
            code is "game:chair-plain" or "game:chair-brown" or "game:chair-green" or "game:chair-black" or
                "game:chair-white" or "game:chair-aged" or "game:chair-blue" or "game:chair-gray" or
                "game:chair-pink" or "game:chair-red" or "game:chair-yellow" or "game:chair-purple" or
                "game:chair-orange") && code.All(c => c is >= 'a' and <= 'z' or ':' or '-' or >= '0' and <= '9');

    /// <summary>
    /// Blocks qualify only when their runtime type is exactly Block, so subclasses are rejected;
    /// items defer to GondolaCabinModules.IsSeat.
    /// </summary>
    internal static bool IsSeat(ItemStack stack) =>
        stack?.Collectible.Code is { } code && ValidCode(code.ToString()) &&
        ((stack.Class == EnumItemClass.Block && stack.Block.GetType() == typeof(Block)) ||
         (stack.Class == EnumItemClass.Item && GondolaCabinModules.IsSeat(stack)));

    /// <summary>
    /// "game:" codes are looked up as blocks and all others as items; the result is null unless the
    /// code is valid and the resolved collectible passes IsSeat.
    /// </summary>
    internal static CollectibleObject Resolve(ICoreAPI api, string code) =>
        code is not null && ValidCode(code) &&
        (code.StartsWith("game:", StringComparison.Ordinal)
            ? (CollectibleObject)api.World.GetBlock(new AssetLocation(code)) : api.World.GetItem(new AssetLocation(code))) is { } collectible &&
        IsSeat(new ItemStack(collectible, 1)) ? collectible : null;

    /// <summary>
    /// The descriptor stored under StateKey holds just the seat code under "item".
    /// </summary>
    internal static TreeAttribute Descriptor(string code)
    {
        TreeAttribute descriptor = new();
        descriptor.SetString("item", code);
        return descriptor;
    }

    internal static bool Luxury(CollectibleObject item) => item.Code.Path.StartsWith("gondola-seat-luxury-", StringComparison.Ordinal);
    /// <summary>
    /// Blocks sit at 10/16, luxury or cushioned items at 9/16, and plain items at 0.5.
    /// </summary>
    internal static double Height(CollectibleObject item) => item is Block ? 10d / 16d : Luxury(item) || item.Attributes?["comfortableCushion"].AsString(null) is not null and not "none" ? 9d / 16d : 0.5;
    internal static AssetLocation ShapeCode(Item item)
    {
        // Same precedence as Height: luxury first, then any cushion other than "none", then the
        // plain gondola seat.
        string model = Luxury(item) ? "luxuryseat" : item.Attributes?["comfortableCushion"].AsString(null) is not null and not "none" ? "comfortableseat" : "gondolaseat";
        return new AssetLocation("gondolacablecar", "shapes/item/" + model + "-rear-center.json");
    }

    internal static IReadOnlyList<Cuboidf> Boxes(CollectibleObject item)
    {
        // Blocks report collision boxes, falling back to selection boxes, then to an empty list.
        if (item is Block block) return block.CollisionBoxes ?? block.SelectionBoxes ?? [];
        // A height above 0.5 is how a cushioned non-luxury item is told apart.
        return Luxury(item) ? luxury : Height(item) > .5 ? cushioned : regular;
    }

    /// <summary>
    /// Takes pixel coordinates, horizontal ones centred on the block and vertical ones from its
    /// floor; e.g. x1 = -4.4 gives 0.5 - 0.275 = 0.225.
    /// </summary>
    private static Cuboidf Box(float x1, float y1, float z1, float x2, float y2, float z2) => new(.5f + x1 / 16f, y1 / 16f, .5f + z1 / 16f, .5f + x2 / 16f, y2 / 16f, .5f + z2 / 16f);
    private static readonly IReadOnlyList<Cuboidf> regular = Array.AsReadOnly([Box(-4.4f, 0, -4.3f, 4.4f, 1.2f, 5), Box(-3, 1.2f, -3, 3, 5.7f, 4), Box(-5, 5.7f, -5, 5, 8, 5), Box(-5, 10.5f, 4.3f, 5, 18, 5), Box(-4.4f, 6.7f, 5, -3.2f, 17.8f, 6.3f), Box(3.2f, 6.7f, 5, 4.4f, 17.8f, 6.3f)]);
    /// <summary>
    /// Regular boxes plus one slab spanning pixels 8 to 9, matching the extra 1/16 of height.
    /// </summary>
    private static readonly IReadOnlyList<Cuboidf> cushioned = Array.AsReadOnly(regular.Concat([Box(-4.65f, 8, -4.65f, 4.65f, 9, 4.8f)]).ToArray());
    private static readonly IReadOnlyList<Cuboidf> luxury = Array.AsReadOnly([Box(-5.03f, 0, -4.3f, -3.4f, 5, -3.1f), Box(-5.03f, 0, 3.1f, -3.4f, 5, 4.3f), Box(3.4f, 0, -4.3f, 5.03f, 5, -3.1f), Box(3.4f, 0, 3.1f, 5.03f, 5, 4.3f), Box(-5, 3, -5, 5, 8, 5), Box(-4, 7, 4.65f, 4, 19.65f, 23f / 4), Box(-5.34f, 10.2f, -3.4f, -4.42f, 11.15f, 4.2f), Box(4.42f, 10.2f, -3.4f, 5.34f, 11.15f, 4.2f)]);
}

internal static class LargeSeatRenderMesh
{
    // Tessellates an installed seat shape and applies the shared forward offset.
    internal static MeshData Build(ICoreClientAPI api, Item seat, Shape installedShape)
    {
        // Tessellates a clone of the shape, not the caller's instance.
        api.Tesselator.TesselateShape(seat, installedShape.Clone(), out MeshData mesh);
        // Shifts the mesh 1/16 block along Z after tessellation.
        mesh.Translate(0f, 0f, LargeSeatFurniture.MeshZOffset);
        return mesh;
    }
}
