/*
 * Plays one-off animations on a cosmetic pet. A queued PendingAnimation starts at once; otherwise,
 * once a second, a chance set by the owner's happiness may pick a random rare animation.
 * StartExecute consumes the pending name, stops pathing, starts the animation and sets an end time
 * from its frame count. FinishExecute stops that animation. While socializing, the pet faces its
 * companion on every tick.
 */
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Server;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Pets.Entity
{
    // Occasional special animation for pets that have PetDefinition.RareAnimations
    // defined, rolled from the owner's happiness with the pet. A queued
    // PendingAnimation always plays first. While socializing, the pet keeps
    // facing its companion.
    public class AiTaskPetRareIdle : AiTaskBase
    {
        private long nextCheckMs;
        private long playUntilMs;
        private string playingAnim = "";

        public AiTaskPetRareIdle(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
            : base(entity, taskConfig, aiConfig)
        {
        }

        public override bool ShouldExecute()
        {
            var pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
            if (pet == null || pet.IsResting) return false;

            // always honour a queued animation ahead of ambient idles
            if (!string.IsNullOrEmpty(pet.PendingAnimation)) return true;

            long now = entity.World.ElapsedMilliseconds;
            if (now < nextCheckMs) return false;
            // Rolls at most once per second; the pending check above bypasses this throttle.
            nextCheckMs = now + 1000;

            var def = pet.Def;
            if (def?.RareAnimations == null || def.RareAnimations.Length == 0) return false;

            var owner = pet.OwnerPlayer;
            if (owner == null) return false;

            // per-minute chance from happiness, rolled once per second
            var pets = PetService.Current;
            var cfg = ZenvoNix.Config.Pets;
            // Without a running PetService, the configured starting happiness is used.
            float happiness = pets?.GetHappiness(owner.PlayerUID, pet.SpeciesId) ?? cfg.StartHappiness;
            double perMinute = PetHappiness.RareIdleChancePerMinute(
                happiness, cfg.RareIdleBaseChancePerMinute, cfg.RareIdleHappyMultiplier);
            // Converts the per-minute chance to one roll per second: 0.6 per minute gives 0.01 per
            // roll.
            double perSecond = perMinute / 60.0;

            return entity.World.Rand.NextDouble() < perSecond;
        }

        public override void StartExecute()
        {
            base.StartExecute();

            var pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
            string anim = pet?.PendingAnimation ?? "";
            // Clearing the pending name makes it play once and keeps ShouldExecute from restarting
            // it immediately.
            if (pet != null) pet.PendingAnimation = null;

            var def = pet?.Def;
            bool hasRare = def?.RareAnimations != null && def.RareAnimations.Length > 0;
            // With no pending and no rare animation, anim stays empty: nothing starts, and the
            // task lasts the 2000 ms default.
            if (string.IsNullOrEmpty(anim) && hasRare)
                anim = def.RareAnimations[entity.World.Rand.Next(def.RareAnimations.Length)];
            playingAnim = anim;

            playUntilMs = entity.World.ElapsedMilliseconds + AnimDurationMs(anim);

            // stop wherever, play, then face the companion
            pathTraverser?.Stop();
            if (!string.IsNullOrEmpty(anim)) entity.AnimManager?.StartAnimation(anim);
            FaceSocialTarget(pet);
        }

        public override bool ContinueExecute(float dt)
        {
            FaceSocialTarget(entity.GetBehavior<EntityBehaviorCosmeticPet>());
            return entity.World.ElapsedMilliseconds < playUntilMs;
        }

        private long AnimDurationMs(string anim)
        {
            var animations = entity.Properties?.Client?.LoadedShapeForEntity?.Animations;
            if (string.IsNullOrEmpty(anim) || animations == null) return 2000;
            foreach (var a in animations)
                if (a.Code == anim && a.QuantityFrames > 0)
                    return System.Math.Clamp(a.QuantityFrames * 1000L / 30L, 500, 8000);
            return 2000;
        }

        private void FaceSocialTarget(EntityBehaviorCosmeticPet pet)
        {
            if (pet == null || !pet.IsSocializing) return;
            var other = entity.World.GetEntityById(pet.SocialTargetId);
            if (other == null) return;
            float yaw = (float)System.Math.Atan2(other.Pos.X - entity.Pos.X, other.Pos.Z - entity.Pos.Z);
            entity.Pos.SetYaw(yaw);
        }

        public override void FinishExecute(bool cancelled)
        {
            base.FinishExecute(cancelled);
            // Stops only the animation this run started, whether it was finished or cancelled.
            if (!string.IsNullOrEmpty(playingAnim)) entity.AnimManager?.StopAnimation(playingAnim);
            playingAnim = "";
        }
    }
}
