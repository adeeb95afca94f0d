/*
 * On the server only, prefixes the SapDrip(float) method of a spile block entity, which is found
 * by type name. Before each call, the prefix raises the entity's double sapDripTimer to no earlier
 * than MaxCatchUpDays game days before the calendar's current total hours. Nothing is patched if
 * the type, method or field is missing, or if the field is not a double.
 */
using System.Reflection;
using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace zenvonix.Modules.SpileCatchUp
{
    // Ограничивает догон таймера капания сока: не больше MaxCatchUpDays игровых дней.
    public class SpileCatchUpModule : IModule
    {
        private const double MaxCatchUpDays = 7;

        /// <summary>
        /// Shared by all spile instances. The prefix casts its value to double unchecked, which
        /// relies on the field-type check in Initialize.
        /// </summary>
        private static FieldInfo timerField;

        public string Name => "SpileCatchUp";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreServerAPI) return;

            var spileType = AccessTools.TypeByName("ACulinaryArtillery.BlockEntitySpile");
            var tick = spileType == null
                ? null
                : AccessTools.Method(spileType, "SapDrip", new[] { typeof(float) });
            timerField = spileType == null ? null : AccessTools.Field(spileType, "sapDripTimer");
            if (tick == null || timerField == null || timerField.FieldType != typeof(double)) return;

            harmony.Patch(
                tick,
                prefix: new HarmonyMethod(typeof(SpileCatchUpModule), nameof(Prefix)));
        }

        private static void Prefix(BlockEntity __instance)
        {
            var calendar = __instance.Api?.World?.Calendar;
            if (calendar == null) return;

            // Example: at TotalHours 1000 with 24 hours per day, floor is 1000 - 7*24 = 832. A
            // timer at 500 is raised to 832, and one at 900 is kept.
            double floor = calendar.TotalHours - MaxCatchUpDays * calendar.HoursPerDay;
            if ((double)timerField.GetValue(__instance) < floor)
                timerField.SetValue(__instance, floor);
        }

        public void Dispose(Harmony harmony)
        {
        }
    }
}
