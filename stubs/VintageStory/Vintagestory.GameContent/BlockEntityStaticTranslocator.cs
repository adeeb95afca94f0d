// Stand-in of the game's type Vintagestory.GameContent.BlockEntityStaticTranslocator: a broken translocator the player repairs in steps; fully repaired after the last one.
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

namespace Vintagestory.GameContent
{
    public class BlockEntityStaticTranslocator : BlockEntity
    {
        public const int RepairSteps = 4;
        public int repairState;
        public bool FullyRepaired => repairState >= RepairSteps;

        /// <summary>One repair step by the player; false once nothing is left to repair.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DoRepair(IPlayer byPlayer)
        {
            if (FullyRepaired) return false;
            repairState++;
            MarkDirty(true);
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree) { base.ToTreeAttributes(tree); tree.SetInt("repairState", repairState); }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { base.FromTreeAttributes(tree, worldAccessForResolve); repairState = tree.GetInt("repairState"); }
    }
}
