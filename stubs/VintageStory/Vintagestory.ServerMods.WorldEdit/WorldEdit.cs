// Stand-in of the game's type Vintagestory.ServerMods.WorldEdit.WorldEdit: the game's WorldEdit mod, here only its paste of a schematic file:
// /we import <name> <x> <y> <z> reads WorldEdit/<name>.json of the data folder and commits it with the import tool at that position.
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.ServerMods.WorldEdit
{
    public class WorldEdit : ModSystem
    {
        ICoreServerAPI sapi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("we")
                .WithDescription("WorldEdit")
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .BeginSubCommand("import")
                    .WithDescription("Paste a schematic of the WorldEdit folder with its lowest corner at a position")
                    .WithArgs(parsers.Word("schematic"), parsers.Int("x"), parsers.Int("y"), parsers.Int("z"))
                    .HandleWith(args => Import(args.Caller.Player, (string)args[0], new BlockPos((int)args[1], (int)args[2], (int)args[3])))
                .EndSubCommand();
        }

        /// <summary>Reads the schematic file and pastes it through the import tool of the player's workspace.</summary>
        TextCommandResult Import(IPlayer player, string name, BlockPos pos)
        {
            string file = Path.Combine(sapi.GetOrCreateDataPath("WorldEdit"), name + ".json");
            if (!File.Exists(file)) return TextCommandResult.Error("No schematic " + file);
            var schematic = JsonConvert.DeserializeObject<BlockSchematic>(File.ReadAllText(file));
            var tool = new ImportTool { ba = sapi.World.BlockAccessor, workspace = new WorldEditWorkspace { PlayerUID = player.PlayerUID, PreviewBlockData = schematic, PreviewPos = pos } };
            tool.Commit();
            return TextCommandResult.Success(schematic.Indices.Count + " blocks pasted");
        }
    }
}
