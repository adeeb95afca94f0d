// Stand-in of the game's type Vintagestory.API.Client.ElementBounds: an element's place and size in a dialog.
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

namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public ElementBounds FixedGrow(double width, double height) { fixedWidth += width; fixedHeight += height; return this; }
        public double absMarginX, absMarginY;
        /// <summary>A parent that wraps this bounds with the given margins.</summary>
        public ElementBounds ForkBoundingParent(double leftSpacing = 0, double topSpacing = 0, double rightSpacing = 0, double bottomSpacing = 0)
        {
            var parent = new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth + leftSpacing + rightSpacing, fixedHeight = fixedHeight + topSpacing + bottomSpacing, Alignment = Alignment };
            fixedX = leftSpacing; fixedY = topSpacing; ParentBounds = parent; parent.ChildBounds.Add(this);
            return parent;
        }
        /// <summary>A copy of the same size just right of this one, moved by dx and dy.</summary>
        public ElementBounds RightCopy(double dx = 0, double dy = 0, double dWidth = 0, double dHeight = 0)
            => Fixed(fixedX + fixedWidth + dx, fixedY + dy, fixedWidth + dWidth, fixedHeight + dHeight);
        public ElementBounds WithFixedWidth(double width) { fixedWidth = width; return this; }
        public ElementBounds WithFixedHeight(double height) { fixedHeight = height; return this; }
        public ElementBounds WithFixedSize(double width, double height) { fixedWidth = width; fixedHeight = height; return this; }
        /// <summary>A copy of the same size just below this one, moved by dx and dy.</summary>
        public ElementBounds BelowCopy(double dx = 0, double dy = 0)
            => Fixed(fixedX + dx, fixedY + fixedHeight + dy, fixedWidth, fixedHeight);
        /// <summary>A copy just below this one, moved by dx and dy and grown by dw and dh.</summary>
        public ElementBounds BelowCopy(double dx, double dy, double dw, double dh)
            => Fixed(fixedX + dx, fixedY + fixedHeight + dy, fixedWidth + dw, fixedHeight + dh);
        /// <summary>Places this bounds below the other, spacing apart; returns this.</summary>
        public ElementBounds FixedUnder(ElementBounds other, double spacing = 0) { fixedY = other.fixedY + other.fixedHeight + spacing; return this; }
        /// <summary>Offset drawn on top of the computed position (slide-in animations).</summary>
        public double renderOffsetX, renderOffsetY;
        public ElementSizing BothSizing;
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY;
        public EnumDialogArea Alignment;
        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = new List<ElementBounds>();
        // A set absolute position overrides the one computed from the parents; the fixed offset moves the bounds and its children.
        double? absFixedXSet, absFixedYSet;
        public double absFixedX { get => absFixedXSet ?? (ParentBounds?.absFixedX ?? 0) + (ParentBounds?.fixedPaddingX ?? 0) + fixedX + fixedOffsetX; set => absFixedXSet = value; }
        public double absFixedY { get => absFixedYSet ?? (ParentBounds?.absFixedY ?? 0) + (ParentBounds?.fixedPaddingY ?? 0) + fixedY + fixedOffsetY; set => absFixedYSet = value; }
        public double drawX => GuiElement.scaled(absFixedX);
        public double drawY => GuiElement.scaled(absFixedY);
        public double renderX => drawX;
        public double renderY => drawY;
        public double InnerWidth => GuiElement.scaled(fixedWidth);
        public double InnerHeight => GuiElement.scaled(fixedHeight);
        public double OuterWidth => GuiElement.scaled(fixedWidth + 2 * fixedPaddingX);
        public double OuterHeight => GuiElement.scaled(fixedHeight + 2 * fixedPaddingY);
        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public static ElementBounds Fixed(double x, double y) => Fixed(x, y, 0, 0);
        public static ElementBounds Fixed(EnumDialogArea alignment, double x, double y, double width, double height) => Fixed(x, y, width, height).WithAlignment(alignment);
        public static ElementBounds FixedSize(double width, double height) => Fixed(0, 0, width, height);
        public static ElementBounds FixedOffseted(EnumDialogArea alignment, double x, double y, double width, double height) => Fixed(alignment, x, y, width, height);
        public static ElementBounds Fill => new ElementBounds();
        public static ElementBounds Empty => Fixed(0, 0, 0, 0);
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public double absPaddingX => GuiElement.scaled(fixedPaddingX);
        public double absPaddingY => GuiElement.scaled(fixedPaddingY);
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithFixedPadding(double paddingX, double paddingY) { fixedPaddingX = paddingX; fixedPaddingY = paddingY; return this; }
        public ElementBounds WithChildren(params ElementBounds[] bounds) { foreach (var b in bounds) { b.ParentBounds = this; ChildBounds.Add(b); } return this; }
        public ElementBounds WithParent(ElementBounds bounds) { ParentBounds = bounds; return this; }
        /// <summary>Gives the bounds an empty parent at the origin.</summary>
        public ElementBounds WithEmptyParent() { ParentBounds = Empty; return this; }
        public bool PointInside(double x, double y) => x >= renderX && y >= renderY && x < renderX + InnerWidth && y < renderY + InnerHeight;
        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public double fixedOffsetX, fixedOffsetY;
        // Computed by CalcWorldBounds: the position on screen, and on the dialog's background surface.
        public double absX, absY, bgDrawX, bgDrawY;
        public ElementBounds WithFixedOffset(double offx, double offy) { fixedOffsetX += offx; fixedOffsetY += offy; return this; }
        /// <summary>Marks the bounds and their children for recalculation; here every CalcWorldBounds recalculates.</summary>
        public void MarkDirtyRecursive() { }
        public void CalcWorldBounds()
        {
            var root = this;
            while (root.ParentBounds != null) root = root.ParentBounds;
            absX = drawX; absY = drawY;
            bgDrawX = absX - root.drawX; bgDrawY = absY - root.drawY;
        }
    }
}
