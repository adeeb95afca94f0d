using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Plays a sound on the player's client only.
    /// Arguments:
    /// - sound: sound asset (e.g. game:sounds/environment/rain)
    /// - volume: optional float (default 0.35)
    /// - pitch: optional float for fixed pitch; if a volume is given but no pitch, pitch is randomized in [0.75, 1.25]
    /// With only the sound argument, the sound plays at pitch 1 and volume 0.35.
    /// </summary>
    public class PlaySoundQuestAction : PlayerActionBase
    {
        protected override int MinArgs => 1;
        protected override string ActionName => "playsound";

        protected override void Execute(ICoreServerAPI api, IServerPlayer byPlayer, string[] args)
        {
            string soundPath = args[0];
            AssetLocation soundLocation = new AssetLocation(soundPath);

            if (args.Length < 2)
            {
                // With only the sound argument, the pitch is fixed at 1 rather than randomized.
                api.World.PlaySoundFor(soundLocation, byPlayer, 1f, 32f, 0.35f);
                return;
            }

            float volume = 0.35f;
            // Invariant culture means "0.5" parses on any server locale, while "0,5" fails.
            // TryParse writes 0 on failure, so the default has to be restored. Volume is not
            // clamped.
            if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
            {
                volume = 0.35f;
            }

            // A pitch that does not parse is treated like a missing one and randomized.
            if (args.Length >= 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
            {
                api.World.PlaySoundFor(soundLocation, byPlayer, pitch, 32f, volume);
            }
            else
            {
                // Random pitch in [0.75, 1.25]
                float randomPitch = (float)api.World.Rand.NextDouble() * 0.5f + 0.75f;
                // NextDouble is in [0, 1), so a draw of 0.5 gives 0.5 * 0.5 + 0.75 = 1.0.
                api.World.PlaySoundFor(soundLocation, byPlayer, randomPitch, 32f, volume);
            }
        }
    }
}
