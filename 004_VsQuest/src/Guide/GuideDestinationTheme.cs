/*
 * Maps a guide point id to the fog and particle colours for its destination. Null becomes empty
 * and ids compare case-insensitively, so "Spawn" matches "spawn". Any unlisted id, including null,
 * gets the default colours.
 */
using ArcanumLib.Particles;
using Vintagestory.API.MathTools;

namespace VsQuest.Guide
{
    public static class GuideDestinationTheme
    {
        public static int GetFogColor(string pointId)
        {
            switch ((pointId ?? "").ToLowerInvariant())
            {
                // ColorUtil.ToRgba takes alpha first, so every fog colour here is fully opaque.
                case "spawn": return ColorUtil.ToRgba(255, 220, 20, 20);
                case "ossuary": return ColorUtil.ToRgba(255, 240, 240, 240);
                case "duat-gates": return ColorUtil.ToRgba(255, 255, 140, 20);
                case "void-trials": return ColorUtil.ToRgba(255, 160, 20, 220);
                default: return ColorUtil.ToRgba(255, 120, 50, 200);
            }
        }

        public static int GetParticleColor(string pointId)
        {
            switch ((pointId ?? "").ToLowerInvariant())
            {
                case "spawn": return ParticleUtils.Colors.Blood;
                case "ossuary": return ParticleUtils.Colors.BoneWhite;
                case "duat-gates": return ParticleUtils.Colors.MechaOrange;
                case "void-trials": return ParticleUtils.Colors.Arcane;
                // The default shares Arcane with void-trials, so unknown ids get void-trials
                // particles but a different fog.
                default: return ParticleUtils.Colors.Arcane;
            }
        }
    }
}
