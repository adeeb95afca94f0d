using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Play a sound from a named preset.
    /// Args: preset (string), path (string, overrides preset), volume (float, overrides preset), range (float, overrides preset), dual (bool, overrides preset).
    /// </summary>
    public class PlayPresetSoundEffect : IAbilityEffect
    {
        public string Type => "PlayPresetSound";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var presetName = effect.GetArg<string>("preset", "");
            // A preset name is required even when "path" is given, because the path override is
            // read only after this check.
            if (string.IsNullOrWhiteSpace(presetName) || ctx?.Presets == null) return;

            var sound = ctx.Presets.GetSound(presetName);
            // An explicit path overrides the preset's path. If neither gives one, nothing plays.
            var path = effect.GetArg<string>("path", sound?.Path);
            if (string.IsNullOrWhiteSpace(path)) return;

            var position = ctx.Targets?.Position
                ?? ctx.Targets?.PrimaryTarget?.Pos?.XYZ
                ?? ctx.Source?.Pos?.XYZ;
            if (position == null) return;

            // Each explicit arg overrides its preset value. Without a preset, the defaults are
            // volume 1, range 32 and not dual.
            float volume = effect.GetArg<float>("volume", sound?.Volume ?? 1.0f);
            float range = effect.GetArg<float>("range", sound?.Range ?? 32f);
            bool dual = effect.GetArg<bool>("dual", sound?.Dual ?? false);

            var assetLoc = new AssetLocation(path);
            ctx.Sapi?.World?.PlaySoundAt(assetLoc, position.X, position.Y, position.Z,
                null, dual, range, volume);
        }
    }
}
