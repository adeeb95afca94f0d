using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.MathTools;
using Xunit;
namespace Games.Tests
{
    public class Part006_Scratch
    {
        static string PlaceKit(Host h, string kit, int x, int y, int z, string profile = "")
        {
            h.Execute("hold gondolacablecar:" + kit);
            int start = h.Output.Count;
            x += 512000; y += 100; z += 512000;
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).Network.SendStructurePlacement(new StructurePlacementRequestMessage
                { X = x, Y = y, Z = z, FaceIndex = BlockFacing.UP.Index, HasPlacementYaw = true, ConstructionProfileCode = profile,
                  HasExpectedTarget = true, ExpectedX = x, ExpectedY = y, ExpectedZ = z,
                  HasConfirmation = true, ConfirmationX = x, ConfirmationY = y - 1, ConfirmationZ = z, ConfirmationHitX = 0.5, ConfirmationHitY = 1, ConfirmationHitZ = 0.5 }));
            h.Pump();
            return h.OutputSince(start);
        }
        [Fact]
        public void Medium()
        {
            var h = Hosts.Start();
            h.Player.WorldDataNative.CurrentGameMode = Vintagestory.API.Common.EnumGameMode.Creative;
            string o = PlaceKit(h, "kit-medium-loop-tower", 0, 8, 0, "medium-loop-tower");
            h.Tick(10);
            h.OnServer(() => GondolaUtil.ClearPlannerSelection(h.Player.Entity));
            h.OnServer(() => h.Player.Entity.TeleportTo(new Vintagestory.API.MathTools.Vec3d(512000.5, 110, 512020.5)));
            o += PlaceKit(h, "kit-medium-loop-tower", 0, 8, 20, "medium-loop-tower");
            h.Tick(10);
            var mod = GondolaCableCarModSystem.For(h.Sapi);
            var towers = mod.MediumCircuits.Snapshot().Circuits.SelectMany(c => c.Structures).OrderBy(t => t.Z).ToList();
            h.Execute("hold gondolacablecar:cablespool 64");
            o += "\nports " + string.Join(",", MediumLoopGeometry.Ports(towers[0].Kind));
            void Click(MediumLoopStructureRecord t, string port)
            {
                var c = MediumCableInteraction.RollerCenters(t, port).First();
                var pos = new BlockPos(t.X, t.Y, t.Z);
                h.OnServer(() => h.Player.Entity.TeleportTo(new Vec3d(c.X, c.Y - 1.5, c.Z + 1)));
                int start = h.Output.Count;
                h.OnServer(() =>
                {
                    var slot = h.Player.InventoryManager.ActiveHotbarSlot;
                    var handling = Vintagestory.API.Common.EnumHandHandling.NotHandled;
                    slot.Itemstack.Collectible.OnHeldInteractStart(slot, h.Player.Entity, new Vintagestory.API.Common.BlockSelection { Position = pos, HitPosition = c.SubCopy(pos.X, pos.Y, pos.Z) }, null, true, ref handling);
                });
                h.Pump();
                o += "\nclick " + port + " at " + c + ": " + h.OutputSince(start);
            }
            var ports = MediumLoopGeometry.Ports(towers[0].Kind).ToList();
            Click(towers[0], "right");
            Click(towers[1], "right");
            for (int i = 0; i < 40; i++) { h.Tick(1); System.Threading.Thread.Sleep(20); }
            o += "\ncables: " + string.Join(";", mod.MediumCircuits.Snapshot().Circuits.Select(c => c.CircuitId + ":" + c.Structures.Count + "/" + c.Cables.Count)) + " spools " + h.Player.InventoryManagerNative.Hotbar[0].StackSize;
            Assert.True(false, o + "\nsites: " + string.Join(";", mod.ConstructionSites.Snapshot().Select(s => s.ProfileCode + " " + s.Phase + " ck " + s.CreativeCompleteKit + " built " + s.Built.Count + " next " + s.NextStage()?.Code + " elig " + ConstructionCompletionIndex.Eligible(s))) + "\ncircuits: " + string.Join(";", mod.MediumCircuits.Snapshot().Circuits.Select(c => c.CircuitId + ":" + c.Structures.Count)));
        }
    }
}
