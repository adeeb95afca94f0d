/*
 * Describes a large table that holds up to four ground-storable items, and builds the meshes that
 * show them on the tabletop. LargeTableFurniture checks which table blocks and item stacks qualify
 * and validates the saved rack state. It restores single stacks from that state and maps each slot
 * to a selection index and a collision box. LargeTableRenderMesh reads the stored appearance
 * through LargeToolRackFurniture.TryVisuals. It turns each displayed stack into a mesh, then
 * scales and moves that mesh into its quadrant, or into the table centre for SingleCenter items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeTableFurniture
{
    internal const int Slots = 4;
    internal static bool ValidCode(string code) => code is
        "game:table-normal" or "game:table-aged" or "game:table-whitemarble" or
        "game:table-redmarble" or "game:table-greenmarble";

    /// <summary>
    /// The block's runtime type must be exactly Block, so a block of a subclass fails here even
    /// when its code is in the list.
    /// </summary>
    internal static bool IsTable(ItemStack stack)
        => stack != null && stack.StackSize > 0 && stack.Block?.GetType() == typeof(Block) &&
            ValidCode(stack.Block.Code?.ToString());

    /// <summary>
    /// Held bags are refused whether the collectible is one or only exposes the interface; anything
    /// else qualifies only with a ground-storage layout of SingleCenter or Quadrants.
    /// </summary>
    internal static bool Placeable(ItemStack stack) => stack != null && stack.StackSize > 0 &&
        stack.Collectible is not IHeldBag && stack.Collectible.GetCollectibleInterface<IHeldBag>() is null &&
        stack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps?.Layout is
        EnumGroundStorageLayout.SingleCenter or EnumGroundStorageLayout.Quadrants;

    /// <summary>
    /// Precondition: the stack has passed Placeable, because the behaviour and its StorageProps are
    /// dereferenced without null checks.
    /// </summary>
    internal static bool Centre(ItemStack stack)
        => stack.Collectible.GetBehavior<CollectibleBehaviorGroundStorable>().StorageProps.Layout ==
            EnumGroundStorageLayout.SingleCenter;

    internal static bool ValidPrivate(TreeAttribute state)
    {
        ITreeAttribute rack = state.GetTreeAttribute("largeRack");
        ITreeAttribute tools = state.GetTreeAttribute("largeRackTools");
        // Valid state needs a largeRack tree with a listed table code, a revision of at least zero
        // and an appearance that parses for four slots. It also needs either no largeRackTools
        // attribute at all, or a tools tree in which every key is a slot number and every value is
        // a one-item stack.
        return rack is not null && ValidCode(rack.GetString("code")) && rack.GetLong(
                "revision", -1L) >= 0L &&
            LargeToolRackFurniture.TryVisuals(rack.GetString("appearance"), out _, Slots) &&
            (tools is null ? !state.HasAttribute("largeRackTools") :
                tools.Count <= Slots && tools.All(p => int.TryParse(p.Key, out int slot) &&
                slot >= 0 && slot < Slots && p.Key == slot.ToString() &&
                p.Value is ItemstackAttribute { value.StackSize: 1 }));
    }

    internal static ItemStack Item(TreeAttribute state, int slot, IWorldAccessor world)
    {
        // A missing tools tree or an empty slot returns null. A stored stack is cloned, so
        // resolving it does not touch the saved attribute, and it throws rather than returning a
        // stack that won't resolve, isn't a single item or can't be placed.
        ItemStack stack = state.GetTreeAttribute("largeRackTools")?
            .GetItemstack(slot.ToString())?.Clone();
        if (stack is not null &&
            (!stack.ResolveBlockOrItem(world) || stack.StackSize != 1 || !Placeable(stack)))
            throw new System.IO.InvalidDataException("Table item cannot be restored without losing its attributes.");
        return stack;
    }

    /// <summary>
    /// Slot selection indices start at 24000, with four per cell; for example, cell index 3 with
    /// slot 2 gives 24000 + 12 + 2 = 24014.
    /// </summary>
    internal static int Index(LargeHouseCell c, int slot)
        => 24000 + LargeHousePicking.CellIndex(c, false) * Slots + slot;

    internal static bool TrySlot(int index, LargeHouseCell c, out int slot)
    {
        // This inverts Index for one cell: 24014 with that cell gives slot 2, while any index
        // outside the cell's four gives false.
        slot = index - Index(c, 0);
        return slot is >= 0 and < Slots;
    }

    /// <summary>
    /// slot % 2 picks the x half and slot / 2 the z half, so slot 3 spans .53 to .97 on both axes.
    /// Every box sits just above the table top at y 1 and rises to 1.55.
    /// </summary>
    internal static Cuboidf Box(int slot, bool centre = false) => centre
        ? new(.125f, 1.005f, .125f, .875f, 1.55f, .875f)
        : new(.03f + slot % 2 * .5f, 1.005f, .03f + slot / 2 * .5f,
            .47f + slot % 2 * .5f, 1.55f, .47f + slot / 2 * .5f);
}

internal static class LargeTableRenderMesh
{
    /// <summary>
    /// On an appearance that won't parse, this returns an empty list. Items whose display stack is
    /// null, whose mesh source yields nothing, or whose mesh Fit rejects are left out, and an
    /// exception only skips that one item after a warning.
    /// </summary>
    internal static IReadOnlyList<MeshData> Build(ICoreClientAPI api, LargeHouseModulePlacement table)
    {
        var meshes = new List<MeshData>();
        if (!LargeToolRackFurniture.TryVisuals(table.RackTools, out IReadOnlyList<LargeToolRackFurniture.Visual> visuals,
                LargeTableFurniture.Slots))
            return meshes;
        foreach (LargeToolRackFurniture.Visual visual in visuals)
        {
            ItemStack stack = LargeToolRackFurniture.DisplayTool(api, visual, true);
            if (stack == null) continue;
            try
            {
                MeshData renderedMesh;
                if (stack.Collectible.GetCollectibleInterface<IContainedMeshSource>() is { } meshSource)
                {
                    MeshData source = meshSource.GenMesh(new DummySlot(stack),
                        api.BlockTextureAtlas, new BlockPos(0));
                    if (source == null) continue;
                    // Fit scales and translates in place, so the mesh from the contained-mesh
                    // source is cloned first.
                    renderedMesh = source.Clone();
                }
                else if (stack.Item is { } item)
                {
                    api.Tesselator.TesselateItem(item, out renderedMesh);
                }
                else
                {
                    api.Tesselator.TesselateBlock(stack.Block, out renderedMesh);
                }
                // The item's own groundStorageTransform is applied before fitting, so Fit measures
                // the bounds of the mesh after that transform.
                ModelTransform transform = stack.Collectible.Attributes?["groundStorageTransform"]
                    .AsObject<ModelTransform>();
                if (transform != null) renderedMesh.ModelTransform(transform);
                if (Fit(renderedMesh, visual.Slot, LargeTableFurniture.Centre(stack)))
                    meshes.Add(renderedMesh);
            }
            catch (Exception exception)
            {
                api.Logger.Warning("[GondolaCableCar] Table display skipped {0}: {1}",
                    stack.Collectible.Code, exception.Message);
            }
        }
        return meshes;
    }

    internal static bool Fit(MeshData mesh, int slot, bool centre)
    {
        // This refuses slots outside 0 to 3, empty meshes, and any vertex whose coordinate sum
        // isn't finite.
        if (slot < 0 || slot >= 4 || mesh.VerticesCount == 0) return false;
        Vec3f min = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        Vec3f max = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        for (int i = 0; i < mesh.VerticesCount * 3; i += 3)
        {
            float x = mesh.xyz[i], y = mesh.xyz[i + 1], z = mesh.xyz[i + 2];
            if (!float.IsFinite(x + y + z)) return false;
            min.X = Math.Min(min.X, x); min.Y = Math.Min(min.Y, y); min.Z = Math.Min(min.Z, z);
            max.X = Math.Max(max.X, x); max.Y = Math.Max(max.Y, y); max.Z = Math.Max(max.Z, z);
        }
        float horizontal = centre ? .9f : .44f;
        // Scaling never enlarges the mesh. For example, a quadrant mesh 1 wide and .5 tall gives
        // min(1, .44 / 1, .55 / .5 = 1.1) = .44. The .001 floor keeps a flat axis from dividing by
        // zero.
        float scale = Math.Min(1f, Math.Min(horizontal / Math.Max(.001f, max.X - min.X),
            Math.Min(horizontal / Math.Max(.001f, max.Z - min.Z), .55f / Math.Max(.001f, max.Y - min.Y))));
        mesh.Scale(new Vec3f(), scale, scale, scale);
        float targetX = centre ? .5f : .25f + .5f * (slot % 2), targetZ = centre ? .5f : .25f + .5f * (slot / 2);
        // Scaling was about the origin, so the scaled bounds are min and max times scale. This
        // centres x and z on the target and puts the lowest point at 1.005.
        mesh.Translate(targetX - (min.X + max.X) * scale / 2f, 1.005f - min.Y * scale,
            targetZ - (min.Z + max.Z) * scale / 2f);
        return true;
    }
}
