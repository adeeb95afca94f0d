// Stand-in of the maker's library type ArcanumLib.Gui.Map.GuiElementChunkGrid: a map of chunk cells around a centre: pan, zoom, select cells, and paint overlays with the caller's Cairo code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Map
{
    public class GuiElementChunkGrid : GuiElement
    {
        static readonly int[] ZoomSteps = { 4, 6, 8, 12, 16, 24, 32, 48, 64 };
        readonly HashSet<long> selection = new HashSet<long>();
        public ChunkTerrainSource Terrain;
        public int CenterX { get; private set; }
        public int CenterZ { get; private set; }
        public int CellPx { get; private set; } = 16;
        public bool SelectionEnabled = true;
        public Func<int, int, bool> IsSelectable;
        public Action<Context, ChunkGridGeometry> PaintOverlay;
        public Action<Context, ChunkGridGeometry> PaintTop;
        public Func<Vec3d> MarkerPos;
        public Func<float> MarkerYaw;
        public event Action SelectionChanged;
        public event Action ViewChanged;
        public event Action<int, int> CellClicked;
        public event Action<Vec2i> HoverChanged;
        /// <summary>How many times the grid was painted.</summary>
        public int Paints { get; private set; }

        public GuiElementChunkGrid(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

        public IReadOnlyCollection<long> Selection => selection;
        public ChunkGridGeometry Geometry => new ChunkGridGeometry(Math.Max(1, Bounds.InnerWidth), Math.Max(1, Bounds.InnerHeight), CellPx, CenterX, CenterZ);

        static long Key(int cx, int cz) => ((long)cx << 32) | (uint)cz;

        public void CenterOn(int cx, int cz) { CenterX = cx; CenterZ = cz; MarkDirty(); }
        public void SetZoom(int cellPx) { CellPx = Math.Clamp(cellPx, ZoomSteps[0], ZoomSteps[^1]); MarkDirty(); }
        /// <summary>One zoom step in or out.</summary>
        public void Zoom(int steps)
        {
            int i = Array.FindIndex(ZoomSteps, z => z >= CellPx);
            if (i < 0) i = ZoomSteps.Length - 1;
            CellPx = ZoomSteps[Math.Clamp(i + steps, 0, ZoomSteps.Length - 1)];
            MarkDirty();
        }
        public void SetSelection(IEnumerable<long> keys) { selection.Clear(); if (keys != null) selection.UnionWith(keys); MarkDirty(); }
        public void ClearSelection() { selection.Clear(); MarkDirty(); }

        /// <summary>A click on a cell: tells the listeners, and toggles the cell in the selection when it may be selected.</summary>
        public void ClickCell(int cx, int cz)
        {
            CellClicked?.Invoke(cx, cz);
            if (!SelectionEnabled || (IsSelectable != null && !IsSelectable(cx, cz))) return;
            long k = Key(cx, cz);
            if (!selection.Remove(k)) selection.Add(k);
            MarkDirty();
            SelectionChanged?.Invoke();
        }
        /// <summary>The mouse is over a cell, or has left the grid (null).</summary>
        public void HoverCell(Vec2i cell) => HoverChanged?.Invoke(cell);
        /// <summary>A drag moved the view.</summary>
        public void Pan(int dx, int dz) { CenterX += dx; CenterZ += dz; MarkDirty(); ViewChanged?.Invoke(); }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            var cell = Geometry.CellAt(args.X - Bounds.renderX, args.Y - Bounds.renderY);
            args.Handled = true;
            ClickCell(cell.X, cell.Y);
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => MarkDirty();

        /// <summary>Paints the grid again on its own surface: background, the caller's overlay, the selection, the caller's top layer.</summary>
        public void MarkDirty()
        {
            var g = Geometry;
            using var surface = new ImageSurface(Format.Argb32, (int)Math.Ceiling(g.Width), (int)Math.Ceiling(g.Height));
            using var ctx = new Context(surface);
            ctx.SetSourceRGBA(0.1, 0.09, 0.08, 1);
            ctx.Paint();
            PaintOverlay?.Invoke(ctx, g);
            ctx.SetSourceRGBA(1, 1, 1, 0.35);
            foreach (long k in selection)
            {
                int cx = (int)(k >> 32), cz = (int)(uint)k;
                ctx.Rectangle(g.X(cx), g.Y(cz), g.CellPx, g.CellPx);
            }
            ctx.Fill();
            PaintTop?.Invoke(ctx, g);
            Paints++;
        }
    }
}
