/*
 * Adds the optional wear-and-tear mod's mold behaviors to a workplace's native block entity.
 * Prepare creates each declared part and controller behavior and requires them to come from the
 * "wearandtear" assembly. It appends the parts and then the controller to the native behaviors,
 * and fills the controller's Parts list by reflection. Each part is initialized and, when a
 * receipt is given, notified of placement with a clone. Finally the native entity gets a shallow
 * copy of its block with api set.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods.NoObf;

namespace GondolaCableCar {
    internal static class LargeNativeMoldWear {
        internal static void Prepare(LargeNativeWorkplace owner, ItemStack receipt) {
            BlockEntityBehaviorType[] declarations = owner.Boundary.Block.BlockEntityBehaviors;
            // A block with no behavior declarations gets nothing added.
            if (declarations == null) return;
            System.Collections.Generic.List<BlockEntityBehavior> parts = new System.Collections.Generic.List<BlockEntityBehavior>();
            BlockEntityBehavior controller = null;
            foreach (BlockEntityBehaviorType declaration in declarations) {
                if (declaration.Name != "wearandtear:PartController" && declaration.Name != "wearandtear:MoldPart"
                    && declaration.Name != "wearandtear:IngotMoldPart") continue;
                BlockEntityBehavior behavior = owner.Boundary.World.ClassRegistry.CreateBlockEntityBehavior(owner.Native, declaration.Name);
                if (behavior == null || behavior.GetType().Assembly.GetName().Name != "wearandtear")
                    throw new InvalidOperationException("Optional native mold behavior is unavailable.");
                behavior.properties = declaration.properties;
                behavior.Api = owner.Boundary.Api;
                if (declaration.Name == "wearandtear:PartController") controller = behavior; else parts.Add(behavior);
            }
            // With no parts it returns before touching the native behaviors, even if a controller
            // was declared.
            if (parts.Count == 0) return;
            if (controller == null) throw new InvalidOperationException("Native mold parts require their controller.");
            owner.Native.Behaviors.AddRange(parts);
            owner.Native.Behaviors.Add(controller);
            PropertyInfo partsProperty = controller.GetType().GetProperty("Parts") ?? throw new InvalidOperationException("Unknown native mold controller.");
            // Builds a new list of the property's own type, which needs a parameterless
            // constructor, and fills it in declaration order.
            System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(partsProperty.PropertyType);
            foreach (BlockEntityBehavior part in parts) list.Add(part);
            partsProperty.SetValue(controller, list);
            foreach (BlockEntityBehavior part in parts) {
                // Missing properties are replaced by an empty JSON object.
                part.Initialize(owner.Boundary.Api, part.properties ?? JsonObject.FromJson("{}"));
                if (receipt != null) part.OnBlockPlaced(receipt.Clone());
            }
            // A shallow copy, so setting api affects only this entity's block and not the shared
            // registered one.
            Block specialized = (Block)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(owner.Native.Block, null);
            AccessTools.Field(typeof(CollectibleObject), "api").SetValue(specialized, owner.Boundary.Api);
            owner.Native.Block = specialized;
        }
    }
}
