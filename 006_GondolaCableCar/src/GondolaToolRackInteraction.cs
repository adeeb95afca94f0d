/*
 * Installs Harmony prefixes on the held-interaction start of the base collectible, liquid
 * containers, smelted containers and several tool item classes. Each prefix returns true to let
 * the vanilla handler run. It instead sets hand handling to NotHandled and returns false to skip
 * that handler when the player aims at a gondola cabin selection box that accepts the held item,
 * such as a table, mold, tool rack, oven, storage or tool attachment point. Prefix parameters are
 * bound by position: __0 is the slot, __1 the actor, __3 the entity selection and __5 the hand
 * handling.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Skips the vanilla held-item interaction when the player targets a cabin
/// point that accepts the held item, leaving the placement to the cabin.
/// </summary>
internal static class GondolaToolRackInteraction
{
   internal static void Install(Harmony harmony)
   {
      harmony.Patch(
         AccessTools.DeclaredMethod(typeof(CollectibleObject), "OnHeldInteractStart"),
         prefix: new HarmonyMethod(typeof(GondolaToolRackInteraction), nameof(BeforeFoodAction)));
      harmony.Patch(
         AccessTools.DeclaredMethod(typeof(BlockLiquidContainerBase), "OnHeldInteractStart"),
         prefix: new HarmonyMethod(typeof(GondolaToolRackInteraction), nameof(BeforeTableLiquidAction)));
      harmony.Patch(
         AccessTools.DeclaredMethod(typeof(BlockSmeltedContainer), "OnHeldInteractStart"),
         prefix: new HarmonyMethod(typeof(GondolaToolRackInteraction), nameof(BeforeMobileCrucibleAction)));
      var patched = new HashSet<MethodInfo>();
      // Tool classes are looked up by name in the game assembly, and a name that does not resolve
      // is skipped.
      foreach (string type in new[] { "ItemShield", "ItemBow", "ItemCleaver", "ItemSpear", "ItemHackingSpear", "ItemTongs" })
      {
         var declared = typeof(ItemBow).Assembly.GetType("Vintagestory.GameContent." + type);
         // The lookup is re-resolved to the class that actually declares the override, so names
         // sharing one override are patched once through the set.
         var method = declared is null ? null : AccessTools.Method(declared, nameof(CollectibleObject.OnHeldInteractStart));
         var owner = method?.DeclaringType;
         if (owner is not null)
            method = AccessTools.DeclaredMethod(owner, nameof(CollectibleObject.OnHeldInteractStart));
         // Methods inherited unchanged from CollectibleObject are skipped, since that method
         // already carries the food prefix.
         if (method is null || method.DeclaringType == typeof(CollectibleObject) || !patched.Add(method)) continue;
         harmony.Patch(method, prefix: new HarmonyMethod(typeof(GondolaToolRackInteraction), nameof(BeforeHeldAction)));
      }
   }

   private static bool BeforeTableLiquidAction(
      ItemSlot __0,
      EntityAgent __1,
      EntitySelection __3,
      ref EnumHandHandling __5)
   {
      // Holding Shift or Ctrl always leaves the vanilla liquid action in place.
      if (__3?.Entity is not EntityLargeGondolaCabin cabin
          || __1.Controls.ShiftKey || __1.Controls.CtrlKey
          || !cabin.TableSelection(__3.SelectionBoxIndex)
          || !LargeTableFurniture.Placeable(__0?.Itemstack))
      {
         return true;
      }
      __5 = EnumHandHandling.NotHandled;
      return false;
   }

   private static bool BeforeMobileCrucibleAction(
      ItemSlot __0,
      EntitySelection __3,
      ref EnumHandHandling __5)
   {
      // Skips vanilla only for a held crucible aimed at a mold box of a large cabin.
      if (__3?.Entity is not EntityLargeGondolaCabin cabin
          || !LargeMoldPouring.IsCrucible(__0?.Itemstack)
          || !cabin.MoldSelection(__3.SelectionBoxIndex))
      {
         return true;
      }
      __5 = EnumHandHandling.NotHandled;
      return false;
   }

   private static bool BeforeFoodAction(
      CollectibleObject __instance,
      ItemSlot __0,
      EntityAgent __1,
      EntitySelection __3,
      ref EnumHandHandling __5)
   {
      // Covers all three cabin kinds, and Ctrl on either the client or the server controls keeps
      // vanilla.
      if (__3?.Entity is not (EntityGondolaCabin or EntitySmallGondolaCabin or EntityLargeGondolaCabin)
          || __0?.Itemstack is null || __1.Controls.CtrlKey || __1.ServerControls.CtrlKey)
      {
         return true;
      }

      // On a large cabin, a table taking the item, an oven accepting it or storage receiving food
      // is each enough to skip vanilla.
      if (__3.Entity is EntityLargeGondolaCabin largeCabin)
      {
         bool tabletopPoint = largeCabin.TableSelection(__3.SelectionBoxIndex)
            && LargeTableFurniture.Placeable(__0.Itemstack);
         bool ovenPoint = largeCabin.OvenFoodSelection(__3.SelectionBoxIndex, __0.Itemstack);
         bool storagePoint = largeCabin.StorageSelection(__3.SelectionBoxIndex)
            && __instance.GetNutritionProperties(__1.World, __0.Itemstack, __1) is not null;
         if (!tabletopPoint && !ovenPoint && !storagePoint) return true;
         __5 = EnumHandHandling.NotHandled;
         return false;
      }
      InventoryBase? inventory = null;
      int slot = -1;
      // A classic cabin box without a selection code leaves slot at -1, which later lets vanilla
      // run.
      if (__3.Entity is EntityGondolaCabin classicCabin)
      {
         string? largeCode = GondolaCabinModules.SelectionCode(classicCabin, __3.SelectionBoxIndex);
         if (largeCode is not null) slot = GondolaCabinModules.SlotIndex(largeCode);
         inventory = GondolaCabinModules.Inventory(classicCabin);
      }
      else if (__3.Entity is EntitySmallGondolaCabin smallCabin)
      {
         string? code = smallCabin.GetBehavior<EntityBehaviorSmallCabinSelection>()?.CodeAt(__3.SelectionBoxIndex);
         slot = SmallCabinModules.InventorySlot(code);
         inventory = smallCabin.GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory;
      }
      // Vanilla is skipped only when the slot exists, holds a storage module and the held item has
      // nutrition properties.
      if (inventory is null || slot < 0 || slot >= inventory.Count
          || !SmallCabinModules.IsStorage(inventory[slot].Itemstack)
          || __instance.GetNutritionProperties(__1.World, __0.Itemstack, __1) is null)
         return true;

      __5 = EnumHandHandling.NotHandled;
      return false;
   }

   private static bool BeforeHeldAction(
      ItemSlot __0,
      EntityAgent __1,
      EntitySelection __3,
      ref EnumHandHandling __5)
   {
      // A rack needs a tool and a table needs a placeable item, and either one is enough to skip
      // vanilla.
      if (__3?.Entity is EntityLargeGondolaCabin largeCabin)
      {
         if (__0?.Itemstack is null
             || ((!largeCabin.RackSelection(__3.SelectionBoxIndex)
                   || !LargeToolRackFurniture.Tool(__0.Itemstack))
                 && (!largeCabin.TableSelection(__3.SelectionBoxIndex)
                     || !LargeTableFurniture.Placeable(__0.Itemstack))))
         {
            return true;
         }
         __5 = EnumHandHandling.NotHandled;
         return false;
      }
      // Apart from large cabins, only classic cabins can skip vanilla in this prefix.
      if (__3?.Entity is not EntityGondolaCabin cabin || __0?.Itemstack is null)
         return true;

      string? code = GondolaCabinModules.SelectionCode(cabin, __3.SelectionBoxIndex);
      // Tool boxes and racks are both valid tool receivers.
      if ((!GondolaCabinModules.IsToolAttachmentPoint(code)
           && !GondolaCabinModules.IsToolRackAttachmentPoint(code))
          || !GondolaCabinModules.IsAttachableCategory(__0.Itemstack, "toolholding"))
         return true;

      __5 = EnumHandHandling.NotHandled;
      return false;
   }
}
