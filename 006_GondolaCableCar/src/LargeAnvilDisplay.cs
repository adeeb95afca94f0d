/*
 * Projects a house module's state into a small tree for display. The result always carries the
 * module's revision. Only an anvil module whose finished workplace has exactly 384 voxel bytes, a
 * rotation of 0, 90, 180 or 270, and a work stack that resolves to an item also gets a state
 * subtree. That subtree rebuilds the workplace layout with a single-item copy of the work stack, a
 * copy of the voxel bytes, the rotation, the block string and selectedRecipeId -1.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal static class LargeAnvilDisplay
{
    internal static TreeAttribute Project(ICoreAPI api, LargeHouseModule module)
    {
        var result = new TreeAttribute();
        result.SetLong("revision", module.StateRevision);
        if (module.Kind != LargeHouseModuleKind.Anvil) return result;

        var loop = module.State.GetTreeAttribute("workplace");
        var finished = loop?.GetTreeAttribute("native");
        var voxels = finished?.GetBytes("voxels", null);
        bool shape = voxels is { Length: 384 };
        if (shape)
        {
            int rotation = finished!.GetInt("rotation", 0);
            shape = rotation is 0 or 90 or 180 or 270;
        }
        if (!shape) return result;

        var work = finished!.GetItemstack("workItemStack", null)?.Clone();
        if (work is null || !work.ResolveBlockOrItem(api.World) || work.Item is null) return result;
        // Only the item and its temperature data are carried over, and the temperature data only
        // when all three of its fields are finite; other attributes of the work stack are dropped.
        var owned = new ItemStack(work.Item) { StackSize = 1 };
        var temperature = work.Attributes.GetTreeAttribute("temperature");
        if (temperature is not null)
        {
            float value = temperature.GetFloat("temperature");
            double updated = temperature.GetDouble("temperatureLastUpdate");
            float cooldown = temperature.GetFloat("cooldownSpeed", 90f);
            if (float.IsFinite(value) && double.IsFinite(updated) && float.IsFinite(cooldown))
            {
                var owner = new TreeAttribute();
                owner.SetFloat("temperature", value);
                owner.SetDouble("temperatureLastUpdate", updated);
                owner.SetFloat("cooldownSpeed", cooldown);
                owned.Attributes["temperature"] = owner;
            }
        }

        var native = new TreeAttribute();
        native.SetItemstack("workItemStack", owned);
        native.SetBytes("voxels", (byte[])voxels!.Clone());
        native.SetInt("rotation", finished.GetInt("rotation", 0));
        native.SetInt("selectedRecipeId", -1);
        var vanillaTree = new TreeAttribute();
        vanillaTree.SetString("block", loop!.GetString("block"));
        vanillaTree["native"] = native;
        var state = new TreeAttribute();
        state["workplace"] = vanillaTree;
        result["state"] = state;
        return result;
    }
}
