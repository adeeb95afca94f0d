/*
 * Exposes the shared online-player cache through static members that look it up on each access and
 * return empty defaults when it is not registered. Also adds an enumerator over living player
 * entities.
 */
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Core;
using Vintagestory.API.Server;

namespace VsQuest.Services;

public static class QuestOnlinePlayers
{
    private static OnlinePlayerCache? Cache => ArcanumServices.Get<OnlinePlayerCache>();

    /// <summary>
    /// Without a cache these give an empty list, 0 and false, and GetByUid gives null.
    /// </summary>
    public static IReadOnlyList<IServerPlayer> All => Cache?.All ?? System.Array.Empty<IServerPlayer>();
    public static int Count => Cache?.Count ?? 0;
    public static bool IsLoaded => Cache?.IsLoaded ?? false;

    public static IServerPlayer? GetByUid(string uid) => Cache?.GetByUid(uid);
}

public static class OnlinePlayerListExtensions
{
    /// <summary>The players whose entity is loaded and alive, each with that entity.</summary>
    public static IEnumerable<(IServerPlayer player, Vintagestory.API.Common.EntityPlayer entity)> GetAliveServerEntities(this IReadOnlyList<IServerPlayer> players)
    {
        // Null lists and null players are skipped, and players whose entity is missing or dead are
        // left out.
        if (players == null) yield break;
        foreach (var sp in players)
        {
            var entity = sp?.Entity;
            if (entity != null && entity.Alive) yield return (sp, entity);
        }
    }
}
