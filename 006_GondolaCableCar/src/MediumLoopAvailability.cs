/*
 * Reports medium loop planning as available unconditionally, since Planner is a constant true.
 */
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using G = GondolaCableCar.GondolaConstants;
namespace GondolaCableCar;
internal static class MediumLoopAvailability {
    internal static bool Planner => true;
}
