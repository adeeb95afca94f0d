// Stand-in of the maker's library type ArcanumLib.Gui.Map.ChunkGridGeometry: where the cells of a chunk grid lie on its surface.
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
    public class ChunkGridGeometry
    {
        public double Width, Height;
        public int CellPx, CenterX, CenterZ;
        public ChunkGridGeometry(double width, double height, int cellPx, int centerX, int centerZ)
        { Width = width; Height = height; CellPx = cellPx; CenterX = centerX; CenterZ = centerZ; }
        /// <summary>Left edge of the cells of chunk column cx; the centre chunk sits in the middle.</summary>
        public double X(int cx) => Width / 2 + (cx - CenterX - 0.5) * CellPx;
        /// <summary>Top edge of the cells of chunk row cz.</summary>
        public double Y(int cz) => Height / 2 + (cz - CenterZ - 0.5) * CellPx;
        /// <summary>The chunk under a point of the surface.</summary>
        public Vec2i CellAt(double x, double y) => new Vec2i((int)Math.Floor((x - Width / 2) / CellPx + 0.5) + CenterX, (int)Math.Floor((y - Height / 2) / CellPx + 0.5) + CenterZ);
        public int MinCX => CellAt(0, 0).X;
        public int MinCZ => CellAt(0, 0).Y;
        public int MaxCX => CellAt(Width, Height).X;
        public int MaxCZ => CellAt(Width, Height).Y;
    }
}
