using System.Collections.Generic;
using GameHost;
using Xunit;

// The hosts share one clock and one output hook, so tests that start a host run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Games.Tests
{
    public static class Hosts
    {
        /// <summary>A host with every part loaded, fresh data folder, one admin player joined.</summary>
        public static Host Start(string role = "admin") => Host.Start(playerRole: role);

        /// <summary>The player hits the entity from the host (bare-handed) until it dies.</summary>
        public static void Kill(Host h, long id)
        {
            for (int i = 0; i < 200 && h.OnServer(() => h.Server.GetEntityById(id)?.Alive == true); i++) h.Execute("hit " + id);
            Assert.Null(h.OnServer(() => h.Server.GetEntityById(id)));
        }
    }
}
