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
    }
}
