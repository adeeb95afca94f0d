/*
 * Mod system that loads a two-flag config before other startup and copies the flags into the world
 * config, where other code can read them by name. It then registers the roof block, its two block
 * entity classes and the hatchet item under string codes.
 */
using System;
using Vintagestory.API.Common;

namespace OneRoof
{
    public class ConfigData
    {
        public bool WoodenVariants = true;
        public bool BrickLayersCompat = true;
    }

    public class OneRoofModSystem : ModSystem
    {
        private const string CONFIG_FILENAME = "OneRoofConfig.json";

        /// <summary>
        /// Static, so it is shared by every caller and holds whatever the most recent StartPre
        /// loaded.
        /// </summary>
        public static ConfigData config;

        private void TryToLoadConfig(ICoreAPI api)
        {
            try
            {
                config = api.LoadModConfig<ConfigData>(CONFIG_FILENAME);

                if (config == null)
                {
                    config = new ConfigData();
                }
                // Storing right after loading creates the file with defaults when it is absent and
                // rewrites it with every field present.
                api.StoreModConfig<ConfigData>(config, CONFIG_FILENAME);
            }
            catch (Exception e)
            {
                // Any failure, such as a malformed file, falls back to defaults without writing
                // the file.
                Mod.Logger.Error("Could not load config! Loading default settings instead.");
                Mod.Logger.Error(e);
                config = new ConfigData();
            }
        }
        public override void StartPre(ICoreAPI api)
        {
            base.StartPre(api);
            TryToLoadConfig(api);
            // StartPre runs before Start, so these world config values are in place before any
            // registration.
            api.World.Config.SetBool("WoodenVariants", config.WoodenVariants);
            api.World.Config.SetBool("BrickLayersCompat", config.BrickLayersCompat);
        }
        public override void Start(ICoreAPI api)
        {
            api.Logger.Notification("Registering oneroof components.");
            api.RegisterBlockClass("oneroof", typeof(oneroof.src.OneRoofBlock));
            api.RegisterBlockEntityClass("oneroof", typeof(oneroof.src.OneRoofEntity));
            api.RegisterBlockEntityClass("oneroof-fill", typeof(oneroof.src.OneRoofEntityFill));
            api.RegisterItemClass("oneroof-hatchet", typeof(OneRoofHatchet));
        }
    }
}
