/*
 * Block entity for the bounty board that keeps no state of its own. Initialization and
 * tree-attribute save and load only pass through to the base BlockEntity.
 */
using CyterexDbLib;
using CyterexDbLib.Modules;
using ArcanumLib.Common;
using VsQuest.Systems.ProceduralBounty;
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Bounty
{
    public class BlockEntityBountyBoard : BlockEntity
    {
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
        }
    }
}
