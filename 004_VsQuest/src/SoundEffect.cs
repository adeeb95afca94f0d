/*
 * Plays a configured sound asset to players within range, at the targets' position, else the
 * primary target, else the source.
 */
using System;
using Vintagestory.API.Common;

namespace VsQuest
{
    public class SoundEffect : IAbilityEffect
    {
        public string Type => "Sound";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            string path = effect.GetArg<string>("path", "");

            if (string.IsNullOrWhiteSpace(path)) return;

            var position = ctx.Targets?.Position;
            if (position == null)
            {
                // If neither fallback yields a position, the check below ends the effect without
                // sound.
                position = ctx.Targets?.PrimaryTarget?.Pos?.XYZ ?? ctx.Source?.Pos?.XYZ;
            }

            if (position == null) return;

            float range = effect.GetArg<float>("range", 32f);
            float volume = effect.GetArg<float>("volume", 1f);
            bool dual = effect.GetArg<bool>("dual", false);

            var location = new AssetLocation(path);

            // Play to all players in range
            ctx.Sapi?.World?.PlaySoundAt(location, position.X, position.Y, position.Z, null, dual, range, volume);
        }
    }
}
