/*
 * Server chat command handlers for player titles: listing every registered title, unlocking one,
 * equipping one, and re-running the automatic playtime title choice. Each handler looks up
 * TitleSystem on every call and returns an error result if it is not loaded. The unlock and equip
 * handlers read the title id from parser 0 and an optional player name from parser 1. They check
 * that the title exists before resolving the target player. Equipping unlocks a locked title
 * first, so an admin can equip a title the player has not earned.
 */
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.Titles;

namespace VsQuest
{
    public class TitleCommandHandler
    {
        private readonly ICoreServerAPI sapi;

        public TitleCommandHandler(ICoreServerAPI sapi) => this.sapi = sapi;

        /// <summary>
        /// The system is fetched on every call instead of being cached, and each handler checks the
        /// result for null itself.
        /// </summary>
        private TitleSystem GetTitleSystem()
            => sapi.ModLoader.GetModSystem<TitleSystem>(true);

        /// <summary>
        /// The caller's player is passed along with the name to the shared resolver; the handlers
        /// treat a null result as "player not found".
        /// </summary>
        private IServerPlayer? ResolveTarget(TextCommandCallingArgs args, string? playerName)
            => QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName!, args.Caller.Player);

        public TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            var system = GetTitleSystem();
            if (system == null) return TextCommandResult.Error("TitleSystem not loaded.");

            var sb = new StringBuilder();
            sb.AppendLine($"Registered titles ({system.Registry.Count}):");
            // Titles are sorted by SortOrder, and titles with the same SortOrder are sorted by Id.
            // For example, two titles with SortOrder 0 appear alphabetically by Id.
            foreach (var def in system.Registry.Values.OrderBy(d => d.SortOrder).ThenBy(d => d.Id))
            {
                // A missing UnlockSource is printed as empty text at the end of the line.
                sb.AppendLine($"  {def.Id} — {system.GetTitleText(def.Id)} [{def.Category}] {def.UnlockSource ?? ""}");
            }
            // TrimEnd removes the newline that the last AppendLine leaves behind.
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        public TextCommandResult HandleUnlock(TextCommandCallingArgs args)
        {
            string? id         = args.Parsers[0].GetValue() as string;
            string? playerName = args.Parsers[1].GetValue() as string;

            if (string.IsNullOrWhiteSpace(id)) return TextCommandResult.Error("Usage: /avq title unlock <id> [playerName]");
            var system = GetTitleSystem();
            if (system == null) return TextCommandResult.Error("TitleSystem not loaded.");
            // The title is checked before the player is resolved, so an unknown id is reported
            // even when the player name is also wrong.
            if (system.GetTitle(id!) == null) return TextCommandResult.Error($"Title '{id}' not found. Use /avq title list to see available IDs.");

            var target = ResolveTarget(args, playerName);
            if (target == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // A title that is already unlocked is reported as a success, and UnlockTitle is not
            // called a second time.
            if (system.IsUnlocked(target, id!))
                return TextCommandResult.Success($"Title '{id}' is already unlocked for {target.PlayerName}.");

            system.UnlockTitle(target, id!);
            return TextCommandResult.Success($"Title '{id}' ({system.GetTitleText(id!)}) unlocked for {target.PlayerName}.");
        }

        public TextCommandResult HandleEquip(TextCommandCallingArgs args)
        {
            string? id         = args.Parsers[0].GetValue() as string;
            string? playerName = args.Parsers[1].GetValue() as string;

            if (string.IsNullOrWhiteSpace(id)) return TextCommandResult.Error("Usage: /avq title equip <id> [playerName]");
            var system = GetTitleSystem();
            if (system == null) return TextCommandResult.Error("TitleSystem not loaded.");
            if (system.GetTitle(id!) == null) return TextCommandResult.Error($"Title '{id}' not found. Use /avq title list to see available IDs.");

            var target = ResolveTarget(args, playerName);
            if (target == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // If EquipTitle then returns false, an error is reported, but the unlock done here is
            // kept.
            if (!system.IsUnlocked(target, id!))
                system.UnlockTitle(target, id!); // auto-unlock on equip

            bool ok = system.EquipTitle(target, id!);
            if (!ok) return TextCommandResult.Error($"Could not equip title '{id}' for {target.PlayerName}.");
            return TextCommandResult.Success($"Title '{id}' ({system.GetTitleText(id!)}) equipped for {target.PlayerName}.");
        }

        public TextCommandResult HandleRefresh(TextCommandCallingArgs args)
        {
            string? playerName = args.Parsers[0].GetValue() as string;
            var system = GetTitleSystem();
            if (system == null) return TextCommandResult.Error("TitleSystem not loaded.");

            var target = ResolveTarget(args, playerName);
            if (target == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // After the re-evaluation, the reply shows whatever title is now equipped. This may be
            // a title that is not a playtime title, or none.
            system.AutoEquipPlaytimeTitle(target);
            string? equipped = system.GetEquippedTitleId(target);
            return TextCommandResult.Success($"Playtime titles re-evaluated for {target.PlayerName}. Equipped: {equipped ?? "(none)"}.");
        }
    }
}
