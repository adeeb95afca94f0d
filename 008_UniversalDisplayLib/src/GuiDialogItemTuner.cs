using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// The item tuner (/udedit): for the held item, in the category of the aimed display surface, shows
    /// its box size and transform and lets them be set. A set size overrides the item's measured one
    /// and is recorded in display-entries.txt.
    /// </summary>
    public class GuiDialogItemTuner : GuiDialog
    {
        public ItemSlot Target { get; private set; }
        public string Category { get; private set; }
        public DisplayableAttributes Attributes { get; private set; }

        public GuiDialogItemTuner(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;

        public override bool TryOpen()
        {
            Target = BlockBehaviorDisplaySurfaces.ResolveEditorTarget(capi);
            if (Target == null || Target.Empty)
            {
                capi.TriggerIngameError(this, "notuningtarget", Lang.Get("universaldisplaylib:tuner-nothing-held"));
                return false;
            }
            return base.TryOpen();
        }

        public override void OnGuiOpened()
        {
            Category = BlockBehaviorDisplaySurfaces.ResolveEditorCategory(capi);
            Attributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(Target, Category);
            var s = Attributes.Size;
            capi.ShowChatMessage(Lang.Get("universaldisplaylib:tuner-opened", Target.Itemstack.GetName(), Category,
                TuningFiles.Fmt(s.Width), TuningFiles.Fmt(s.Height), TuningFiles.Fmt(s.Length)));
        }

        /// <summary>Sets the target's box size in this category and records it.</summary>
        public void ApplySize(Size3f size)
        {
            string key = BlockBehaviorDisplaySurfaces.SizeKey(Target, Category);
            if (key == null || size == null) return;
            BlockBehaviorDisplaySurfaces.SizeOverrides[key] = size;
            BlockBehaviorDisplaySurfaces.BumpGeneration();
            TuningFiles.RecordSize(capi, Target.Itemstack.Collectible, size, Category, BlockBehaviorDisplaySurfaces.TypedKeyOf(Target), true);
            Attributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(Target, Category);
        }
    }
}
