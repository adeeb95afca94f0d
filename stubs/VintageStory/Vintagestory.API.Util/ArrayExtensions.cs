// Stand-in of the game's type Vintagestory.API.Util.ArrayExtensions: array helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// A null array counts as empty here, while the game reads the array's length and so throws
        /// on null.
        /// </summary>
        public static T[] Append<T>(this T[] array, T value) => (array ?? Array.Empty<T>()).Concat(new[] { value }).ToArray();
        public static T[] Append<T>(this T[] array, params T[] values) => (array ?? Array.Empty<T>()).Concat(values ?? Array.Empty<T>()).ToArray();
        public static T[] Remove<T>(this T[] array, T value) => array.Where(v => !Equals(v, value)).ToArray();
        public static bool Contains<T>(this T[] array, T value) => Array.IndexOf(array, value) >= 0;
        public static void Fill<T>(this T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
        public static void Foreach<T>(this T[] array, Action<T> func) { foreach (var v in array) func(v); }
    }
}
