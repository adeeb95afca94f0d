// Stand-in of the maker's type ArcanumLib.Diagnostics.GuiTextureTracker: counts the live GUI textures of each owner, to find leaks.
using System.Collections.Generic;

namespace ArcanumLib.Diagnostics
{
    public static class GuiTextureTracker
    {
        private static readonly Dictionary<string, int> live = new Dictionary<string, int>();

        public static void Register(string owner)
        {
            lock (live) live[owner] = Count(owner) + 1;
        }

        public static void Unregister(string owner)
        {
            lock (live) live[owner] = System.Math.Max(0, Count(owner) - 1);
        }

        public static int Count(string owner)
        {
            lock (live) return live.TryGetValue(owner, out int n) ? n : 0;
        }
    }
}
