/*
 * Harmony patch that vertically centres text on gondola plaques. Transpile swaps the single
 * seven-argument GenTextTexture call in the writing-surface tesselation for Generate, which gets
 * the same arguments plus the surface behaviour. For plaque surfaces only, Generate sets the
 * background's vertical padding from CenteredPadding and then makes the original call.
 */
using Vintagestory.API.Common;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;

namespace GondolaCableCar;

internal static class GondolaPlaqueTextLayout
{
    internal static void Install(Harmony harmony) => harmony.Patch(
        AccessTools.Method(typeof(EntityBehaviorWritingSurface), "OnTesselation"),
        transpiler: new HarmonyMethod(typeof(GondolaPlaqueTextLayout), nameof(Transpile)));

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.operand is MethodInfo method
                && method.DeclaringType == typeof(TextTextureUtil)
                && method.Name == nameof(TextTextureUtil.GenTextTexture)
                && method.GetParameters().Length == 7)
            {
                // The texture util and seven arguments are already on the stack, so pushing this
                // adds the owner as Generate's last parameter. Labels and blocks move here so that
                // jumps into the old call still land on it.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                {
                    labels = [.. instruction.labels],
                    blocks = [.. instruction.blocks]
                };
                yield return new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(typeof(GondolaPlaqueTextLayout), nameof(Generate)));
                replaced++;
            }
            else yield return instruction;
        }
        // This runs once Harmony has enumerated every instruction, so zero or several matching
        // calls fail the install.
        if (replaced != 1) throw new InvalidOperationException(
            "Unexpected writing-surface texture generation path.");
    }

    private static LoadedTexture Generate(
        TextTextureUtil textures, string text, CairoFont font, int width, int height,
        TextBackground background, EnumTextOrientation orientation, bool demulAlpha,
        EntityBehaviorWritingSurface owner)
    {
        if (owner is EntityBehaviorGondolaPlaqueWriting)
            background.VerPadding = CenteredPadding(font, text, width, height, EnumLinebreakBehavior.AfterCharacter);
        return textures.GenTextTexture(text, font, width, height, background, orientation, demulAlpha);
    }

    internal static int CenteredPadding(
        CairoFont font, string text, int width, int height,
        EnumLinebreakBehavior linebreak = EnumLinebreakBehavior.AfterCharacter)
    {
        var lines = new TextDrawUtil().Lineize(
            font, text, width, linebreak, false);
        var topInk = double.PositiveInfinity;
        var bottomInk = double.NegativeInfinity;
        var ascent = font.GetFontExtents().Ascent;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text)) continue;
            var extents = font.GetTextExtents(line.Text);
            // The baseline is the line top plus the font ascent, truncated, and YBearing offsets
            // the ink from it. These track the highest and lowest ink over all non-blank lines.
            var baseline = (int)(line.Bounds.Y + ascent);
            topInk = Math.Min(topInk, baseline + extents.YBearing);
            bottomInk = Math.Max(bottomInk, baseline + extents.YBearing + extents.Height);
        }
        if (!double.IsFinite(topInk) || !double.IsFinite(bottomInk)) return 0;
        // Padding p moves the ink to topInk+p..bottomInk+p, and equal gaps need p = (height -
        // topInk - bottomInk)/2. For example, height 100 with ink 10..30 gives 30, which puts the
        // ink at 40..60. Blank text returns 0.
        return (int)Math.Round((height - topInk - bottomInk) / 2d);
    }
}
