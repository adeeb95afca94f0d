/*
 * Connects the pet service to the quest system through three quest actions for the triggering
 * player. One unlocks a pet, one unlocks and then equips it, and one unequips it. A registrar
 * installs these actions and a "pet" promo-code reward type. Both registration methods catch and
 * log any exception, so a missing or failing quest system only produces a log message.
 */
using zenvonix;
using VsQuest;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Pets.Server
{
    /// <summary>
    /// Uses args[0] as the pet id; it does nothing when the player or arguments are missing.
    /// </summary>
    public class UnlockPetAction : IQuestAction
    {
        private readonly PetService service;
        public UnlockPetAction(PetService service) { this.service = service; }
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            if (player == null || args == null || args.Length == 0) return;
            service.Unlock(player, args[0]);
        }
    }

    public class EquipPetAction : IQuestAction
    {
        private readonly PetService service;
        public EquipPetAction(PetService service) { this.service = service; }
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            if (player == null || args == null || args.Length == 0) return;
            // Unlock runs before Equip and its return value is ignored, so an equip is attempted
            // whether or not the pet was newly unlocked.
            service.Unlock(player, args[0]);
            service.Equip(player, args[0]);
        }
    }

    public class UnequipPetAction : IQuestAction
    {
        private readonly PetService service;
        public UnequipPetAction(PetService service) { this.service = service; }
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            // Takes no arguments; args is not read.
            if (player == null) return;
            service.Unequip(player);
        }
    }

    // Registers quest actions and the "pet" promo-code reward type.
    public static class PetActionRegistrar
    {
        public static void RegisterPetActions(ICoreServerAPI sapi, PetService service)
        {
            try
            {
                QuestSystem core = sapi.ModLoader.GetModSystem<QuestSystem>(true);
                // The null-conditional calls skip registration silently when the quest system or
                // its registry is absent, but the success message below is still logged.
                core?.RegistryService?.RegisterAction("cyterex:unlockpet", new UnlockPetAction(service));
                core?.RegistryService?.RegisterAction("cyterex:equippet", new EquipPetAction(service));
                core?.RegistryService?.RegisterAction("cyterex:unequippet", new UnequipPetAction(service));
                sapi.Logger.Notification("[Pets] Registered pet quest actions");
            }
            catch (System.Exception e)
            {
                sapi.Logger.Error("[Pets] Failed to register quest actions: " + e.Message);
            }
        }

        // Hooks the "pet" promo-code reward type into our service.
        public static void RegisterPromoRewardType(ICoreServerAPI sapi, PetService service)
        {
            try
            {
                PromoCodeSystem promo = sapi.ModLoader.GetModSystem<QuestSystem>(true)?.PromoCodeSystem;
                if (promo == null)
                {
                    sapi.Logger.Warning("[Pets] PromoCodeSystem not available; 'pet' promo rewards will not work");
                    return;
                }
                // The handler returns a display label when Unlock reports success, and null for a
                // blank item id or a failed unlock.
                promo.RegisterRewardType("pet", (ICoreServerAPI api, PromoCodeReward reward, IServerPlayer player) =>
                {
                    if (string.IsNullOrWhiteSpace(reward.itemId)) return null;
                    return service.Unlock(player, reward.itemId) ? "Pet: " + reward.itemId : null;
                });
                sapi.Logger.Notification("[Pets] Registered promo code reward type 'pet'");
            }
            catch (System.Exception e)
            {
                sapi.Logger.Error("[Pets] Failed to register promo reward type: " + e.Message);
            }
        }
    }
}
