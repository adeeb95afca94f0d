using System;
using Vintagestory.API.Common;

namespace UniversalDisplayLib
{
    /// <summary>
    /// The mod's settings, kept in ModConfig/universaldisplaylib.json. The first four are server
    /// rules that the server sends to its clients (see <see cref="ServerRules"/>).
    /// </summary>
    public class UniversalDisplayLibConfig
    {
        public const string FileName = "universaldisplaylib.json";

        public static UniversalDisplayLibConfig Current;

        public float HeightLimitVoxels = 8f;
        public bool PrecisePlacement = true;
        public bool AllowItemOverlap = false;
        public bool RoomSafeOpening = false;
        public float AnimationSpeed = 1f;
        public bool PlacementGhost = false;
        public float HeightStepVoxels = 0.25f;
        public int RotationStepDegrees = 15;
        public bool PlacementJitter = true;

        /// <summary>The animation speed as a multiplier, kept to 0.1 - 10.</summary>
        public float AnimationSpeedValue => Math.Clamp(AnimationSpeed, 0.1f, 10f);

        /// <summary>Reads the config file, or writes the defaults when there is none or it can't be read.</summary>
        public static void Load(ICoreAPI api)
        {
            UniversalDisplayLibConfig read = null;
            try { read = api.LoadModConfig<UniversalDisplayLibConfig>(FileName); }
            catch (Exception e) { api.Logger.Error("[UniversalDisplayLib] Could not read {0}, using defaults: {1}", FileName, e.Message); }
            Current = read ?? new UniversalDisplayLibConfig();
            try { api.StoreModConfig(Current, FileName); }
            catch (Exception e) { api.Logger.Warning("[UniversalDisplayLib] Could not write {0}: {1}", FileName, e.Message); }
        }

        /// <summary>Re-reads the config file. False, with the current settings kept, when it is missing or unreadable.</summary>
        public static bool Reload(ICoreAPI api)
        {
            try
            {
                var read = api.LoadModConfig<UniversalDisplayLibConfig>(FileName);
                if (read == null) return false;
                Current = read;
                return true;
            }
            catch (Exception e)
            {
                api.Logger.Error("[UniversalDisplayLib] Could not re-read {0}: {1}", FileName, e.Message);
                return false;
            }
        }
    }
}
