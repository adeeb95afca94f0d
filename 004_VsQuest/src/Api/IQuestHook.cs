/*
 * Hooks around quest acceptance and completion; each Before method returns a bool, and each After
 * method returns nothing.
 */
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest.Api
{
    public interface IQuestHook
    {
        bool BeforeQuestAccept(IServerPlayer player, Quest quest);
        void AfterQuestAccept(IServerPlayer player, Quest quest);
        bool BeforeQuestComplete(IServerPlayer player, Quest quest);
        void AfterQuestComplete(IServerPlayer player, Quest quest);
    }
}
