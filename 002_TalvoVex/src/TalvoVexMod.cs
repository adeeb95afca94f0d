/*
 * Registers the loom block and its block entity, plus a second entity name for old saves, and
 * applies Harmony patches; Start runs on both sides, so the patches apply on client and server
 * alike.
 */
using TalvoVex.Tailoring;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace TalvoVex;

public class TalvoVexMod : ModSystem
{
    public const string ModId = "talvovex";
    private Harmony _harmony;

    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass($"{ModId}.BlockTailoringLoom", typeof(Blocks.BlockTailoringLoom));
        api.RegisterBlockEntityClass($"{ModId}.BETailoringLoom", typeof(BlockEntities.BETailoringLoom));
        //Existing worlds saved this loom under the old modid. Without this alias the game
        //cannot create its block entity.
        api.RegisterBlockEntityClass("cyterexcontraptions.BETailoringLoom", typeof(BlockEntities.BETailoringLoom));
        // A single Harmony instance keyed by ModId lets Dispose remove, through UnpatchAll, just
        // the patches made under that id.
        _harmony = new Harmony(ModId);
        TailoringModule.Patch(_harmony);
        MovedItemFix.Patch(_harmony);
    }

    public override void StartServerSide(ICoreServerAPI sapi) => ClothCommand.Register(sapi);

    public override void Dispose()
    {
        _harmony?.UnpatchAll(ModId);
        _harmony = null;
    }
}
