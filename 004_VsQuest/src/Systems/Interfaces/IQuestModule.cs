/*
 * Server quest module with Start and Stop, a tick callback that takes elapsed time, and a
 * world-save hook.
 */
using Vintagestory.API.Server;

namespace VsQuest.Systems.Interfaces
{
    public interface IQuestModule
    {
        string ModuleId { get; }

        void Start(ICoreServerAPI sapi);
        void Stop();
        void OnTick(float dt);
        void OnWorldSave();
    }
}
