// Stand-in of the maker's library type ArcanumLib.Hologram.AreaHologramRenderer: finds the hologram text sources among the block entities around the player and keeps their texts current.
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

namespace ArcanumLib.Hologram
{
    public class AreaHologramRenderer : IRenderer
    {
        private readonly ICoreClientAPI capi;
        private readonly Func<BlockEntity, IHologramTextSource> selectSource;
        private readonly int scanRadius, scanHeight, rescanEveryFrames;
        private readonly Func<BlockPos, bool> posFilter;
        private int framesUntilScan;
        private readonly Dictionary<BlockPos, (IHologramTextSource source, long version, string text)> shown = new Dictionary<BlockPos, (IHologramTextSource, long, string)>();

        public HologramTextureOptions Options { get; }
        public double RenderOrder => 0.5;
        public int RenderRange => scanRadius;

        /// <summary>Texts currently shown, by block position.</summary>
        public IReadOnlyDictionary<BlockPos, string> Texts
        {
            get
            {
                var d = new Dictionary<BlockPos, string>();
                foreach (var kv in shown) if (kv.Value.text != null) d[kv.Key] = kv.Value.text;
                return d;
            }
        }

        public AreaHologramRenderer(ICoreClientAPI capi, Func<BlockEntity, IHologramTextSource> selectSource, HologramTextureOptions options,
            int scanRadius, int scanHeight, int rescanEveryFrames, Func<BlockPos, bool> posFilter = null)
        {
            this.capi = capi;
            this.selectSource = selectSource;
            Options = options ?? new HologramTextureOptions();
            this.scanRadius = scanRadius;
            this.scanHeight = scanHeight;
            this.rescanEveryFrames = Math.Max(1, rescanEveryFrames);
            this.posFilter = posFilter;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (--framesUntilScan <= 0)
            {
                framesUntilScan = rescanEveryFrames;
                Rescan();
            }
            foreach (var pos in shown.Keys.ToList())
            {
                var e = shown[pos];
                long v = e.source.GetHologramVersion();
                if (v != e.version) shown[pos] = (e.source, v, e.source.IsHologramVisible() ? e.source.GetHologramText() : null);
            }
        }

        private void Rescan()
        {
            var player = capi?.World?.Player?.Entity?.Pos;
            var ba = capi?.World?.BlockAccessor;
            if (player == null || ba == null || selectSource == null) return;
            var found = new HashSet<BlockPos>();
            int cs = 32;
            int px = (int)player.X, py = (int)player.Y, pz = (int)player.Z;
            for (int cx = (px - scanRadius) / cs; cx <= (px + scanRadius) / cs; cx++)
            for (int cy = Math.Max(0, (py - scanHeight) / cs); cy <= (py + scanHeight) / cs; cy++)
            for (int cz = (pz - scanRadius) / cs; cz <= (pz + scanRadius) / cs; cz++)
            {
                var chunk = ba.GetChunk(cx, cy, cz);
                if (chunk?.BlockEntities == null) continue;
                foreach (var be in chunk.BlockEntities.Values)
                {
                    if (be?.Pos == null || (posFilter != null && !posFilter(be.Pos))) continue;
                    if (Math.Abs(be.Pos.X - px) > scanRadius || Math.Abs(be.Pos.Z - pz) > scanRadius || Math.Abs(be.Pos.Y - py) > scanHeight) continue;
                    var source = selectSource(be);
                    if (source == null) continue;
                    found.Add(be.Pos);
                    if (!shown.ContainsKey(be.Pos)) shown[be.Pos] = (source, long.MinValue, null);
                }
            }
            foreach (var pos in shown.Keys.Where(p => !found.Contains(p)).ToList()) shown.Remove(pos);
        }

        public void Dispose() => shown.Clear();
    }
}
