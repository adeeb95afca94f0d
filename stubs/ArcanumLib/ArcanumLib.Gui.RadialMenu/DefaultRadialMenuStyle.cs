// Stand-in of the maker's library type ArcanumLib.Gui.RadialMenu.DefaultRadialMenuStyle: how a radial menu draws its sectors, centre button and icons.
using System;
using Cairo;

namespace ArcanumLib.Gui.RadialMenu
{
    public class DefaultRadialMenuStyle
    {
        /// <summary>One sector of the ring from angle a0 to a1, lit when hovered or active, dimmed when disabled.</summary>
        public virtual void DrawSector(Context ctx, float cx, float cy, float a0, float a1,
            bool hovered, bool isActive, bool disabled, float outerRadius, float innerRadius)
        {
            ctx.NewPath();
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            ctx.ArcNegative(cx, cy, innerRadius, a1, a0);
            ctx.ClosePath();
            double alpha = disabled ? 0.35 : hovered || isActive ? 0.9 : 0.7;
            ctx.SetSourceRGBA(0.16, 0.12, 0.09, alpha);
            ctx.Fill();
        }

        /// <summary>The round button in the middle of the ring.</summary>
        public virtual void DrawCenterButton(Context ctx, float cx, float cy, float innerRadius)
        {
            ctx.NewPath();
            ctx.Arc(cx, cy, innerRadius, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.08, 0.06, 0.05, 0.95);
            ctx.Fill();
        }

        /// <summary>The colour (r, g, b, a) an item's icon is drawn in.</summary>
        public virtual (float, float, float, float) GetIconColor(bool disabled) => disabled ? (0.5f, 0.5f, 0.5f, 0.6f) : (1f, 1f, 1f, 1f);
    }
}
