using System;
using System.IO;
using System.Linq;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world jobs: kill drops, boss music by URL, temporary modifiers and the remaining Harmony patches.</summary>
    public class Part004_WorldJobsTests
    {
        const int X = 512002, Y = 110, Z = 512000;

        static Host StartWithConfig(string coreConfig)
        {
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-config.json"), coreConfig);
            return Host.Start(dataPath: data);
        }

        // ------------------------------------------------------------------ kill drops

        static int[] DroppedTokens(Host h) => h.OnServer(() => h.Server.LoadedEntities.Values.OfType<EntityItem>()
            .Where(e => e.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Select(e => e.Itemstack.StackSize).ToArray());

        static void Kill(Host h, Entity victim, Entity by) => h.OnServer(() =>
            victim.Die(EnumDespawnReason.Death, new DamageSource { Source = by == null ? EnumDamageSource.Fall : EnumDamageSource.Player, SourceEntity = by, CauseEntity = by }));

        [Fact]
        public void APlayersKillOfAMatchingCreatureDropsTheRulesItems()
        {
            var h = Hosts.Start();
            Kill(h, h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z)), h.Player.Entity);
            Assert.Equal(new[] { 2 }, DroppedTokens(h));
        }

        [Fact]
        public void KillDropsNeedAPlayersKillAndAMatchingCode()
        {
            var h = Hosts.Start();
            Kill(h, h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z)), null);
            Kill(h, h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z)), h.Player.Entity);
            Assert.Empty(DroppedTokens(h));
        }

        // ------------------------------------------------------------------ boss music by URL

        [Fact]
        public void ABossNamedInTheUrlMapPlaysItsThemeFromTheUrlUntilTheSongStops()
        {
            using var server = new Part004_WorldTests.TrackServer(Part004_WorldTests.SilentMp3(200));
            var h = StartWithConfig("{ \"BossMusic\": { \"UrlMap\": { \"brinevan:duatguardian\": \"" + server.Url + "\" } } }");
            var boss = h.Spawn("brinevan:duatguardian", new Vec3d(X, Y, Z));
            h.Execute("tick 1");
            var music = h.OnClient(() => h.Capi.ModLoader.GetModSystem<BossMusicUrlSystem>());
            byte[] song = SerializerUtil.Serialize(new SongPacket { SoundLocation = "music/boss", SecondsPassed = 0 });
            h.OnServer(() => ((Vintagestory.API.Server.IServerNetworkAPI)h.Sapi.Network).BroadcastEntityPacket(boss.EntityId, 201, song));
            h.Execute("tick 1");
            Assert.True(Part004_WorldTests.WaitFor(() => music.IsPlaybackActive));
            Assert.Equal(server.Url, music.CurrentKey);
            Assert.True(File.Exists(MusicCache.GetCachePathForUrl(server.Url)));

            h.OnServer(() => ((Vintagestory.API.Server.IServerNetworkAPI)h.Sapi.Network).BroadcastEntityPacket(boss.EntityId, 202, null));
            h.Execute("tick 1");
            Assert.False(music.IsPlaybackActive);
            Assert.Null(music.CurrentKey);
        }

        // ------------------------------------------------------------------ temporary modifiers

        [Fact]
        public void AnAmbientAltarRollsItsModifierFromTheConfigAndAnnouncesTheRerollAfterItsInterval()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:encounterambient " + X + " " + Y + " " + Z);
            Assert.DoesNotContain("The Duat stirs", h.Execute("tick 40"));
            // The altar rolls its modifier when it starts; the encounter module names it.
            Assert.Equal("brinevan:modifier-bloodmoon", h.OnServer(() => ((VsQuest.Systems.Interfaces.ICombatQuestModule)h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>()).GetActiveModifierNameKey()));

            h.OnServer(() => ((Vintagestory.Common.GameCalendar)h.Server.Calendar).StartTotalHours += 25);
            Assert.Contains("The Duat stirs: Blood Moon", h.Execute("tick 40"));
        }
    }
}
