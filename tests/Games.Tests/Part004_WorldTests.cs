using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameHost;
using MelneVio.BlockEntities.Altars;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsQuest;
using VsQuest.Altars.Network;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world features: altars, items, blocks, ambient music by URL and the Harmony patches.</summary>
    public class Part004_WorldTests
    {
        // The player stands at 512000 110 512000; blocks go next to it.
        const int X = 512002, Y = 110, Z = 512000;
        static readonly BlockPos At = new BlockPos(X, Y, Z);
        const string AtText = "512002 110 512000";

        static T ServerBe<T>(Host h) where T : BlockEntity => h.OnServer(() => h.Server.BlockAccessor.GetBlockEntity(At) as T);

        static void SetHealth(Host h, float current, float max = 20) => h.OnServer(() =>
        {
            var tree = h.Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("health");
            tree.SetFloat("currenthealth", current);
            tree.SetFloat("maxhealth", max);
        });

        static float Health(Host h) => h.OnServer(() => h.Player.Entity.WatchedAttributes.GetTreeAttribute("health").GetFloat("currenthealth"));


        // ------------------------------------------------------------------ ambient music by URL

        /// <summary>An MP3 of silent MPEG-1 layer III frames (mono, 128 kbit/s, 44.1 kHz; 417 bytes, about 26 ms each).</summary>
        static byte[] SilentMp3(int frames)
        {
            var data = new byte[frames * 417];
            for (int i = 0; i < frames; i++) { data[i * 417] = 0xFF; data[i * 417 + 1] = 0xFB; data[i * 417 + 2] = 0x90; data[i * 417 + 3] = 0xC4; }
            return data;
        }

        /// <summary>A web server on 127.0.0.1 that serves one file under /track.mp3 and counts the requests.</summary>
        sealed class TrackServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public int Requests;
            public TrackServer(byte[] track)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                Url = "http://127.0.0.1:" + port + "/" + Guid.NewGuid().ToString("N") + "/track.mp3";
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = listener.GetContext(); } catch { return; }
                        Interlocked.Increment(ref Requests);
                        bool found = ctx.Request.Url.AbsolutePath.EndsWith("/track.mp3");
                        ctx.Response.StatusCode = found ? 200 : 404;
                        if (found) ctx.Response.OutputStream.Write(track, 0, track.Length);
                        ctx.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() => listener.Close();
        }

        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void StartAmbientMusicDownloadsTheTrackFromItsUrlAndPlaysItUntilStopped()
        {
            using var server = new TrackServer(SilentMp3(200));
            var h = Hosts.Start();
            var music = h.OnClient(() => h.Capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>());
            h.OnServer(() => ActionStringExecutor.Execute(h.Sapi, null, h.Player, "startambientmusic " + server.Url));
            h.Execute("tick 1");
            Assert.True(WaitFor(() => music.IsPlaybackActive));
            Assert.Equal(server.Url, music.CurrentKey);
            Assert.True(File.Exists(MusicCache.GetCachePathForUrl(server.Url)));

            h.OnServer(() => ActionStringExecutor.Execute(h.Sapi, null, h.Player, "stopambientmusic"));
            h.Execute("tick 1");
            Assert.False(music.IsPlaybackActive);
            Assert.Null(music.CurrentKey);

            // Played again, the track comes from the cache: the server is asked once.
            h.OnClient(() => music.Start(server.Url));
            Assert.True(WaitFor(() => music.IsPlaybackActive));
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public void AmbientMusicThatCannotBeFetchedNeverPlaysAndAMutedPlayerStartsNothing()
        {
            using var server = new TrackServer(SilentMp3(10));
            var h = Hosts.Start();
            var music = h.OnClient(() => h.Capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>());
            string missing = server.Url.Replace("track.mp3", "missing.mp3");
            h.OnClient(() => music.Start(missing));
            Assert.True(WaitFor(() => music.LastError != null));
            Assert.False(music.IsPlaybackActive);
            Assert.False(File.Exists(MusicCache.GetCachePathForUrl(missing)));

            h.OnClient(() => music.SetUserMuted(true));
            Assert.False(h.OnClient(() => music.Start(server.Url)));
            Assert.Equal(1, server.Requests);
        }

        // ------------------------------------------------------------------ altars

        [Fact]
        public void TemporalAltarOpensItsPanelTakesFuelFromThePanelAndShieldsPlayersInRange()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:altar-temporal " + AtText);
            Assert.Contains("[dialog opened] TemporalAltarGui", h.Execute("use " + AtText));
            h.Execute("hold brinevan:temporalgear 3");
            h.OnClient(() => AltarNetworkHandler.SendFuelRequest(h.Capi, At, 0));
            Assert.Contains("Added 3 fuel for 21 days", h.Execute("tick 1"));
            var snapshot = ServerBe<BlockEntityAltarTemporal>(h).BuildSnapshot();
            Assert.True(snapshot.IsActive);
            Assert.Equal(21, snapshot.DaysRemaining, 3);
            Assert.True(h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.Empty));
            h.Execute("tick 60");
            Assert.True(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("vsquest:temporalblocker")));
        }

        [Fact]
        public void TemporalAltarRefusesToStartEmptyOrFromAfarAndItsShieldLapsesWhenSwitchedOff()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:altar-temporal " + AtText);
            h.OnClient(() => AltarNetworkHandler.SendToggle(h.Capi, At, true));
            Assert.Contains("The altar has no fuel.", h.Execute("tick 1"));
            h.OnClient(() => AltarNetworkHandler.SendFuelRequest(h.Capi, At, 1));
            Assert.Contains("You carry no fuel for this altar.", h.Execute("tick 1"));

            h.Execute("hold brinevan:temporalgear 20");
            h.OnClient(() => AltarNetworkHandler.SendFuelRequest(h.Capi, At, 0));
            h.Execute("tick 1");
            // 70 days at most, 7 a gear: ten gears fill it and the rest stay in the hand.
            Assert.Equal(10, h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.StackSize));
            h.OnClient(() => AltarNetworkHandler.SendFuelRequest(h.Capi, At, 0));
            Assert.Contains("The altar is full (70 days).", h.Execute("tick 1"));

            h.Execute("tick 60");
            Assert.True(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("vsquest:temporalblocker")));
            h.OnClient(() => AltarNetworkHandler.SendToggle(h.Capi, At, false));
            Assert.Contains("The altar is now inactive.", h.Execute("tick 60"));
            Assert.False(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("vsquest:temporalblocker")));

            h.OnServer(() => h.Player.Entity.TeleportTo(new Vec3d(X + 40, Y, Z)));
            h.OnClient(() => AltarNetworkHandler.SendToggle(h.Capi, At, true));
            Assert.Contains("You are too far from the altar.", h.Execute("tick 1"));
        }

        [Fact]
        public void HealingAltarHealsAHurtPlayerInRangeUntilFullAndStopsWhenToggledOff()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:altar-healing " + AtText);
            SetHealth(h, 10);
            h.Execute("tick 60");
            Assert.Equal(12, Health(h));
            h.Execute("tick 400");
            Assert.Equal(20, Health(h));

            Assert.Contains("Healing altar: radius 8, heals 2, inactive", h.Execute("use " + AtText));
            SetHealth(h, 10);
            h.Execute("tick 120");
            Assert.Equal(10, Health(h));
        }
    }
}
