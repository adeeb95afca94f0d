// Stand-in of the game's type Vintagestory.API.Common.IBlockAccessorRevertable: a block accessor that stages writes, commits them, and keeps an undo/redo history of the commits.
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
    public interface IBlockAccessorRevertable : IBlockAccessor
    {
        /// <summary>Writes not committed yet, by position.</summary>
        Dictionary<BlockPos, BlockUpdate> StagedBlocks { get; }
        /// <summary>When set, reads return a staged block where one is staged.</summary>
        bool ReadFromStagedByDefault { get; set; }
        /// <summary>How many history states are kept.</summary>
        int QuantityHistoryStates { get; set; }
        /// <summary>How many history states are held.</summary>
        int AvailableHistoryStates { get; }
        /// <summary>How many steps have been undone (0 = at the newest state).</summary>
        int CurrentHistoryState { get; }
        /// <summary>Positive: undoes that many steps; negative: redoes them.</summary>
        void ChangeHistoryState(int quantity);
        /// <summary>Writes the staged blocks to the world and records them; returns the changes.</summary>
        List<BlockUpdate> Commit();
        /// <summary>Commits until EndMultiEdit form one history state.</summary>
        void BeginMultiEdit();
        void EndMultiEdit();
    }
}
