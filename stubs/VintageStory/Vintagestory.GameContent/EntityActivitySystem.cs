// Stand-in of the game's type Vintagestory.GameContent.EntityActivitySystem: an NPC's activities and the ones running.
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
    public class EntityActivitySystem
    {
        public List<IEntityActivity> AvailableActivities = new List<IEntityActivity>();
        /// <summary>Running activities by slot.</summary>
        public readonly Dictionary<int, IEntityActivity> ActiveActivitiesBySlot = new Dictionary<int, IEntityActivity>();
        public void CancelAll() => ActiveActivitiesBySlot.Clear();
        /// <summary>Starts the activity of that code in the slot (-1: slot 0); false when there is none.</summary>
        public bool StartActivity(string code, float priority = 9999f, int slot = -1)
        {
            var act = AvailableActivities.FirstOrDefault(a => a.Code == code);
            if (act == null) return false;
            ActiveActivitiesBySlot[Math.Max(0, slot)] = act;
            return true;
        }
    }
}
