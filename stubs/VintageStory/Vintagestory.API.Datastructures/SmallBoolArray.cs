// Stand-in of the game's type Vintagestory.API.Datastructures.SmallBoolArray: six bools, one per block face.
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
    public struct SmallBoolArray
    {
        public const int OnAllSides = 63;
        int bits;
        public SmallBoolArray(int values) { bits = values; }
        public bool this[int i] { get => (bits & (1 << i)) != 0; set { if (value) bits |= 1 << i; else bits &= ~(1 << i); } }
        public bool Any => bits != 0;
        public bool All => bits == OnAllSides;
        public bool AllTrue() => All;
        public bool SidesAndBase => (bits & 0x2f) == 0x2f;
        public int Value() => bits;
        public void Fill(bool value) => bits = value ? OnAllSides : 0;
    }
}
