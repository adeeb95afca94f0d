// Stand-in of the game's type Vintagestory.API.Common.EntityTagRegistry: the registry of entity tag names; each registered name gets one bit of a TagSetFast.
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

namespace Vintagestory.API.Common
{
    public class EntityTagRegistry : ITagRegistry<TagSetFast>
    {
        private readonly Dictionary<string, int> indexByTag = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int Register(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return -1;
            if (!indexByTag.TryGetValue(tag, out int index))
            {
                index = indexByTag.Count;
                indexByTag[tag] = index;
            }
            return index;
        }

        /// <summary>Adds the registered ones of the tags to the set; unregistered names are skipped.</summary>
        public bool TryCreateTagSet(ref TagSetFast set, ReadOnlySpan<string> tags)
        {
            bool all = true;
            foreach (var tag in tags)
            {
                if (tag != null && indexByTag.TryGetValue(tag, out int index)) set.Add(index);
                else all = false;
            }
            return all;
        }

        public bool TryCreateTagSet(ref TagSetFast set, string tag) => TryCreateTagSet(ref set, new ReadOnlySpan<string>(ref tag));
    }
}
