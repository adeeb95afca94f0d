// Stand-in of the maker's type ArcanumLib.Assets.ModAsset<T>: one JSON asset read into T, with where it came from.
using Vintagestory.API.Common;

namespace ArcanumLib.Assets
{
    public class ModAsset<T>
    {
        public T Value { get; set; }
        public AssetLocation Location { get; set; }
        public string SourceModId { get; set; }
    }
}
