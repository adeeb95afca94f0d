/*
 * A healing altar block entity. It reads its radius, heal amount and particle color from block
 * attributes and builds a HealingAltarEffectStrategy keyed by its block position. On the server it
 * registers that strategy with the AltarEffectSystem, with no fuel storage. Initialize,
 * OnBlockPlaced and OnAltarInitialized each create the strategy when it is still null, and
 * placement always replaces it. Removal and unload unregister the altar by position, and the heal
 * amount is written to and read from tree attributes.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ArcanumLib.Particles;
using VsQuest;
using VsQuest.Altars.Effects;
using VsQuest.Altars.System;
using VsQuest.BlockEntities.Altars;
using VsQuest.Constants;

namespace MelneVio.BlockEntities.Altars
{
    public class BlockEntityAltarHealing : BlockEntityBaseAltar
    {
        public BlockEntityAltarHealing() : base() { }

        /// <summary>
        /// Initialize overwrites both defaults from block attributes. The default color is a soft
        /// green at alpha 200.
        /// </summary>
        private float _healAmount = 2f;
        private int _particleColor = ColorUtil.ColorFromRgba(120, 255, 160, 200);
        private IAltarEffectStrategy _strategy = null;

        public override void Initialize(ICoreAPI api)
        {
            _altarType = "healing";

            // A null Block or Attributes falls through to 8, and a missing key gives 8 through
            // AsFloat's default.
            _radius = Block?.Attributes?["radius"].AsFloat(8f) ?? 8f;
            _healAmount = Block?.Attributes?["healAmount"].AsFloat(2f) ?? 2f;

            // particleColor is a game-scope JSON array [r,g,b,a]
            JsonObject particleCol = Block?.Attributes?["particleColor"];
            // An array with fewer than three entries keeps the current color. A three-entry array
            // such as [255,0,0] gets alpha 200.
            if (particleCol != null && particleCol.Exists)
            {
                int[] rgba = particleCol.AsArray<int>(null, "game");
                if (rgba != null && rgba.Length >= 3)
                {
                    int aVal = rgba.Length >= 4 ? rgba[3] : 200;
                    _particleColor = ColorUtil.ColorFromRgba(rgba[0], rgba[1], rgba[2], aVal);
                }
            }
            // Create strategy if not deserialized (e.g., first placement)
              if (_strategy == null)
              {
                  // The id embeds the coordinates, so an altar at 10,64,-5 gets
                  // "vsquest-altar-heal-10-64--5" and each position has its own id.
                  _strategy = new HealingAltarEffectStrategy(
                      $"vsquest-altar-heal-{Pos.X}-{Pos.Y}-{Pos.Z}",
                      _healAmount
                  );
              }
              // Runs after the fields and strategy are set, so anything the base does during
              // initialization sees them.
              base.Initialize(api);
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            // Placement marks the altar active and rebuilds the strategy with the current heal
            // amount. MarkDirty flags the changed state for saving and syncing.
            _isActive = true;

            _strategy = new HealingAltarEffectStrategy(
                $"vsquest-altar-heal-{Pos.X}-{Pos.Y}-{Pos.Z}",
                _healAmount
            );

            MarkDirty();
        }

        protected override void OnAltarInitialized(ICoreServerAPI sapi)
        {
            // Re-create strategy if not deserialized
            if (_strategy == null)
            {
                _strategy = new HealingAltarEffectStrategy(
                    $"vsquest-altar-heal-{Pos.X}-{Pos.Y}-{Pos.Z}",
                    _healAmount
                );
            }

            var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
            // Registered without fuel, so the only on/off input passed is the current _isActive.
            system.Register(
                altarPos: Pos,
                strategy: _strategy,
                fuelStorage: null,
                radius: _radius,
                type: _altarType,
                isActive: _isActive
            );
        }

        /// <summary>
        /// Show healing altar status message.
        /// </summary>
        protected override void ShowStatus(IServerPlayer player)
        {
            var sapiLocal = Api as ICoreServerAPI;
            if (sapiLocal == null) return;

            // The status word is localized on its own and then passed as the third argument to the
            // status text.
            var isActiveTxt = _isActive ? "brinevan:altar-status-active" : "brinevan:altar-status-inactive";
            var isActiveStr = GetMessageForPlayer(player, isActiveTxt);
            var message = GetMessageForPlayer(player, "brinevan:altar-healing-status", _radius, _healAmount, isActiveStr);
            
            sapiLocal.SendMessage(player, GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }

        private string GetMessageForPlayer(IServerPlayer player, string key, params object[] args)
        {
            string message = null;
            // Language order is the player's code, then the current locale, then "en".
            var lang = player?.LanguageCode ?? Lang.CurrentLocale ?? "en";
            
            try
            {
                message = LocalizationUtils.GetL(lang, key, args);
            }
            catch (Exception ex)
            {
                // A lookup exception is logged and swallowed, which leaves message null so the
                // fallback below applies.
                QuestLog.Swallow(ex, "encounter/combat", "[BlockEntityAltarHealing]");
            }
            
            // Fallback if lang entry is missing
            return message ?? $"Healing altar: radius {_radius:F1} blocks, heal {_healAmount:F1} HP";
        }

        protected override void SpawnAltarParticles(ICoreServerAPI sapi)
        {
            // Radius 8 gives a half-width of 0.16 around the block centre. The 0.8 cap is reached
            // at radius 40.
            var radiusFactor = Math.Min(_radius * 0.02f, 0.8f);

            var particles = new ParticleEffectBuilder()
                .Count(3, 8)
                .Color(_particleColor)
                .Position(new Vec3d(
                    Pos.X + 0.5 - radiusFactor, Pos.Y + 1.2, Pos.Z + 0.5 - radiusFactor),
                    new Vec3d(Pos.X + 0.5 + radiusFactor, Pos.Y + 2.0, Pos.Z + 0.5 + radiusFactor))
                .Velocity(new Vec3f(-0.04f, 0.10f, -0.04f), new Vec3f(0.04f, 0.25f, 0.04f))
                .Life(1.5f)
                .Gravity(0f)
                .Size(0.10f, 0.22f)
                .Quad()
                .Build();
            particles.SelfPropelled = true;

            sapi.World.SpawnParticles(particles);
        }

        /// <summary>
        /// Healing needs no per-tick work here.
        /// </summary>
        protected override void OnAltarTick(ICoreServerAPI sapi) { }

        protected override void OnAltarRemoved(ICoreServerAPI sapi)
        {
            var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
            // The null-conditional skips unregistering when the system is not loaded.
            system?.Unregister(Pos);
            QuestLog.Debug("encounter/challenges", "[MelneVio] Healing altar removed at {0}", Pos);
        }

        protected override void OnAltarUnloaded(ICoreServerAPI sapi)
        {
            var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
            system?.Unregister(Pos);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("healAmount", _healAmount);
        }

        public override void FromTreeAttributes(
            ITreeAttribute tree,
            IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A missing key keeps the value already held.
            _healAmount = tree.GetFloat("healAmount", _healAmount);
        }
    }
}
