using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Core;
using Vintagestory.API.Server;

namespace VsQuest.Services;

public static class QuestOnlinePlayers
{
    private static OnlinePlayerCache? Cache => ArcanumServices.Get<OnlinePlayerCache>();

    /// <summary>
    /// With no cache registered, these return an empty list, 0, false or null rather than throwing.
    /// </summary>
    public static IReadOnlyList<IServerPlayer> All => Cache?.All ?? System.Array.Empty<IServerPlayer>();
    public static int Count => Cache?.Count ?? 0;
    public static bool IsLoaded => Cache?.IsLoaded ?? false;

    public static IServerPlayer? GetByUid(string uid) => Cache?.GetByUid(uid);
}
