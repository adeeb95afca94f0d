/*
 * Client dialog for tuning how the held item sits on a display surface. TryOpen picks the target
 * slot and refuses to open for an empty one. OnGuiOpened then resolves the aimed category and the
 * item's attributes in it, echoes the size to chat, and builds four rows of three number inputs
 * filled from them. The two buttons read the inputs back by key: one stores and records a size
 * override, the other sends the transform through the game's onsettransform event. After either,
 * Attributes is read again.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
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
        /// <summary>
        /// Set in TryOpen, so it is already there when OnGuiOpened runs.
        /// </summary>
        public ItemSlot Target { get; private set; }
        public string Category { get; private set; }
        public DisplayableAttributes Attributes { get; private set; }

        public GuiDialogItemTuner(ICoreClientAPI capi) : base(capi) { }

        /// <summary>
        /// No key combination toggles this dialog; it opens only through TryOpen.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public override bool TryOpen()
        {
            Target = BlockBehaviorDisplaySurfaces.ResolveEditorTarget(capi);
            // A null slot and an empty slot are both refused with an in-game error, and the dialog
            // stays closed.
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
            var tf = Attributes.Transform;
            SingleComposer = capi.Gui.CreateCompo("itemtuner", ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fixed(0, 0, 400, 230))
                .AddDialogTitleBar(Lang.Get("universaldisplaylib:tuner-title"), () => TryClose());
            // Rows sit 30 apart from y 40 to 130, above the buttons at 170, all inside the
            // 230-high background.
            AddRow("size", 40, s.Width, s.Height, s.Length);
            AddRow("translation", 70, tf.Translation.X, tf.Translation.Y, tf.Translation.Z);
            AddRow("rotation", 100, tf.Rotation.X, tf.Rotation.Y, tf.Rotation.Z);
            AddRow("scale", 130, tf.ScaleXYZ.X, tf.ScaleXYZ.Y, tf.ScaleXYZ.Z);
            // The size row's three inputs become width, height and length, in that order.
            SingleComposer
                .AddButton(Lang.Get("universaldisplaylib:tuner-setsize"), () => { ApplySize(new Size3f(Value("size", 0), Value("size", 1), Value("size", 2))); return true; }, ElementBounds.Fixed(10, 170, 180, 30), EnumButtonStyle.Normal, "setsize")
                .AddButton(Lang.Get("universaldisplaylib:tuner-settransform"), () => { ApplyTransform(); return true; }, ElementBounds.Fixed(200, 170, 180, 30), EnumButtonStyle.Normal, "settransform")
                .Compose();
        }

        /// <summary>A labelled row of three number inputs, keyed name-0 to name-2.</summary>
        private void AddRow(string name, double y, params float[] values)
        {
            SingleComposer.AddStaticText(Lang.Get("universaldisplaylib:tuner-" + name), CairoFont.WhiteSmallText(), ElementBounds.Fixed(10, y, 120, 25));
            for (int i = 0; i < 3; i++)
            {
                // Inputs start at x 140, 225 and 310, each 75 wide, so the last ends at 385 inside
                // the 400-wide background.
                SingleComposer.AddNumberInput(ElementBounds.Fixed(140 + i * 85, y, 75, 25), null, CairoFont.WhiteSmallText(), name + "-" + i);
                SingleComposer.GetNumberInput(name + "-" + i).SetValue(values[i]);
            }
        }

        private float Value(string name, int i) => SingleComposer.GetNumberInput(name + "-" + i).GetValue();

        /// <summary>Sets the target's transform in this category as the transform editor does: through its onsettransform event, which records it.</summary>
        public void ApplyTransform()
        {
            var tf = Attributes.Transform;
            var t = new TreeAttribute();
            // Each key is the prefix plus an axis letter: prefix t with i 0 gives tx, so the rows
            // fill tx to tz, rx to rz and sx to sz.
            void Row(string p, string row) { for (int i = 0; i < 3; i++) t.SetFloat(p + "xyz"[i], Value(row, i)); }
            Row("t", "translation"); Row("r", "rotation"); Row("s", "scale");
            // The origin has no inputs; the current one is sent back unchanged.
            t.SetFloat("ox", tf.Origin.X); t.SetFloat("oy", tf.Origin.Y); t.SetFloat("oz", tf.Origin.Z);
            var data = new TreeAttribute();
            data.SetString("target", "onUniversalDisplayTransform");
            data["transform"] = t;
            capi.Event.PushEvent("onsettransform", data);
            Attributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(Target, Category);
        }

        /// <summary>Sets the target's box size in this category and records it.</summary>
        public void ApplySize(Size3f size)
        {
            string key = BlockBehaviorDisplaySurfaces.SizeKey(Target, Category);
            // Nothing is stored or recorded when the target has no size key or no size is given.
            if (key == null || size == null) return;
            // A new size replaces any earlier override under the same key.
            BlockBehaviorDisplaySurfaces.SizeOverrides[key] = size;
            BlockBehaviorDisplaySurfaces.BumpGeneration();
            TuningFiles.RecordSize(capi, Target.Itemstack.Collectible, size, Category, BlockBehaviorDisplaySurfaces.TypedKeyOf(Target), true);
            Attributes = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(Target, Category);
        }
    }
}
