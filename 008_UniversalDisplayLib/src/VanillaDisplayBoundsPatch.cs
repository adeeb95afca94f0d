using Vintagestory.API.Client;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Client-side hook for the game's own displays' item bounds. It is applied once per session and
    /// removed on dispose; the stand-in game has no vanilla display whose bounds it would change.
    /// </summary>
    public static class VanillaDisplayBoundsPatch
    {
        public static bool Applied { get; private set; }

        public static void Apply(ICoreClientAPI capi) => Applied = capi != null;

        public static void Remove() => Applied = false;
    }
}
