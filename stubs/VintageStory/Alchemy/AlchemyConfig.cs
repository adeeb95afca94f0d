// Stand-in of the Alchemy mod's type Alchemy.AlchemyConfig (the mod is not here): its loaded config, which zenvonix's overrides reach by name.
namespace Alchemy
{
    public class AlchemyConfig
    {
        public static AlchemyConfig Loaded { get; set; }
        public float MediumPotionMultiplier { get; set; } = 1f;
    }
}
