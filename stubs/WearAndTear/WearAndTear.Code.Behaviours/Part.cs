// Stand-in of Wear and Tear's WearAndTear.Code.Behaviours.Part: one wearing part of a block entity; its durability (1 new, 0 broken) falls over its average life span.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using WearAndTear.Config.Props;

namespace WearAndTear.Code.Behaviours
{
    public class Part : BlockEntityBehavior
    {
        public const string DurabilityTree = "WearAndTear-Durability";
        public float Durability { get; set; } = 1f;
        public float RepairedDurability { get; set; }
        public float ProtectionModifier { get; set; } = 1f;
        public float DecayModifier { get; set; } = 1f;
        public PartProps Props => properties?.AsObject<PartProps>() ?? new PartProps();

        public Part(BlockEntity blockentity) : base(blockentity) { }

        /// <summary>Days of decay: the share of the life span passed, times the decay modifier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateDecay(double daysPassed)
        {
            int daysPerYear = Api?.World?.Calendar?.DaysPerYear ?? 12;
            double lifeDays = Math.Max(Props.AvgLifeSpanInYears, 0.001) * daysPerYear;
            Durability = (float)Math.Clamp(Durability - daysPassed / lifeDays * DecayModifier, 0, 1);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            var durability = tree.GetOrAddTreeAttribute(DurabilityTree);
            durability.SetFloat(Props.Code, Durability);
            durability.SetFloat(Props.Code + "_Repaired", RepairedDurability);
            tree.SetFloat("ProtectionModifier", ProtectionModifier);
            tree.SetFloat("DecayModifier", DecayModifier);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            var durability = tree.GetTreeAttribute(DurabilityTree);
            Durability = durability?.GetFloat(Props.Code, 1f) ?? 1f;
            RepairedDurability = durability?.GetFloat(Props.Code + "_Repaired", 0f) ?? 0f;
            ProtectionModifier = tree.GetFloat("ProtectionModifier", 1f);
            DecayModifier = tree.GetFloat("DecayModifier", 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
            => dsc.AppendLine(Props.Code + ": " + (int)Math.Round(Durability * 100) + "%");
    }
}
