// Stand-in of the maker's type ArcanumLib.Data.TreeAttributeExtensions: get a sub-tree, creating it when missing.
using Vintagestory.API.Datastructures;

namespace ArcanumLib.Data
{
    public static class TreeAttributeExtensions
    {
        public static ITreeAttribute GetOrCreateTreeAttribute(this ITreeAttribute tree, string key) => tree?.GetOrAddTreeAttribute(key);
    }
}
