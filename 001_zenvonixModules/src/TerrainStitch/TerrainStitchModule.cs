/*
 * Runs only on the server: it creates a TerrainStitchEngine, hooks it to schematic paste events
 * and registers the /tms chat command that drives it. Initialize first builds the engine, then
 * calls SchematicPasteTracker.Apply with the Harmony instance, subscribes the engine to
 * PasteCompleted, and finally registers the command. Dispose cancels any paste job, clears the
 * tracker and drops the engine. The command handler reads the static Engine on every call, so
 * after Dispose it reports that the stitcher is not running.
 */
using zenvonix.Core;
using Vintagestory.API.Common.Entities;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TerrainStitch
{
    /// <summary>
    /// Server-side terrain stitcher. After a schematic has been pasted, run:
    ///     /tms &lt;action&gt; [width] [inner]
    /// to blend the structure into the surroundings instead of leaving it
    /// sitting on a hard cut.
    /// </summary>
    public class TerrainStitchModule : IModule
    {
        public string Name => "TerrainStitch";

        /// <summary>
        /// Null before a server-side Initialize and after Dispose. The command handler checks for
        /// that.
        /// </summary>
        public static TerrainStitchEngine Engine { get; private set; }

        private ICoreServerAPI sapi;

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            // On the client, Initialize returns here and Engine stays null.
            if (!(api.Side == EnumAppSide.Server)) return;
            sapi = (ICoreServerAPI)api;

            Engine = new TerrainStitchEngine(sapi);

            SchematicPasteTracker.Apply(harmony, sapi);
            // The engine must exist before this subscription, because the handler is one of its
            // methods.
            SchematicPasteTracker.PasteCompleted += Engine.OnPasteCompleted;

            RegisterCommand();
        }

        public void Dispose(Harmony harmony)
        {
            Engine?.CancelPasteJob();
            SchematicPasteTracker.Clear();
            Engine = null;
            sapi = null;
        }

        private void RegisterCommand()
        {
            sapi.ChatCommands.Create("tms")
                .WithDescription("Terrain stitcher: blend the last pasted schematic into the surrounding terrain")
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .WithArgs(
                    sapi.ChatCommands.Parsers.Word("action", new string[] { "paste", "preview", "auto", "undo", "redo" }),
                    sapi.ChatCommands.Parsers.OptionalInt("width", ItemTerrainStitcher.DefaultWidth),
                    sapi.ChatCommands.Parsers.OptionalInt("inner", ItemTerrainStitcher.DefaultInner))
                .HandleWith(args =>
                {
                    if (args.Caller.Player is not IServerPlayer player)
                        return TextCommandResult.Error("Player only", "");

                    // Copied to a local, so the null check and the later calls use the same
                    // instance.
                    var engine = Engine;
                    if (engine == null)
                        return TextCommandResult.Error("Terrain stitcher is not running", "");

                    // A missing or non-integer argument falls back to the item's default width or
                    // inner value.
                    int width = (args[1] is int w) ? w : ItemTerrainStitcher.DefaultWidth;
                    int inner = (args[2] is int i) ? i : ItemTerrainStitcher.DefaultInner;

                    switch (args[0] as string)
                    {
                        case "undo":
                            engine.SafeRun(player, () => engine.Undo(player));
                            break;
                        case "redo":
                            engine.SafeRun(player, () => engine.Redo(player));
                            break;
                        case "preview":
                            engine.SafeRun(player, () => engine.ShowPreview(player, width, inner));
                            break;
                        case "auto":
                            engine.SafeRun(player, () => engine.ToggleAuto(player, width, inner));
                            break;
                        // "paste" lands here, along with any action word not matched above.
                        default:
                            engine.SafeRun(player, () => engine.StitchPaste(player, width, inner));
                            break;
                    }

                    // Success is returned once the action has been passed to SafeRun, whatever the
                    // action itself does.
                    return TextCommandResult.Success();
                });
        }
    }
}
