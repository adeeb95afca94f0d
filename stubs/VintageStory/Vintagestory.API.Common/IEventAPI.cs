// Stand-in of the game's type Vintagestory.API.Common.IEventAPI: the events both sides share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public interface IEventAPI
    {
        /// <summary>
        /// Always true here without asking anyone, while the game lets each registered recipe-match
        /// handler reject the recipe.
        /// </summary>
        bool TriggerMatchesRecipe(IPlayer forPlayer, object recipe, ItemSlot[] ingredients) => true;
        void TriggerEntityMounted(EntityAgent entityAgent, IMountableSeat entityRideableSeat) { }
        void TriggerEntityUnmounted(EntityAgent entityAgent, IMountableSeat entityRideableSeat) { }
        event TestBlockAccessDelegate OnTestBlockAccess;
        event TestBlockAccessClaimDelegate OnTestBlockAccessClaim;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        /// <summary>
        /// Calls back with a null world here, where the game passes its world accessor.
        /// </summary>
        long RegisterGameTickListener(Action<IWorldAccessor, BlockPos, float> onGameTick, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0)
            => RegisterGameTickListener(dt => onGameTick(null, pos, dt), millisecondInterval, initialDelayOffsetMs);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay, bool permittedWhilePaused) => RegisterCallback(onDelayedCallback, millisecondDelay);
        void UnregisterCallback(long listenerId);
        void UnregisterGameTickListener(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
        void PushEvent(string eventName, IAttribute data = null);
        void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null);
    }
}
