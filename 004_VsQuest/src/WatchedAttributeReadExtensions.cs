using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using System.Linq;

namespace VsQuest
{
    public static class WatchedAttributeReadExtensions
    {
        /// <summary>
        /// Reads an integer-or-long counter from an attribute tree without
        /// failing on a type mismatch.
        ///
        /// <para>Accepts long, int, float and double attributes at the key and
        /// returns the value as a long, defaulting to <paramref name="defaultValue"/>
        /// when the tree is null, the key is absent or has an unrecognised
        /// underlying type.</para>
        /// </summary>
        public static long GetLongSafe(this ITreeAttribute tree, string key, long defaultValue = 0L)
        {
            if (tree == null) return defaultValue;
            var attr = tree[key];
            switch (attr)
            {
                case LongAttribute l: return l.value;
                case IntAttribute i: return i.value;
                // Float and double values are truncated toward zero, so 2.9 reads as 2 and -2.9
                // reads as -2.
                case FloatAttribute f: return (long)f.value;
                case DoubleAttribute d: return (long)d.value;
                // A missing key gives a null attribute and lands here, as does any other type,
                // such as a string holding digits.
                default: return defaultValue;
            }
        }
    }
}
