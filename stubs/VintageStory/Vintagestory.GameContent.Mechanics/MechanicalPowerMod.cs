// Stand-in of the game's type Vintagestory.GameContent.Mechanics.MechanicalPowerMod: the mod system that joins mechanical power blocks into networks and turns them.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class MechanicalPowerMod : ModSystem
    {
        ICoreAPI api;
        readonly HashSet<BEBehaviorMPBase> devices = new HashSet<BEBehaviorMPBase>();
        long nextNetworkId = 1;
        MechNetworkRenderer renderer;

        /// <summary>Registers the game's power blocks and turns the networks every 100 ms, on each side from its own world.</summary>
        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.RegisterBlockClass("BlockWindmillRotor", typeof(BlockWindmillRotor));
            api.RegisterBlockClass("BlockAxle", typeof(BlockAxle));
            api.RegisterBlockClass("BlockAngledGears", typeof(BlockAngledGears));
            api.Event.RegisterGameTickListener(OnTick, 100);
        }

        /// <summary>The client draws the devices that turn with a network (the stand-in's renderer only fills their angles).</summary>
        public override void StartClientSide(ICoreClientAPI api) => api.Event.RegisterRenderer(renderer = new MechNetworkRenderer(), EnumRenderStage.Opaque, "mechnetwork");

        internal void Join(BEBehaviorMPBase device) => devices.Add(device);
        internal void Leave(BEBehaviorMPBase device) { devices.Remove(device); device.Network = null; renderer?.RemoveDevice(device); }

        // Each set of blocks joined face to face by connectors on both sides is one network; one with a rotor in it turns, and every
        // device in it shares its network. The speed eases toward the rotors' speed, slowed where the devices' resistance outweighs their torque.
        void OnTick(float dt)
        {
            var world = api.World; var done = new HashSet<BlockPos>(); var claimed = new HashSet<MechanicalNetwork>();
            foreach (var start in devices.ToList())
            {
                if (done.Contains(start.Position)) continue;
                var blocks = Connected(world, start.Position);
                done.UnionWith(blocks);
                var members = devices.Where(d => blocks.Contains(d.Position)).ToList();
                var rotors = blocks.Select(p => world.BlockAccessor.GetBlock(p)).OfType<BlockWindmillRotor>().ToList();
                if (rotors.Count == 0) { foreach (var m in members) m.Network = null; continue; }
                var network = members.Select(m => m.Network).FirstOrDefault(n => n != null && claimed.Add(n)) ?? new MechanicalNetwork { networkId = nextNetworkId++ };
                claimed.Add(network);
                foreach (var m in members) { m.Network = network; renderer?.AddDevice(m); }
                float torque = rotors.Sum(r => r.Torque), resistance = members.Sum(m => m.GetResistance());
                float target = rotors.Max(r => r.SteadySpeed) * Math.Min(1, torque / Math.Max(resistance, 1e-6f));
                network.NetworkTorque = torque; network.NetworkResistance = resistance;
                network.Speed += (target - network.Speed) * Math.Min(1, dt * 2);
                network.AngleRad = (network.AngleRad + network.Speed * dt) % GameMath.TWOPI;
            }
        }

        static HashSet<BlockPos> Connected(IWorldAccessor world, BlockPos start)
        {
            var found = new HashSet<BlockPos> { start }; var open = new Queue<BlockPos>(found);
            while (open.Count > 0)
            {
                var pos = open.Dequeue();
                if (world.BlockAccessor.GetBlock(pos) is not IMechanicalPowerBlock block) continue;
                foreach (var face in BlockFacing.ALLFACES)
                {
                    var next = pos.AddCopy(face);
                    if (found.Contains(next) || world.BlockAccessor.GetBlock(next) is not IMechanicalPowerBlock other) continue;
                    if (block.HasMechPowerConnectorAt(world, pos, face, other as BlockMPBase) && other.HasMechPowerConnectorAt(world, next, face.Opposite, block as BlockMPBase)) { found.Add(next); open.Enqueue(next); }
                }
            }
            return found;
        }
    }
}
