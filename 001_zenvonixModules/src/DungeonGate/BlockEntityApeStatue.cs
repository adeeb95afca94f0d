/*
 * Makes a statue block, on the server only, test every five seconds whether a living player is
 * within eight blocks. If the random roll passes and a player is found, it plays one of three rage
 * sounds and then waits out a cooldown. The gold and silver skull variants roll more often and
 * have shorter cooldowns than the rest.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.DungeonGate
{
    public class BlockEntityApeStatue : BlockEntity
    {
        /// <summary>
        /// The same radius is used for the horizontal and the vertical search range.
        /// </summary>
        private const float CheckRadius = 8f;
        private const float SoundRange = 10f;

        private float chance = 0.025f;
        private long cooldownMs = 90000;
        /// <summary>
        /// This is the world time in milliseconds before which every check is skipped. It starts at
        /// 0, so the first check can fire at once.
        /// </summary>
        private long nextAllowedMs;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            var type = Block?.Variant?["type"];
            if (type == "apeskull-gold")
            {
                // With these values, a gold skull passes each five-second roll about 8.3% of the
                // time and then stays quiet for 35 seconds.
                chance = 0.083333336f;
                cooldownMs = 35000;
            }
            else if (type == "apeskull-silver")
            {
                chance = 0.04f;
                cooldownMs = 60000;
            }

            if (api.Side == EnumAppSide.Server)
                RegisterGameTickListener(OnCheck, 5000, api.World.Rand.Next(5000));
        }

        private void OnCheck(float dt)
        {
            long now = Api.World.ElapsedMilliseconds;
            if (now < nextAllowedMs) return;
            if (Api.World.Rand.NextDouble() >= chance) return;

            var center = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            var nearest = Api.World.GetNearestEntity(center, CheckRadius, CheckRadius,
                (Entity e) => e is EntityPlayer && e.Alive);

            if (nearest == null) return;

            // The cooldown starts only when a player was actually found, so a failed roll or an
            // empty area costs nothing.
            nextAllowedMs = now + cooldownMs;
            // Rand.Next(3) gives 0 to 2, so the sound names run from rage1 to rage3.
            var sound = new AssetLocation("melnevio", "sounds/block/apestatue/rage" + (1 + Api.World.Rand.Next(3)));
            Api.World.PlaySoundAt(sound, center.X, center.Y, center.Z, null, true, SoundRange, 1f);
        }
    }
}
