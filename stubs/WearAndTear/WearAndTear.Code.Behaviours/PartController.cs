// Stand-in of Wear and Tear's WearAndTear.Code.Behaviours.PartController: drives the decay of the parts of its block entity from the calendar.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace WearAndTear.Code.Behaviours
{
    public class PartController : BlockEntityBehavior
    {
        public List<Part> Parts { get; set; } = new List<Part>();
        public bool IsSheltered { get; set; }
        public double? LastDecayUpdate { get; set; }

        public PartController(BlockEntity blockentity) : base(blockentity) { }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            Parts = Blockentity.Behaviors.OfType<Part>().ToList();
            LastDecayUpdate ??= api.World.Calendar?.TotalDays ?? 0;
        }

        /// <summary>Every part decays by the days passed (sheltered parts at half the rate); the decals follow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateDecay(double daysPassed, bool updateDecals)
        {
            foreach (var part in Parts) part.UpdateDecay(IsSheltered ? daysPassed / 2 : daysPassed);
            LastDecayUpdate = (LastDecayUpdate ?? 0) + daysPassed;
            if (updateDecals) QueueDecalUpdate();
        }

        /// <summary>The engine redraws the wear decals (drawing: nothing here).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void QueueDecalUpdate() { }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            if (LastDecayUpdate is double last) tree.SetDouble("LastDecayUpdate", last);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            if (tree.HasAttribute("LastDecayUpdate")) LastDecayUpdate = tree.GetDouble("LastDecayUpdate");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var part in Parts) dsc.AppendLine(part.Props.Code + ": " + (int)System.Math.Round(part.Durability * 100) + "%");
        }
    }
}
