// Stand-in of the game's type Vintagestory.API.Datastructures.OrderedDictionary: a dictionary that keeps insertion order.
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
    public class OrderedDictionary<TKey, TValue> : System.Collections.Generic.OrderedDictionary<TKey, TValue>
    {
        public OrderedDictionary() { }
        public OrderedDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
    }
}
