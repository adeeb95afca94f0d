using Vintagestory.API.Server;
using VsQuest.Systems.Shop;

namespace VsQuest
{
    /// <summary>
    /// Quest action that opens a server-defined shop context by ID on the affected player's client.
    /// </summary>
    public class OpenShopAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer? byPlayer, string[] args)
        {
            if (sapi == null || byPlayer == null) return;

            // A missing or blank first argument ends the action silently. Any extra arguments are
            // ignored.
            string shopId = args != null && args.Length > 0 ? args[0] : "";
            if (string.IsNullOrWhiteSpace(shopId)) return;

            // An unknown shop ID sends nothing and logs nothing.
            if (ShopContextRegistry.TryGetHandler(shopId, out ShopNetworkHandler? handler))
            {
                handler?.SendShopToPlayer(byPlayer, shopId);
            }
        }
    }
}
