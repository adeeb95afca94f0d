/*
 * Adds a privateshop command branch under the given avq command, with reload, list and info
 * subcommands that each need the give privilege. Reload goes through the network handler and then
 * reports how many shops PrivateShopSystem holds. List and info only read the system's shop
 * configs and build plain-text replies. Register needs the server API so the info subcommand can
 * get its word argument parser.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.PrivateShop
{
    /// <summary>
    /// Registers /avq privateshop reload|list|info sub-commands.
    /// </summary>
    public class PrivateShopChatCommandSubRegistry : IChatCommandSubRegistry
    {
        /// <summary>
        /// Source of the shop configs that all three handlers read.
        /// </summary>
        private readonly PrivateShopSystem       system;
        /// <summary>
        /// Used only by the reload subcommand.
        /// </summary>
        private readonly PrivateShopNetworkHandler handler;

        public PrivateShopChatCommandSubRegistry(
            PrivateShopSystem system,
            PrivateShopNetworkHandler handler)
        {
            this.system  = system;
            this.handler = handler;
        }

        public void Register(IChatCommand avq, ICoreServerAPI sapi)
        {
            // The privilege is required on the branch itself and again on each subcommand.
            avq.BeginSubCommand("privateshop")
                .WithDescription("Private shop administration.")
                .RequiresPrivilege(Privilege.give)

                .BeginSubCommand("reload")
                    .WithDescription("Hot-reload all privateshop configs from assets.")
                    .RequiresPrivilege(Privilege.give)
                    .HandleWith(OnReload)
                .EndSubCommand()

                .BeginSubCommand("list")
                    .WithDescription("List all registered private shops.")
                    .RequiresPrivilege(Privilege.give)
                    .HandleWith(OnList)
                .EndSubCommand()

                .BeginSubCommand("info")
                    .WithDescription("Show details of a specific shop. Usage: /avq privateshop info <shopId>")
                    .RequiresPrivilege(Privilege.give)
                    .WithArgs(sapi.ChatCommands.Parsers.Word("shopId"))
                    .HandleWith(OnInfo)
                .EndSubCommand()

                .EndSubCommand();
        }

        private TextCommandResult OnReload(TextCommandCallingArgs args)
        {
            handler.Reload();
            // Read after Reload returns, so the count reflects the reloaded set.
            int count = system.Shops.Count;
            return TextCommandResult.Success($"Private shops reloaded. {count} shop(s) registered.");
        }

        private TextCommandResult OnList(TextCommandCallingArgs args)
        {
            if (system.Shops.Count == 0)
                return TextCommandResult.Success("No private shops registered.");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Private shops ({system.Shops.Count}):");
            foreach (var kv in system.Shops)
            {
                var cfg = kv.Value;
                // A null item list is shown as 0 items; survey is true when surveyAttribute is not
                // blank.
                int itemCount = cfg.items?.Count ?? 0;
                bool hasSurvey = !string.IsNullOrWhiteSpace(cfg.surveyAttribute);
                sb.AppendLine($"  [{kv.Key}]  items={itemCount}  survey={hasSurvey}  currency={cfg.currencyItemCode}");
            }
            return TextCommandResult.Success(sb.ToString());
        }

        private TextCommandResult OnInfo(TextCommandCallingArgs args)
        {
            // The single word taken by the shopId parser declared in Register.
            string shopId = (string)args[0];
            var cfg = system.Get(shopId);
            // An unknown id returns an error result instead of an empty listing.
            if (cfg == null)
                return TextCommandResult.Error($"Shop '{shopId}' not found.");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Shop: {cfg.id}");
            sb.AppendLine($"  Currency: {cfg.currencyItemCode}");
            sb.AppendLine($"  Survey gate: {cfg.surveyAttribute ?? "none"}");
            sb.AppendLine($"  Items ({cfg.items?.Count ?? 0}):");

            if (cfg.items != null)
            {
                foreach (var item in cfg.items)
                {
                    // Null entries are skipped here but are still counted in the Items header
                    // above.
                    if (item == null) continue;
                    // The reward text falls back in order: reward action names, then allowance,
                    // then area count, then "?". Example: no rewards, addAllowance 0 and
                    // addMaxAreas 2 give "+2 areas".
                    string rewards = (item.rewards != null && item.rewards.Count > 0)
                        ? string.Join(", ", item.rewards.ConvertAll(r => r.action))
                        : item.addAllowance > 0
                            ? $"+{item.addAllowance}m³"
                            : item.addMaxAreas > 0
                                ? $"+{item.addMaxAreas} areas"
                                : "?";
                    sb.AppendLine($"    [{item.id}] cost={item.cost}  rewards={rewards}  maxBuy={item.maxPurchases}  cd={item.cooldownHours}h");
                }
            }
            return TextCommandResult.Success(sb.ToString());
        }
    }
}
