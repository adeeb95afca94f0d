using System.Linq;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsQuest;
using VsQuest.Systems.EncounterEngine.Combat;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// 004_VsQuest ambient boss fight pieces joined to the host: the checkpoint of a boss phase, the group scaling
    /// of the boss's health and a boss's hits on players (assets: `wolftrial`'s checkpoint `frenzy` at phase 1 and
    /// its groupScaling, +50% boss health per player in range).
    /// </summary>
    public class Part004_EncounterScoreTests
    {
        static AmbientEncounterOrchestrator PlaceAnchor(Host h)
        {
            h.Execute("/tp 512000.5 1 512000.5");
            h.Execute("place brinevan:ambientcontrol 512005 1 512000");
            h.Tick(40);
            return h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
        }

        static Entity Boss(Host h, AmbientEncounterOrchestrator o) => h.OnServer(() => o.GetAliveTrackedBosses().Single().entity);

        [Fact]
        public void TheBossPhaseReachesItsCheckpointWithThePlayersInRange()
        {
            var h = Hosts.Start();
            var o = PlaceAnchor(h);
            Assert.False(o.CheckpointSystem.HasCheckpoint);
            h.Tick(100);   // past the first phase (2 s)
            var checkpoint = o.CheckpointSystem.LastCheckpoint;
            Assert.Equal(("frenzy", 1), (checkpoint.checkpointId, checkpoint.stageIndex));
            Assert.Equal(new[] { h.Player.PlayerUID }, checkpoint.participantUids);
        }

        [Fact]
        public void TheBossHealthScalesWithThePlayersInRangeAtItsSpawn()
        {
            var h = Hosts.Start();
            var boss = Boss(h, PlaceAnchor(h));
            string shown = h.Execute("entity " + boss.EntityId).Split('\n')[0];
            Assert.StartsWith("[entity] " + boss.EntityId + " brinevan:alphawolf at ", shown);
            Assert.EndsWith(" health 30/30", shown);
        }

        [Fact]
        public void ABossHitOnAPlayerIsCountedInTheFight()
        {
            var h = Hosts.Start();
            var o = PlaceAnchor(h);
            var boss = Boss(h, o);
            h.Execute("/avq quest start brinevan:trialalpha");
            h.Execute("hit " + boss.EntityId);
            // No host line makes a creature strike: the boss's hit is dealt on the server as its attack deals it.
            h.OnServer(() => h.Player.Entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, SourceEntity = boss, Type = EnumDamageType.BluntAttack }, 3));
            var fight = h.OnServer(() => o.GetActiveFightInstances().Cast<EncounterFightInstance>().Single());
            Assert.Equal(3f, fight.Session.DamageTakenByPlayer[h.Player.PlayerUID]);
        }
    }
}
