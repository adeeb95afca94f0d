/*
 * Server chat command handler that clears a recorded shop purchase or cooldown for one player and
 * one item code. It reads player name, shop id and item code from the first three parsers and
 * resolves the player. It then checks both ids and sends the reset to the context provider
 * registered for that shop id. If no provider is registered, it falls back to
 * PlayerProgressionSystem.
 */
using Vintagestory.API.Common;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Shop;

namespace VsQuest
{
    public class ShopCooldownResetCommandHandler
    {
        private readonly Vintagestory.API.Server.ICoreServerAPI sapi;

        public ShopCooldownResetCommandHandler(Vintagestory.API.Server.ICoreServerAPI sapi)
            => this.sapi = sapi;

        public TextCommandResult HandleReset(TextCommandCallingArgs args)
        {
            string? targetName = args.Parsers[0].GetValue() as string;
            string? shopId = args.Parsers[1].GetValue() as string;
            string? itemCode = args.Parsers[2].GetValue() as string;

            // The player is resolved before the ids are checked, so an unknown player is reported
            // ahead of a blank shop id or item code.
            var target = QuestChatCommandRegistry.ResolvePlayerByName(sapi.Server.Players, targetName!, args.Caller.Player);
            if (target == null) return TextCommandResult.Error($"Player '{targetName}' not found.");

            if (string.IsNullOrWhiteSpace(shopId)) return TextCommandResult.Error("Shop ID is required.");
            if (string.IsNullOrWhiteSpace(itemCode)) return TextCommandResult.Error("Item code is required.");

            IShopContextProvider? provider = null;
            // A provider that is found but null is treated as unregistered.
            if (!ShopContextRegistry.TryGetProvider(shopId, out provider) || provider == null)
            {
                var actor = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
                if (actor == null) return TextCommandResult.Error("Shop progression system not loaded.");
                // The fallback reset gets only the player UID and item code; the shop id is not
                // passed on.
                actor.ResetPurchase(target.PlayerUID, itemCode);
            }
            else
            {
                provider.ResetPurchase(target.PlayerUID, itemCode!);
            }

            return TextCommandResult.Success($"Reset purchase/cooldown for {target.PlayerName} on {shopId}:{itemCode}.");
        }
    }
}
