/*
 * Bridges by reflection to the wear-part behaviours of another loaded assembly, so rollers can
 * carry wear parts without a compile-time reference. TryResolve checks the part, controller and
 * props types for every member the code and part config rely on, then keeps only the two
 * BlockEntity constructors. Prepare builds the per-roller parts plus one controller.
 * CreateInfoView with CopyShelter builds a separate controller that lists a single part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar
{
    internal sealed class NativeRollerWear
    {
        private readonly ConstructorInfo partConstructor;
        private readonly ConstructorInfo controllerConstructor;

        private NativeRollerWear(ConstructorInfo part, ConstructorInfo controller)
        {
            partConstructor = part;
            controllerConstructor = controller;
        }

        internal static bool TryResolve(Assembly assembly, out NativeRollerWear bridge, out string error)
        {
            bridge = null;
            Type part = assembly.GetType("WearAndTear.Code.Behaviours.Part");
            Type controller = assembly.GetType("WearAndTear.Code.Behaviours.PartController");
            Type props = assembly.GetType("WearAndTear.Config.Props.PartProps");
            ConstructorInfo partConstructor = part?.GetConstructor(new[] { typeof(BlockEntity) });
            ConstructorInfo controllerConstructor = controller?.GetConstructor(new[] { typeof(BlockEntity) });
            // Any missing type, constructor or member, or a wrong property type, fails the whole
            // resolve and leaves bridge null instead of partly working.
            if (part == null || controller == null || props == null || partConstructor == null ||
                controllerConstructor == null || part.IsAbstract || controller.IsAbstract ||
                !typeof(BlockEntityBehavior).IsAssignableFrom(part) ||
                !typeof(BlockEntityBehavior).IsAssignableFrom(controller) ||
                props.GetProperty("IsCritical")?.PropertyType != typeof(bool) ||
                props.GetProperty("AvgLifeSpanInYears")?.PropertyType != typeof(float) ||
                part.GetProperty("Durability")?.PropertyType != typeof(float) ||
                controller.GetProperty("IsSheltered")?.PropertyType != typeof(bool) ||
                controller.GetProperty("Parts")?.CanWrite != true || part.GetMethod("UpdateDecay", new[] { typeof(double) }) == null)
            {
                error = "Wear and Tear's independent non-critical part API is unavailable."; return false;
            }
            bridge = new NativeRollerWear(partConstructor, controllerConstructor); error = string.Empty; return true;
        }

        /// <summary>
        /// Each roller part takes its code from its index and is set as a non-critical iron part
        /// with a five-year average life and time-based decay.
        /// </summary>
        internal static JsonObject PartProperties(int index) => JsonObject.FromJson(
            "{\"code\":\"" + RollerWearCodec.PartCode(index) + "\",\"materialVariant\":\"iron\",\"isCritical\":false,\"avgLifeSpanInYears\":5,\"decay\":[{\"type\":\"time\"}]}");

        internal IReadOnlyList<BlockEntityBehavior> Prepare(BlockEntity owner, int count)
        {
            // Counts outside 1–6 throw before any behaviour is constructed.
            if (count < 1 || count > 6) throw new ArgumentOutOfRangeException(nameof(count));
            var behaviours = new List<BlockEntityBehavior>(count + 1);
            for (int index = 0; index < count; index++)
            {
                var part = (BlockEntityBehavior)partConstructor.Invoke(new object[] { owner });
                part.properties = PartProperties(index);
                behaviours.Add(part);
            }
            // The controller is added after all the parts, so the returned list holds count parts
            // followed by exactly one controller.
            var controller = (BlockEntityBehavior)controllerConstructor.Invoke(new object[] { owner });
            controller.properties = JsonObject.FromJson("{}");
            behaviours.Add(controller);
            return behaviours;
        }

        internal BlockEntityBehavior CreateInfoView(BlockEntity owner, BlockEntityBehavior part)
        {
            var view = (BlockEntityBehavior)controllerConstructor.Invoke(new object[] { owner });
            // The view gets no properties. It borrows the part's Api and receives a fresh Parts
            // list, created from that property's own type, holding only the given part.
            view.Api = part.Api;
            PropertyInfo parts = view.GetType().GetProperty("Parts");
            IList list = (IList)Activator.CreateInstance(parts.PropertyType);
            list.Add(part);
            parts.SetValue(view, list);
            return view;
        }

        internal void CopyShelter(BlockEntityBehavior source, BlockEntityBehavior view)
        {
            // The property is looked up on the controller type, so both source and view are read
            // and written as controllers.
            PropertyInfo shelter = controllerConstructor.DeclaringType.GetProperty("IsSheltered");
            shelter.SetValue(view, shelter.GetValue(source));
        }
    }
}
