/*
 * Spawns short-lived heart sprites above an entity and draws them each frame as 2D textures
 * projected from world positions. Burst queues hearts with staggered negative ages. OnRenderFrame
 * ages, moves, fades and culls them in the Ortho stage. The shared heart texture is painted with
 * Cairo the first time a frame has hearts to draw. The constructor registers the renderer and
 * publishes it as Instance, and Dispose undoes both and frees the texture.
 */
using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.Pets.Gui
{
    public class PetHeartRenderer : IRenderer, IDisposable
    {
        private const int TexSize = 48;
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Built lazily by OnRenderFrame and shared by every heart; it is null until then and again
        /// after Dispose.
        /// </summary>
        private LoadedTexture texture;

        /// <summary>
        /// Holds the most recently constructed renderer, and Dispose clears it only if it still
        /// points at this one.
        /// </summary>
        public static PetHeartRenderer Instance { get; private set; }

        public double RenderOrder => 0.9;

        public int RenderRange => 64;

        /// <summary>
        /// Age counts seconds alive, and a negative Age means the heart is still waiting to appear;
        /// Life is the age at which it is removed, and Phase offsets its sideways wobble.
        /// </summary>
        private struct Heart
        {
            public double X, Y, Z;
            public double Vx, Vy, Vz;
            public float Age, Life, Size, Phase;
        }

        private readonly List<Heart> hearts = new List<Heart>();
        private readonly Random rand = new Random();

        public PetHeartRenderer(ICoreClientAPI capi)
        {
            this.capi = capi;
            capi.Event.RegisterRenderer(this, EnumRenderStage.Ortho, "cyterexpets-hearts");
            Instance = this;
        }

        public void Burst(long entityId, int count)
        {
            var e = capi.World.GetEntityById(entityId);
            if (e == null) return;
            // Hearts start at 80% of the selection box height above the entity position, or 0.48
            // above it when the entity has no selection box.
            double top = e.SelectionBox?.Y2 ?? 0.6;
            // Each later heart starts 0.12 s further in the past, so a burst of 5 releases its
            // last heart 0.48 s after the first.
            for (int i = 0; i < count; i++)
            {
                hearts.Add(new Heart
                {
                    X = e.Pos.X + (rand.NextDouble() - 0.5) * 0.4,
                    Y = e.Pos.InternalY + top * 0.8 + rand.NextDouble() * 0.2,
                    Z = e.Pos.Z + (rand.NextDouble() - 0.5) * 0.4,
                    Vx = (rand.NextDouble() - 0.5) * 0.5,
                    Vy = 0.55 + rand.NextDouble() * 0.45,
                    Vz = (rand.NextDouble() - 0.5) * 0.5,
                    Age = -i * 0.12f,
                    Life = 1.3f + (float)rand.NextDouble() * 0.5f,
                    Size = 0.75f + (float)rand.NextDouble() * 0.5f,
                    Phase = (float)(rand.NextDouble() * Math.PI * 2),
                });
            }
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            if (hearts.Count == 0) return;
            if (texture == null) texture = CreateTexture();
            var ra = capi.Render;
            // Walks backwards so RemoveAt does not shift hearts that have not been visited yet.
            for (int i = hearts.Count - 1; i >= 0; i--)
            {
                // Heart is a struct, so h is a copy, and its updated values only persist through
                // the write-back below.
                var h = hearts[i];
                h.Age += dt;
                if (h.Age >= h.Life)
                {
                    hearts.RemoveAt(i);
                    continue;
                }
                if (h.Age > 0)
                {
                    h.X += h.Vx * dt;
                    h.Y += h.Vy * dt;
                    h.Z += h.Vz * dt;
                    // Horizontal drift decays faster than the rise: at 60 fps dt is about 0.0167,
                    // which scales Vx and Vz by 0.975 and Vy by 0.99 each frame.
                    h.Vx *= 1 - 1.5 * dt;
                    h.Vz *= 1 - 1.5 * dt;
                    h.Vy *= 1 - 0.6 * dt;
                }
                hearts[i] = h;
                // Waiting hearts have aged this frame but stay still and invisible.
                if (h.Age <= 0) continue;

                double wob = Math.Sin(h.Age * 5 + h.Phase) * 0.06;
                var screen = MatrixToolsd.Project(
                    new Vec3d(h.X + wob, h.Y, h.Z), ra.PerspectiveProjectionMat, ra.PerspectiveViewMat,
                    ra.FrameWidth, ra.FrameHeight);
                // Skips hearts whose projected Z is negative.
                if (screen.Z < 0) continue;

                float p = h.Age / h.Life;
                // Pops in from 0 to 1.25 over the first 15% of life, then settles to 1 by 25%; at
                // p = 0.2 the scale is 1.125.
                float scaleAnim = p < 0.15f ? p / 0.15f * 1.25f
                    : (p < 0.25f ? 1.25f - (p - 0.15f) / 0.1f * 0.25f : 1f);
                // Fades out over the last 40% of life, for example alpha 0.5 at p = 0.8.
                float alpha = p > 0.6f ? 1f - (p - 0.6f) / 0.4f : 1f;
                // Shrinks as projected Z grows beyond 5 and is capped at 1.2 when Z is below about
                // 4.2; a settled heart with Size 1 at Z = 10 is 48 * 0.5 = 24 pixels.
                float size = (float)(TexSize * h.Size * scaleAnim * Math.Min(1.2, 5 / Math.Max(1, screen.Z)));
                if (size < 2) continue;
                // Projected Y is flipped with FrameHeight - Y, and the quad is centred on the
                // projected point.
                ra.Render2DTexture(texture.TextureId, (float)screen.X - size / 2, ra.FrameHeight - (float)screen.Y - size / 2, size, size, 30, new Vec4f(1, 1, 1, alpha));
            }
        }

        private LoadedTexture CreateTexture()
        {
            // Fills the heart shape dark, then fills the same shape inset 2.5 units with a
            // pink-to-red gradient so a dark rim stays visible, then adds a white highlight.
            using var surface = new ImageSurface(Format.Argb32, TexSize, TexSize);
            using var ctx = new Context(surface);
            double s = TexSize;

            // Traces a heart from the bottom tip through two mirrored Bézier curves that meet at
            // the top notch; a larger inset narrows the shape and lowers the notch.
            void Path(double inset)
            {
                double cx = s / 2, hw = s * 0.46 - inset, top = s * 0.3 + inset * 0.4, bottom = s * 0.88 - inset;
                ctx.NewPath();
                ctx.MoveTo(cx, bottom);
                ctx.CurveTo(cx - hw * 1.25, s * 0.58, cx - hw * 1.05, s * 0.06 + inset, cx, top);
                ctx.CurveTo(cx + hw * 1.05, s * 0.06 + inset, cx + hw * 1.25, s * 0.58, cx, bottom);
                ctx.ClosePath();
            }

            Path(0);
            ctx.SetSourceRGBA(0.35, 0.02, 0.1, 0.9);
            ctx.Fill();

            Path(2.5);
            using (var grad = new LinearGradient(0, s * 0.1, 0, s * 0.9))
            {
                grad.AddColorStop(0, new Color(1, 0.55, 0.68, 1));
                grad.AddColorStop(1, new Color(0.86, 0.12, 0.3, 1));
                ctx.SetSource(grad);
                ctx.Fill();
            }

            ctx.NewPath();
            // The scale squashes the circle into an ellipse; Restore before Fill keeps the path
            // shape while later drawing uses the unscaled transform.
            ctx.Save();
            ctx.Translate(s * 0.34, s * 0.34);
            ctx.Scale(1, 0.7);
            ctx.Arc(0, 0, s * 0.09, 0, Math.PI * 2);
            ctx.Restore();
            ctx.SetSourceRGBA(1, 1, 1, 0.75);
            ctx.Fill();

            var tex = new LoadedTexture(capi);
            capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref tex);
            return tex;
        }

        public void Dispose()
        {
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Ortho);
            texture?.Dispose();
            texture = null;
            if (Instance == this) Instance = null;
        }
    }
}
