/*
 * Shows quest-giver status icons above nearby NPCs, with the server deciding each icon and the
 * client drawing it. Every 2000 ms the client sends a request on the shared channel. The server
 * answers with one state message per quest-giver entity near the requesting player. Incoming
 * messages fill a lock-guarded dictionary keyed by entity id. Each frame the ortho renderer
 * snapshots that dictionary, projects each NPC's head position to the screen and draws a
 * Cairo-painted circular texture, cached per icon type and count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Runs on both sides. The static instance and API fields are set by whichever side starts, so
    /// the static message handlers reach the live instance without a reference being passed to
    /// them.
    /// </summary>
    public class NpcQuestIconSystem : ModSystem, IDisposable
    {
        public const string ChannelName = "brinevan";
        public const int UpdateIntervalMs = 2000;
        /// <summary>
        /// Used twice in blocks: as the server's search box around the player and, squared, as a
        /// distance cutoff on both server and client.
        /// </summary>
        public const int RenderRange = 48;
        /// <summary>
        /// Caps how many state messages one request can produce.
        /// </summary>
        public const int MaxIcons = 24;
        public const int IconSize = 48;
        public const float IconVerticalWorldOffset = 0.2f;
        public const float IconScreenPadding = 24f;

        private static ICoreClientAPI capi;
        private static ICoreServerAPI sapi;
        private static NpcQuestIconSystem instance;

        private long clientTickId;
        private static QuestSystem _questSystem;
        /// <summary>
        /// Read once from the client config at client start; the server never consults it.
        /// </summary>
        private static bool _iconsEnabled = false;
        private static bool IsEnabled() => _iconsEnabled;
        /// <summary>
        /// Latest known icon per entity id, written by the network handler and read by the
        /// renderer, always under stateLock.
        /// </summary>
        private readonly Dictionary<long, IconState> clientStates = new Dictionary<long, IconState>();
        /// <summary>
        /// One texture per (type, count) pair, so each distinct badge number gets its own texture.
        /// </summary>
        private readonly Dictionary<(QuestGiverIconType, int), LoadedTexture> iconTextures = new Dictionary<(QuestGiverIconType, int), LoadedTexture>();
        private readonly object stateLock = new object();
        /// <summary>
        /// Reused every frame so the renderer can copy states out of the lock and iterate without
        /// holding it.
        /// </summary>
        private readonly List<IconState> _iconStateBuffer = new List<IconState>();

        /// <summary>
        /// Per-player time of the last accepted request, keyed by player UID ignoring case, on the
        /// server's TickCount64 clock.
        /// </summary>
        private static readonly Dictionary<string, long> iconRequestCooldowns = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private const long IconRequestMinIntervalMs = 1000;

        /// <summary>
        /// LastUpdateMs is in client in-world milliseconds and drives the 10-second expiry in both
        /// the handler and the renderer.
        /// </summary>
        private class IconState
        {
            public long EntityId;
            public QuestGiverIconType IconType;
            public int Count;
            public long LastUpdateMs;
        }

        public override bool ShouldLoad(EnumAppSide forSide) => true;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            instance = this;

            _questSystem = capi.ModLoader.GetModSystem<QuestSystem>();
            // Any missing link in the config chain leaves icons disabled, which stops both the
            // request tick and rendering.
            _iconsEnabled = _questSystem?.CoreConfig?.Client?.NpcQuestIcons?.Enabled ?? false;

            clientTickId = capi.Event.RegisterGameTickListener(OnClientTick, UpdateIntervalMs);

            // Drawing in the Ortho stage lets the renderer place 2D textures over the 3D view.
            capi.Event.RegisterRenderer(
                new NpcQuestIconRenderer(capi, this),
                EnumRenderStage.Ortho,
                "brinevan-npcquesticon"
            );
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            instance = this;
        }

        /// <summary>
        /// Stops the request tick before freeing textures and clearing states, so no new request is
        /// sent during teardown.
        /// </summary>
        public override void Dispose()
        {
            if (capi != null && clientTickId != 0)
            {
                capi.Event.UnregisterGameTickListener(clientTickId);
                clientTickId = 0;
            }

            lock (stateLock)
            {
                foreach (var tex in iconTextures.Values)
                {
                    tex?.Dispose();
                }
                iconTextures.Clear();
                clientStates.Clear();
            }

            base.Dispose();
        }

        /// <summary>
        /// Applies one server state message on the client and then prunes old entries; it does
        /// nothing until StartClientSide or StartServerSide has set the instance.
        /// </summary>
        public static void OnIconStateMessage(QuestGiverIconStateMessage message, ICoreClientAPI api)
        {
            if (message == null || instance == null || api == null) return;

            long now = api.InWorldEllapsedMilliseconds;
            lock (instance.stateLock)
            {
                // Zero means the entity has no icon, so its entry is dropped rather than stored.
                if (message.iconType == 0)
                {
                    instance.clientStates.Remove(message.entityId);
                }
                else
                {
                    instance.clientStates[message.entityId] = new IconState
                    {
                        EntityId = message.entityId,
                        IconType = (QuestGiverIconType)message.iconType,
                        Count = message.count,
                        LastUpdateMs = now
                    };
                }

                // Entries not refreshed within 10 s (five request intervals) are removed here, but
                // only when some message arrives; the renderer also skips them independently.
                var staleKeys = instance.clientStates
                    .Where(kvp => now - kvp.Value.LastUpdateMs > 10000)
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var key in staleKeys)
                {
                    instance.clientStates.Remove(key);
                }
            }
        }

        /// <summary>
        /// Answers a client's request with icon states for quest givers around that player,
        /// rate-limited per player.
        /// </summary>
        public static void OnIconRequest(IServerPlayer player, QuestGiverIconRequestMessage message, ICoreServerAPI api)
        {
            if (player?.Entity?.Pos == null || api == null) return;

            long currentTime = Environment.TickCount64;
            
            // A request arriving under 1000 ms after the last accepted one is dropped without
            // updating the stored time, so a client sending faster still gets one answer per
            // second.
            if (iconRequestCooldowns.TryGetValue(player.PlayerUID, out long lastRequest))
            {
                if (currentTime - lastRequest < IconRequestMinIntervalMs)
                {
                    return;
                }
            }

            iconRequestCooldowns[player.PlayerUID] = currentTime;

            EntityPos playerPos = player.Entity.Pos;
            // GetEntitiesAround searches a box, so the squared-distance check below trims corners
            // to a sphere of radius RenderRange.
            Entity[] nearbyEntities = api.World.GetEntitiesAround(playerPos.XYZ, RenderRange, RenderRange, 
                e => e is EntityAgent && e.HasBehavior<EntityBehaviorQuestGiver>());

            int iconsSent = 0;
            foreach (Entity entity in nearbyEntities)
            {
                if (entity == null || !entity.Alive)
                {
                    continue;
                }

                // Compared against 48 * 48 = 2304 to avoid a square root.
                float dist = playerPos.SquareDistanceTo(entity.Pos);
                if (dist > RenderRange * RenderRange)
                {
                    continue;
                }

                EntityBehaviorQuestGiver behavior = entity.GetBehavior<EntityBehaviorQuestGiver>();
                if (behavior == null)
                {
                    continue;
                }

                // The behaviour computes the icon for this specific player, so different players
                // can see different icons on the same NPC.
                var (iconType, count) = behavior.GetIconStateForPlayer(api, player);

                IServerNetworkChannel channel = api.Network.GetChannel(ChannelName);
                if (channel != null)
                {
                    channel.SendPacket(new QuestGiverIconStateMessage
                    {
                        entityId = entity.EntityId,
                        iconType = (int)iconType,
                        count = count
                    }, player);
                }

                // The counter increases even when the channel lookup fails, so at most 24 entities
                // are processed per request.
                iconsSent++;
                if (iconsSent >= MaxIcons)
                {
                    return;
                }
            }
        }

        private void OnClientTick(float dt)
        {
            if (capi == null || !IsEnabled()) return;

            IClientNetworkChannel channel = capi.Network.GetChannel(ChannelName);
            // The request carries no position; the server uses the player's own entity position.
            channel?.SendPacket(new QuestGiverIconRequestMessage { requestId = 1 });
        }

        /// <summary>
        /// Returns the cached texture for this type and count, or paints a new one on a 48x48
        /// surface and caches it.
        /// </summary>
        internal LoadedTexture GetOrCreateIconTexture(QuestGiverIconType iconType, int count)
        {
            if (iconTextures.TryGetValue((iconType, count), out var tex) && tex != null)
            {
                return tex;
            }

            double[] bgColor = GetIconColor(iconType);
            ImageSurface surface = new ImageSurface(Format.Argb32, IconSize, IconSize);
            using (Context ctx = new Context(surface))
            {
                double cx = IconSize / 2.0;
                double cy = IconSize / 2.0;
                // Radius 22 leaves a 2-pixel margin so the 2-pixel outline and the 1-pixel shadow
                // offset stay inside the surface.
                double radius = IconSize / 2.0 - 2;

                // Shadow, fill and outline are painted in this order so each layer covers the
                // previous one.
                ctx.Arc(cx + 1, cy + 1, radius, 0, 2 * Math.PI);
                ctx.SetSourceRGBA(0, 0, 0, 0.6);
                ctx.Fill();

                ctx.Arc(cx, cy, radius, 0, 2 * Math.PI);
                ctx.SetSourceRGBA(bgColor[0], bgColor[1], bgColor[2], 0.95);
                ctx.Fill();

                ctx.Arc(cx, cy, radius, 0, 2 * Math.PI);
                ctx.SetSourceRGBA(1, 1, 1, 0.85);
                ctx.LineWidth = 2;
                ctx.Stroke();

                DrawIconSymbol(ctx, iconType, cx, cy, IconSize);

                // A count of 0 or 1 shows no badge, so those counts differ only in their cache
                // key.
                if (count > 1)
                {
                    string countStr = count.ToString();
                    ctx.SetFontSize(14 * 1.2);
                    var extents = ctx.TextExtents(countStr);

                    // Places the number near the top-right corner: e.g. a text 10 wide and 12 high
                    // starts at x = 48 - 10 - 8 = 30 with baseline y = 18, and the dark disc
                    // behind it has radius 10/2 + 5 = 10.
                    double textX = IconSize - extents.Width - 8;
                    double textY = extents.Height + 6;

                    ctx.SetSourceRGBA(0, 0, 0, 0.7);
                    ctx.Arc(textX + extents.Width / 2, textY - extents.Height / 2, extents.Width / 2 + 5, 0, 2 * Math.PI);
                    ctx.Fill();

                    ctx.SetSourceRGBA(1, 1, 1, 1);
                    ctx.MoveTo(textX, textY);
                    ctx.ShowText(countStr);
                }
            }

            tex = new LoadedTexture(capi);
            // The surface is uploaded into the texture and can be disposed afterwards; tex is
            // passed by ref so the call can replace it.
            capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref tex);
            surface.Dispose();

            iconTextures[(iconType, count)] = tex;
            return tex;
        }

        private static double[] GetIconColor(QuestGiverIconType iconType)
        {
            switch (iconType)
            {
                case QuestGiverIconType.QuestAvailable:
                    return ColorUtil.Hex2Doubles("#F59E0B");
                case QuestGiverIconType.QuestActive:
                    return ColorUtil.Hex2Doubles("#60A5FA");
                case QuestGiverIconType.QuestReady:
                    return ColorUtil.Hex2Doubles("#22C55E");
                case QuestGiverIconType.ReputationReward:
                    return ColorUtil.Hex2Doubles("#A855F7");
                case QuestGiverIconType.RankReward:
                    return ColorUtil.Hex2Doubles("#D946EF");
                case QuestGiverIconType.ShopAvailable:
                    return ColorUtil.Hex2Doubles("#E8D8A5");
                case QuestGiverIconType.Locked:
                    return ColorUtil.Hex2Doubles("#EF4444");
                // Any type without a case, including none, gets the grey fallback.
                default:
                    return ColorUtil.Hex2Doubles("#9CA3AF");
            }
        }

        private static void DrawIconSymbol(Context ctx, QuestGiverIconType iconType, double cx, double cy, double size)
        {
            string iconKey = iconType switch
            {
                QuestGiverIconType.QuestAvailable => "vsquest:npc-exclamation",
                QuestGiverIconType.QuestActive => "vsquest:npc-arrow",
                QuestGiverIconType.QuestReady => "vsquest:npc-check",
                QuestGiverIconType.ReputationReward => "vsquest:npc-star",
                QuestGiverIconType.RankReward => "vsquest:npc-rank-star",
                QuestGiverIconType.ShopAvailable => "vsquest:npc-coin",
                QuestGiverIconType.Locked => "vsquest:npc-lock",
                _ => null
            };

            // Types without a mapped key keep only the coloured circle with no symbol.
            if (iconKey != null)
                CustomIconRegistry.TryDraw(iconKey, ctx, cx, cy, size,
                    new RGBA(1, 1, 1, 1));
        }

        private class NpcQuestIconRenderer : IRenderer
        {
            private readonly ICoreClientAPI capi;
            private readonly NpcQuestIconSystem system;

            public double RenderOrder => 1.0;
            public int RenderRange => NpcQuestIconSystem.RenderRange;

            public NpcQuestIconRenderer(ICoreClientAPI capi, NpcQuestIconSystem system)
            {
                this.capi = capi;
                this.system = system;
            }

            /// <summary>
            /// Skips entries that are expired, dead, out of range or behind the camera, then draws
            /// the rest.
            /// </summary>
            public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
            {
                if (capi?.World?.Player?.Entity?.Pos == null) return;
                if (stage != EnumRenderStage.Ortho) return;
                if (!NpcQuestIconSystem.IsEnabled()) return;

                EntityPlayer player = capi.World.Player.Entity;
                IRenderAPI rapi = capi.Render;
                long now = capi.InWorldEllapsedMilliseconds;

                // Only the copy happens under the lock, so network updates are not held up by
                // texture creation or drawing.
                lock (system.stateLock)
                {
                    system._iconStateBuffer.Clear();
                    system._iconStateBuffer.AddRange(system.clientStates.Values);
                }

                foreach (IconState state in system._iconStateBuffer)
                {
                    if (now - state.LastUpdateMs > 10000)
                    {
                        continue;
                    }

                    Entity entity = capi.World.GetEntityById(state.EntityId);
                    if (entity == null || !entity.Alive)
                    {
                        continue;
                    }

                    float dist = player.Pos.SquareDistanceTo(entity.Pos);
                    if (dist > RenderRange * RenderRange)
                    {
                        continue;
                    }

                    // Prefers the shape renderer's above-head point; otherwise it uses the
                    // selection box top, or 1.75 blocks if there is none.
                    EntityShapeRenderer eHeadRenderer = entity.Properties?.Client?.Renderer as EntityShapeRenderer;
                    Vec3d headPos;
                    if (eHeadRenderer != null)
                    {
                        headPos = eHeadRenderer.getAboveHeadPosition(player);
                    }
                    else
                    {
                        headPos = entity.Pos.XYZ.Add(0, entity.SelectionBox?.Y2 ?? 1.75, 0);
                    }

                    headPos.Y += NpcQuestIconSystem.IconVerticalWorldOffset;

                    Vec3d screenPos = MatrixToolsd.Project(
                        headPos,
                        rapi.PerspectiveProjectionMat,
                        rapi.PerspectiveViewMat,
                        rapi.FrameWidth,
                        rapi.FrameHeight
                    );

                    // A negative projected Z means the point is behind the camera, so nothing is
                    // drawn.
                    if (screenPos.Z < 0) continue;

                    LoadedTexture tex = system.GetOrCreateIconTexture(state.IconType, state.Count);
                    if (tex == null)
                    {
                        continue;
                    }

                    // Size shrinks with depth but stays within 0.5 to 1.2: Z = 5 gives 2.4,
                    // clamped to 1.2; Z = 20 gives 0.6; Z = 40 gives 0.3, raised to 0.5.
                    float scale = Math.Min(1.2f, Math.Max(0.5f, 12f / Math.Max(1, (float)screenPos.Z)));
                    float drawW = scale * tex.Width;
                    float drawH = scale * tex.Height;
                    float drawX = (float)screenPos.X - drawW / 2f;
                    // Subtracting from FrameHeight flips the projected Y into top-origin 2D
                    // coordinates; drawH plus scaled padding then lifts the icon so its bottom
                    // sits above the head point.
                    float drawY = rapi.FrameHeight - (float)screenPos.Y - drawH - scale * NpcQuestIconSystem.IconScreenPadding;

                    rapi.Render2DTexture(tex.TextureId, drawX, drawY, drawW, drawH, 20, null);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
