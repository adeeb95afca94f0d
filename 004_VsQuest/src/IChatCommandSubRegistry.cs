/*
 * Contract for registering against a parent chat command using the server API.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public interface IChatCommandSubRegistry
    {
        void Register(IChatCommand parentCommand, ICoreServerAPI sapi);
    }
}
