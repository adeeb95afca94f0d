/*
 * Delegate type that handles one promo reward for a player on the server and returns a string.
 */
using System;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest
{
    #region Promo Reward Type Delegate
    public delegate string PromoRewardTypeHandler(ICoreServerAPI sapi, PromoCodeReward reward, IServerPlayer player);
    #endregion
}
