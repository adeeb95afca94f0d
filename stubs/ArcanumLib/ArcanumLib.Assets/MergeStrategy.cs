// Stand-in of the maker's type ArcanumLib.Assets.MergeStrategy: how entries with the same key from several mods are merged.
namespace ArcanumLib.Assets
{
    public enum MergeStrategy
    {
        /// <summary>A later asset replaces an earlier one with the same key.</summary>
        Override,
        /// <summary>The first asset with a key keeps it.</summary>
        ServerFirst
    }
}
