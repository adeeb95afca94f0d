/*
 * Adds a Harmony postfix to the server's /land list and free-land commands that swaps each claim's
 * volume in the reply for a localized chunk count. Apply must run first: it stores the server API
 * that the postfix reads, and it warns and patches nothing if the command class is missing. For
 * every claim the player owns whose chunk set can be computed, the postfix swaps its SizeXYZ
 * followed by optional whitespace and m or м with ³ or ². The lookbehind stops a size of 200 from
 * matching inside "1200 m³".
 */
using System.Linq;
using System.Text.RegularExpressions;
using LorroTra.Shared;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LorroTra.Server;

// Rewrites the claim sizes in the /land output as chunk counts.
public static class LandCommandPatch
{
    private static ICoreServerAPI sapi;
    private const string HarmonyId = "lorrotra.landcmd";

    public static void Apply(ICoreServerAPI api)
    {
        sapi = api;
        var landCmd = AccessTools.TypeByName("Vintagestory.Server.CmdLand");
        if (landCmd == null) { api.Logger.Warning("[lorrotra] CmdLand not found — /land keeps showing m³"); return; }

        var harmony = new Harmony(HarmonyId);
        var post = new HarmonyMethod(typeof(LandCommandPatch), nameof(Postfix));
        foreach (var name in new[] { "landList", "freeLand" })
        {
            var m = AccessTools.Method(landCmd, name);
            // A method that is not found is skipped, so the other can still be patched.
            if (m != null) harmony.Patch(m, postfix: post);
        }
    }

    public static void Unpatch() => new Harmony(HarmonyId).UnpatchAll(HarmonyId);

    public static void Postfix(IServerPlayer player, ref TextCommandResult __result)
    {
        if (sapi == null) return;
        string text = __result?.StatusMessage;
        if (text == null) return;

        int mapY = sapi.WorldManager.MapSizeY;
        foreach (var c in sapi.World.Claims.All.Where(c => c.OwnedByPlayerUid == player.PlayerUID))
        {
            if (!ChunkMath.TryGetChunks(c, mapY, out var chunks)) continue;
            string repl = Lang.GetL(player.LanguageCode, "lorrotra:size-chunks", chunks.Count);
            text = Regex.Replace(text, $@"(?<!\d){c.SizeXYZ}\s?[mм][³²]", repl);
        }
        __result.StatusMessage = text;
    }
}
