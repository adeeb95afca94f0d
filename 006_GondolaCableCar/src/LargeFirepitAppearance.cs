/*
 * Turns a firepit's live state into a compact attribute tree for display. Project records the
 * block code, whether fuel is present, a bounded furnace temperature and which stack to show.
 * DisplayStack reduces that stack to a single-count copy that carries only a fixed set of
 * attributes. A stack outside the game domain, or one with no items, gives no content entry.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeFirepitAppearance {
    internal static TreeAttribute Project(BlockEntityFirepit fire, Block block) {
        TreeAttribute tree = new();
        tree.SetString("block", block.Code.ToString());
        tree.SetBool("fuel", !fire.fuelSlot.Empty);
        // Non-finite temperatures become 0, and others are clamped and then truncated: 2500.7
        // gives 2000, and 812.9 gives 812.
        tree.SetInt("temperature", float.IsFinite(fire.furnaceTemperature)
            ? (int)Math.Clamp(fire.furnaceTemperature, 0f, 2000f) : 0);
        // The output stack is shown only when there is no input stack at all, even if the output
        // slot is also empty.
        bool output = fire.inputStack is null;
        tree.SetBool("output", output);
        ItemStack? content = DisplayStack(fire.Api.World, output
            ? fire.outputStack : fire.inputStack);
        if (content is not null) tree.SetItemstack("content", content);
        return tree;
    }

    internal static ItemStack? DisplayStack(IWorldAccessor world, ItemStack? original) {
        // A null stack also fails the domain test, so null input returns null.
        if (original?.Collectible.Code?.Domain != "game" || original.StackSize <= 0) return null;
        ItemStack copy = original.Item is null
            ? new ItemStack(original.Block, 1)
            : new ItemStack(original.Item, 1);
        ITreeAttribute? temperature = original.Attributes.GetTreeAttribute("temperature");
        if (temperature is not null) {
            float value = temperature.GetFloat("temperature", 0f);
            float speed = temperature.GetFloat("cooldownSpeed", 90f);
            double last = temperature.GetDouble("temperatureLastUpdate", 0d);
            // The temperature subtree is copied only when all three values are finite; otherwise
            // the copy carries no temperature.
            if (float.IsFinite(value) && float.IsFinite(speed) && double.IsFinite(last)) {
                TreeAttribute copied = new();
                copied.SetFloat("temperature", value);
                copied.SetFloat("cooldownSpeed", speed);
                copied.SetDouble("temperatureLastUpdate", last);
                copy.Attributes["temperature"] = copied;
            }
        }
        // This is an exact type match, so subclasses of the cooked container keep none of these
        // attributes.
        if (original.Block?.GetType() == typeof(BlockCookedContainer)) {
            string recipe = original.Attributes.GetString("recipeCode", "");
            // Recipe codes longer than 128 characters are dropped, not truncated.
            if (recipe.Length <= 128) copy.Attributes.SetString("recipeCode", recipe);
            float servings = original.Attributes.GetFloat("quantityServings");
            if (float.IsFinite(servings) && servings is >= 0f and <= 64f) {
                copy.Attributes.SetFloat("quantityServings", servings);
            }
            ITreeAttribute? contents = original.Attributes.GetTreeAttribute("contents");
            // More than four entries drops the whole contents tree. Entries that fail to resolve,
            // or that are not from the game domain, keep their index as a null slot. The rest
            // become single-count stacks.
            if (contents is not null && contents.Count <= 4) {
                TreeAttribute sanitized = new();
                for (int i = 0; i < contents.Count; i++) {
                    ItemStack? item = contents.GetItemstack(i.ToString())?.Clone();
                    if (item is null || !item.ResolveBlockOrItem(world)
                            || item.Collectible?.Code?.Domain != "game") {
                        sanitized.SetItemstack(i.ToString(), null!);
                        continue;
                    }
                    sanitized.SetItemstack(i.ToString(), item.Item is null
                        ? new ItemStack(item.Block, 1)
                        : new ItemStack(item.Item, 1));
                }
                copy.Attributes["contents"] = sanitized;
            }
        }
        return copy;
    }
}
