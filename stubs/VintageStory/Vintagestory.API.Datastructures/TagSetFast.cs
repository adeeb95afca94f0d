// Stand-in of the game's type Vintagestory.API.Datastructures.TagSetFast: a set of registered tags as a 128-bit mask.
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

namespace Vintagestory.API.Datastructures
{
    public struct TagSetFast
    {
        private ulong low, high;

        public bool IsEmpty => low == 0 && high == 0;

        public void Add(int index)
        {
            if (index < 0 || index >= 128) return;
            if (index < 64) low |= 1UL << index; else high |= 1UL << (index - 64);
        }

        public bool Overlaps(ref TagSetFast other) => (low & other.low) != 0 || (high & other.high) != 0;
    }
}
