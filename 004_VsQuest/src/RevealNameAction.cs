/*
 * Marks one or more entities' nametags as revealed for the acting player. If the arguments form a
 * selector starting with "e[", the game's own entity selector parser resolves it, with the player
 * as the caller. Otherwise the quest giver named in the message is used. A selector that parses,
 * even one matching nothing, or one that fails to parse ends the action without falling back to
 * the quest giver.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Quest action that reveals an entity's nametag to the affected player.
    /// Target selectors may be provided in the args using the native entity selector syntax,
    /// for example: e[type=...].
    /// When no selector is provided, falls back to the current quest giver entity.
    /// </summary>
    public class RevealNameAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer? byPlayer, string[] args)
        {
            if (sapi == null || byPlayer == null) return;

            if (args != null && args.Length > 0)
            {
                // Args are rejoined with spaces because a selector containing spaces arrives
                // split, e.g. "e[type=wolf," and "range=10]" become "e[type=wolf, range=10]".
                string selectorArgs = string.Join(" ", args).Trim();
                // Arguments that do not start with "e[" (case-insensitive) are ignored, and the
                // quest giver path below runs instead.
                if (!string.IsNullOrWhiteSpace(selectorArgs) &&
                    selectorArgs.StartsWith("e[", System.StringComparison.OrdinalIgnoreCase))
                {
                    EntitiesArgParser parser = new EntitiesArgParser("selector", sapi, true);
                    TextCommandCallingArgs cargs = new TextCommandCallingArgs
                    {
                        Caller = new Caller { Player = byPlayer },
                        RawArgs = new CmdArgs(selectorArgs)
                    };

                    // PreProcess runs before TryProcess, the same order the command system uses
                    // for this parser.
                    parser.PreProcess(cargs);
                    if (parser.TryProcess(cargs) == EnumParseResult.Good)
                    {
                        if (parser.GetValue() is Entity[] entities)
                        {
                            for (int i = 0; i < entities.Length; i++)
                            {
                                // Entities without a nametag behavior are skipped silently.
                                entities[i]?.GetBehavior<EntityBehaviorNameTag>()?.SetNameRevealedFor(byPlayer.PlayerUID);
                            }
                        }
                        // Returning here means an empty match reveals nothing and does not fall
                        // back to the quest giver.
                        return;
                    }

                    QuestLog.Warning("quests/quest-events", "[brinevan] RevealNameAction: invalid selector '{0}'.", selectorArgs);
                    return;
                }
            }

            // The message is only needed for this fallback, so selector use works even without
            // one.
            if (message == null) return;

            Entity? entityById = sapi.World.GetEntityById(message.questGiverId);
            if (entityById == null) return;
            entityById.GetBehavior<EntityBehaviorNameTag>()?.SetNameRevealedFor(byPlayer.PlayerUID);
        }
    }
}
