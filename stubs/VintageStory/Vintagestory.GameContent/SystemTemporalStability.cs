// Stand-in of the game's type Vintagestory.GameContent.SystemTemporalStability: the temporal stability system.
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
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class SystemTemporalStability : ModSystem
    {
        private ICoreAPI api;
        private TemporalStormConfig config = new TemporalStormConfig();
        private TemporalStormRunTimeData data = new TemporalStormRunTimeData();

        public TemporalStormRunTimeData StormData => data;
        public float StormStrength => data.nowStormActive ? data.stormGlitchStrength : 0f;

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            api = sapi;
            sapi.Event.RegisterGameTickListener(onTempStormTick, 2000);
            // The storm schedule is kept with the world's save, as the game keeps it.
            sapi.Event.SaveGameLoaded += () => data = sapi.WorldManager.SaveGame.GetData<TemporalStormRunTimeData>("temporalStormData") ?? data;
            sapi.Event.GameWorldSave += () => sapi.WorldManager.SaveGame.StoreData("temporalStormData", data);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void onTempStormTick(float dt)
        {
            if (api == null) return;
            double now = api.World.Calendar.TotalDays;
            // Here a storm always lasts 0.1 days and stormDayNotify is never counted down, so no
            // player is warned; the game also tells players as a storm nears, begins and ends.
            if (!data.nowStormActive && now >= data.nextStormTotalDays)
            {
                data.nowStormActive = true;
                data.stormActiveTotalDays = now + 0.1;
                data.stormGlitchStrength = 0.53f + (float)data.nextStormStrDouble * 0.1f;
            }
            else if (data.nowStormActive && now >= data.stormActiveTotalDays)
            {
                data.nowStormActive = false;
                prepareNextStorm();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void prepareNextStorm()
        {
            double now = api?.World?.Calendar?.TotalDays ?? 0;
            data.nextStormTotalDays = now + config.Frequency.nextFloat(1f, api?.World?.Rand);
            data.nextStormStrDouble = Math.Max(0, (api?.World?.Rand ?? new Random()).NextDouble() * 3);
            data.nextStormStrength = (EnumTempStormStrength)Math.Min(2, (int)data.nextStormStrDouble);
            data.stormDayNotify = 99;
        }
    }
}
