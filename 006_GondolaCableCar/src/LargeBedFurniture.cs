/*
 * Helpers for placing a vanilla bed as module furniture: recognising a bed head stack, loading the
 * head and feet blocks, finding the feet cell, building a rotated mesh and measuring the bed's top
 * height. The checks demand the exact BlockBed type from the "game" domain and the head part, so
 * subclasses and feet items are rejected.
 */
namespace GondolaCableCar;

using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

internal static class LargeBedFurniture
{
    internal static bool IsBed(ItemStack stack)
    {
        return stack is { StackSize: > 0 } && stack.Block?.GetType() == typeof(BlockBed) &&
            stack.Block.Code?.Domain == "game" && stack.Block.Variant?["part"] == "head";
    }
    internal static bool TryParts(ICoreAPI api, Block source, out BlockBed head, out BlockBed feet)
    {
        head = null;
        feet = null;
        if (source?.GetType() != typeof(BlockBed) || source.Code?.Domain != "game" ||
            source.Variant?["part"] != "head")
        {
            return false;
        }
        // Always use the native west variants.
        head = api.World.GetBlock(source.CodeWithParts("head", "west")) as BlockBed;
        feet = api.World.GetBlock(source.CodeWithParts("feet", "west")) as BlockBed;
        // The out values keep whatever was loaded even when this returns false, so only the return
        // value tells success.
        return head?.GetType() == typeof(BlockBed) && feet?.GetType() == typeof(BlockBed) &&
            head.SelectionBoxes is { Length: > 0 } && feet.SelectionBoxes is { Length: > 0 };
    }
    internal static LargeHouseCell FeetCell(LargeHouseCell head, int turn)
    {
        return LargeHouseLayout.Adjacent(head, turn);
    }
    internal static MeshData Mesh(ICoreClientAPI api, BlockBed part)
    {
        api.Tesselator.TesselateBlock(part, out MeshData mesh);
        // Turns the part half a turn about the vertical axis through the block's centre.
        return mesh.Rotate(new Vec3f(0.5F, 0F, 0.5F), 0F, (float)Math.PI, 0F);
    }
    internal static float Height(BlockBed head)
    {
        float height = 0F;
        // Collision boxes are preferred; with no boxes the height is 0.
        Cuboidf[] boxes = head.CollisionBoxes ?? head.SelectionBoxes ?? Array.Empty<Cuboidf>();
        foreach (Cuboidf box in boxes)
        {
            height = Math.Max(height, box.Y2);
        }
        return height;
    }
}
