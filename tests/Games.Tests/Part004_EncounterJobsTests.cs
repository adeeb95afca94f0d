using System;
using System.Linq;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using VsQuest;
using Xunit;
using Xunit.Abstractions;

namespace Games.Tests
{
    class Spy : Vintagestory.API.Common.Entities.EntityBehavior
    {
        ITestOutputHelper log;
        public Spy(Entity e, ITestOutputHelper log) : base(e) { this.log = log; }
        public override string PropertyName() => "spy";
        public override void OnEntityDespawn(EntityDespawnData d) { log.WriteLine("DESPAWN " + entity.Code + " " + d?.Reason + "\n" + Environment.StackTrace); }
    }

    public class Part004_EncounterJobsTests
    {
        readonly ITestOutputHelper log;
        public Part004_EncounterJobsTests(ITestOutputHelper log) { this.log = log; }

        [Fact]
        public void Probe()
        {
            var h = Hosts.Start();
            h.OnServer(() => h.Player.Entity.TeleportTo(new Vec3d(512000.5, 1, 512000.5)));
            h.OnServer(() => ((Vintagestory.API.Server.ICoreServerAPI)h.Sapi).Event.OnEntitySpawn += e => e.AddBehavior(new Spy(e, log)));
            int start = h.Output.Count;
            h.Place("brinevan:ambientcontrol", new BlockPos(512005, 1, 512000));
            h.Tick(200);
            var orch = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            var wolves = h.OnServer(() => orch.GetAliveTrackedBosses().Select(b => b.entity).ToList());
            log.WriteLine("all " + string.Join(",", h.OnServer(() => h.Sapi.World.LoadedEntities.Values.Select(e => e.EntityId + ":" + e.Code + "@" + e.Pos.XYZ))));
            log.WriteLine("wolves " + string.Join(",", wolves.Select(e => e.EntityId + ":" + e.Code + "@" + e.Pos.XYZ + " alive " + e.Alive + " state " + e.State)));
            foreach (var w in wolves) h.OnServer(() => { w.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Player, SourceEntity = h.Player.Entity }); });
            h.Tick(100);
            log.WriteLine(h.OutputSince(start));
            log.WriteLine(h.Execute("/avq ambient status wolftrial"));
        }
    }
}
