/*
 * Loads player animations from the JSON assets under config/playeranimations, adds them to each
 * player's shape when it is tesselated and to the client's meta-code lookup, and syncs start/stop
 * commands between clients. A local client applies a command at once and sends a packet. The
 * server filters the packet down to known meta codes and writes it into a watched tree attribute
 * with a rising sequence number. Each client's behavior listens to that attribute and applies new
 * commands, skipping its own player unless the "self" flag is set.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Shape of each JSON asset: a list of definitions, read through Assets.GetMany.
    /// </summary>
    public class PlayerAnimationFile
    {
        public List<PlayerAnimationDef> animations { get; set; } = new List<PlayerAnimationDef>();
    }

    /// <summary>
    /// Pairs a meta with its keyframe data; AssetsLoaded overwrites animation.Code with
    /// meta.Animation, so that field is what links the two.
    /// </summary>
    public class PlayerAnimationDef
    {
        public AnimationMetaData meta { get; set; }

        public Animation animation { get; set; }
    }

    /// <summary>
    /// Start carries a single meta code; Stop carries a comma-joined list of codes.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlayerAnimationPacket
    {
        public string Start = "";
        public string Stop = "";
    }

    public class PlayerAnimationSystem : ModSystem
    {
        /// <summary>
        /// Keyed by meta.Code, case-insensitive, and rebuilt in AssetsLoaded; it decides which
        /// codes the server accepts and which start codes Apply will play.
        /// </summary>
        private readonly Dictionary<string, AnimationMetaData> metas = new Dictionary<string, AnimationMetaData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyframe animations with one entry per animation code; the array is replaced as a whole,
        /// never changed in place.
        /// </summary>
        private Animation[] animations = Array.Empty<Animation>();
        /// <summary>
        /// Set only on the client, so on the server the send in PlayLocal is skipped.
        /// </summary>
        private IClientNetworkChannel clientChannel;
        private ICoreAPI api;

        public IReadOnlyDictionary<string, AnimationMetaData> Metas => metas;
        public Animation[] Animations => animations;

        /// <summary>
        /// The tree holds "start", "stop", "self" and "seq".
        /// </summary>
        public const string SyncAttribute = "brinevan:playeranim";
        private const string ChannelName = "brinevan-playeranim";

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.RegisterEntityBehaviorClass(EntityBehaviorPlayerAnimations.BehaviorCode, typeof(EntityBehaviorPlayerAnimations));
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            metas.Clear();
            List<Animation> keep = new List<Animation>();
            foreach (KeyValuePair<AssetLocation, PlayerAnimationFile> entry in api.Assets.GetMany<PlayerAnimationFile>(api.Logger, "config/playeranimations"))
            {
                foreach (PlayerAnimationDef def in entry.Value?.animations ?? new List<PlayerAnimationDef>())
                {
                    // Entries without a meta, an animation or a meta code are skipped with a
                    // warning.
                    if (def?.meta == null || def.animation == null || string.IsNullOrWhiteSpace(def.meta.Code))
                    {
                        api.Logger.Warning("[PlayerAnimations] {0}: entry without meta.code or animation, skipped", entry.Key);
                        continue;
                    }
                    // The CRC is recomputed because the code was just replaced.
                    def.animation.Code = def.meta.Animation;
                    def.animation.CodeCrc32 = AnimationMetaData.GetCrc32(def.animation.Code);
                    if (metas.ContainsKey(def.meta.Code)) api.Logger.Warning("[PlayerAnimations] {0}: animation '{1}' defined twice, the later one wins", entry.Key, def.meta.Code);
                    metas[def.meta.Code] = def.meta.Init();
                    // If two metas name the same animation code, only the later keyframe data is
                    // kept and both metas point to it.
                    keep.RemoveAll(a => string.Equals(a.Code, def.animation.Code, StringComparison.OrdinalIgnoreCase));
                    keep.Add(def.animation);
                }
            }
            // Published only after all assets are read.
            animations = keep.ToArray();
            if (metas.Count > 0) api.Logger.Notification("[PlayerAnimations] loaded {0} player animations", metas.Count);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlayerAnimationPacket>()
                .SetMessageHandler<PlayerAnimationPacket>(OnClientPacket);
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            clientChannel = capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlayerAnimationPacket>();
        }

        private void OnClientPacket(IServerPlayer fromPlayer, PlayerAnimationPacket packet)
        {
            if (fromPlayer?.Entity == null || packet == null) return;
            // The start code is kept only if it is a known meta code. For stop, "a,zz,b" with only
            // a and b known becomes "a,b".
            string start = Known(packet.Start) ? packet.Start : "";
            string stop = string.Join(",", (packet.Stop ?? "").Split(',').Where(Known));
            // includeSelf is false because the sender already applied the command locally in
            // PlayLocal.
            PlayerAnimationSystem.SetServer(fromPlayer.Entity, start, stop, includeSelf: false);
        }

        private bool Known(string code) => !string.IsNullOrWhiteSpace(code) && metas.ContainsKey(code);

        /// <summary>Lato server, su un EntityPlayer.</summary>
        public static void SetServer(EntityPlayer player, string start, string stop, bool includeSelf = true)
        {
            // Server side only: it only writes watched attributes, and clients react through
            // OnCommand.
            if (player?.WatchedAttributes == null) return;
            ITreeAttribute t = player.WatchedAttributes.GetOrAddTreeAttribute(SyncAttribute);
            t.SetString("start", start ?? "");
            t.SetString("stop", stop ?? "");
            t.SetBool("self", includeSelf);
            // Bumping seq makes a repeated identical command still count as new. A missing seq
            // reads as 0, so the first command gets 1.
            t.SetInt("seq", t.GetInt("seq") + 1);
            player.WatchedAttributes.MarkPathDirty(SyncAttribute);
        }

        /// <summary>Lato client, sul giocatore locale - applica subito e spedisce al server.</summary>
        public void PlayLocal(string start, params string[] stop)
        {
            // On the server, api is not an ICoreClientAPI, so the method returns without doing
            // anything.
            EntityPlayer player = (api as ICoreClientAPI)?.World?.Player?.Entity;
            if (player == null) return;
            // The command is applied before sending, so the local player sees it without waiting
            // for the server.
            Apply(player, start, stop);
            clientChannel?.SendPacket(new PlayerAnimationPacket { Start = start ?? "", Stop = string.Join(",", stop ?? Array.Empty<string>()) });
        }

        internal void Apply(EntityPlayer player, string start, IEnumerable<string> stop)
        {
            IAnimationManager mgr = player?.AnimManager;
            if (mgr == null) return;
            // Stop codes go to the manager unchecked against metas; blank entries left by
            // splitting on commas are skipped.
            foreach (string code in stop ?? Array.Empty<string>()) if (!string.IsNullOrWhiteSpace(code)) mgr.StopAnimation(code);
            AnimationMetaData meta;
            if (!string.IsNullOrWhiteSpace(start) && metas.TryGetValue(start, out meta))
            {
                // stop prima di start (e' incondizionato), cosi' l'animazione riparte da capo.
                mgr.StopAnimation(start);
                // Passes a clone instead of the meta object held in the dictionary.
                mgr.StartAnimation(meta.Clone());
            }
        }
    }

    public class EntityBehaviorPlayerAnimations : EntityBehavior
    {
        public const string BehaviorCode = "cyterexplayeranimations";
        private PlayerAnimationSystem system;
        /// <summary>
        /// Remembers the last applied seq, so a resync with an unchanged value does nothing.
        /// </summary>
        private int lastSeq = -1;

        public EntityBehaviorPlayerAnimations(Entity entity) : base(entity) { }

        public override string PropertyName() => BehaviorCode;

        public override void Initialize(EntityProperties properties, Vintagestory.API.Datastructures.JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            system = entity.Api.ModLoader.GetModSystem<PlayerAnimationSystem>(true);
            if (entity.Api.Side == EnumAppSide.Client && system != null)
            {
                Dictionary<string, AnimationMetaData> metaDict = properties.Client?.AnimationsByMetaCode;
                // Adds our metas to the entity type's lookup without replacing codes the type
                // already defines.
                if (metaDict != null) foreach (var kv in system.Metas) if (!metaDict.ContainsKey(kv.Key)) metaDict[kv.Key] = kv.Value;
                // Seeds lastSeq with the current seq, so a command already stored when the entity
                // loads is not replayed. With no tree yet, -1 lets the first seq, 1, through.
                lastSeq = entity.WatchedAttributes.GetTreeAttribute(PlayerAnimationSystem.SyncAttribute)?.GetInt("seq", 0) ?? -1;
                entity.WatchedAttributes.RegisterModifiedListener(PlayerAnimationSystem.SyncAttribute, OnCommand);
            }
        }

        private void OnCommand()
        {
            if (!(entity is EntityPlayer player) || system == null) return;
            ITreeAttribute t = entity.WatchedAttributes.GetTreeAttribute(PlayerAnimationSystem.SyncAttribute);
            if (t == null) return;
            int seq = t.GetInt("seq", 0);
            // The listener can also fire on a resync with the same seq; those calls are ignored.
            if (seq == lastSeq) return;
            lastSeq = seq;
            // Without the self flag, the local player's own commands are skipped, since PlayLocal
            // already applied them.
            if (!t.GetBool("self", false) && entity.Api is ICoreClientAPI capi && capi.World?.Player?.Entity?.EntityId == entity.EntityId) return;
            system.Apply(player, t.GetString("start"), (t.GetString("stop") ?? "").Split(','));
        }

        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            base.OnTesselation(ref entityShape, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements);
            if (!(entity.Api.Side == EnumAppSide.Client && entityShape != null) || system == null) return;
            Animation[] ours = system.Animations;
            if (ours.Length == 0) return;
            // Codes the shape already has win over ours, compared case-insensitively.
            HashSet<string> existing = new HashSet<string>((entityShape.Animations ?? Array.Empty<Animation>()).Select(a => a?.Code).Where(c => c != null), StringComparer.OrdinalIgnoreCase);
            Animation[] missing = ours.Where(a => !existing.Contains(a.Code)).ToArray();
            if (missing.Length == 0) return;
            // Clones the shape before changing it, unless it is already a clone, so the incoming
            // shape object is left unchanged.
            if (!shapeIsCloned) { entityShape = entityShape.Clone(); shapeIsCloned = true; }
            // Added animations take the version of the shape's first animation, or 1 if the shape
            // has none.
            int version = entityShape.Animations?.FirstOrDefault()?.Version ?? 1;
            HashSet<string> elementNames = new HashSet<string>(StringComparer.Ordinal);
            CollectElementNames(entityShape.Elements, elementNames);
            IEnumerable<Animation> missingClones = missing.Select(a =>
            {
                // Each animation is cloned so that trimming elements for this shape leaves
                // system.Animations untouched.
                Animation clone = a.Clone();
                clone.Version = version;
                // Cleared so no frame table from the source animation is carried onto the clone.
                clone.PrevNextKeyFrameByFrame = null;
                // Drop keyframe elements that the entity's own shape doesn't define (matched by name).
                foreach (AnimationKeyFrame kf in clone.KeyFrames ?? Array.Empty<AnimationKeyFrame>())
                    if (kf.Elements != null) foreach (string n in kf.Elements.Keys.Where(n => !elementNames.Contains(n)).ToList()) kf.Elements.Remove(n);
                return clone;
            });
            // The lazy Select runs here, once, when ToArray builds the new array.
            entityShape.Animations = (entityShape.Animations ?? Array.Empty<Animation>()).Concat(missingClones).ToArray();
        }

        private static void CollectElementNames(ShapeElement[] elements, HashSet<string> into)
        {
            if (elements == null) return;
            foreach (ShapeElement e in elements)
            {
                // A nameless element is skipped together with its whole subtree, because the
                // recursion below is not reached.
                if (e?.Name == null) continue;
                into.Add(e.Name);
                CollectElementNames(e.Children, into);
            }
        }
    }
}
