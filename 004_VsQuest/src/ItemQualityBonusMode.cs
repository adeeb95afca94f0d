/*
 * Three modes for applying item quality rank bonuses: all, buffs only or debuffs only.
 */
using System;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    #region Item Quality Rank Bonus Mode Enum
    public enum ItemQualityBonusMode
    {
        All,
        BuffsOnly,
        DebuffsOnly
    }
    #endregion
}
