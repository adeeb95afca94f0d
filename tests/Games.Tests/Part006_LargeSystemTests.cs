using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    // 006's large system through the host: the large cabin's workshops burning, and the returned cabin kit picked up.
    public class Part006_LargeSystemTests
    {
        // The forge of the cabin (placed by the placement packet) as the server runs it.
        static BlockEntityForge Forge(Host h, EntityLargeGondolaCabin cabin, System.Guid module) => h.OnServer(() =>
        {
            Assert.True(Part006_WorkshopTests.House(cabin).Workplaces.TryLoad(module, out var live));
            return (BlockEntityForge)live.Owner.Native;
        });

        // The client's forge click (shift held) with the held stack.
        static void Insert(Host h, EntityLargeGondolaCabin client, System.Guid module, string item, int n = 1)
        {
            h.Execute($"hold {item} {n}");
            h.Execute("keys shift");
            h.OnClient(() => { var e = h.ClientPlayer.Entity; e.ServerPos.SetFrom(e.Pos); });
            h.OnClient(() => client.RequestForgeClick(module, LargeForgeAction.Insert, h.ClientPlayer.InventoryManager.ActiveHotbarSlot));
            h.Pump(); h.Pump();
            h.Execute("keys");
        }

        [Fact]
        public void AForgeInTheCabinBurnsItsCharcoalLitByATorchAndHeatsTheIngot()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Part006_WorkshopTests.Cabin(h);
            var forge = Part006_WorkshopTests.Place(h, cabin, cell, "game:forge");
            Assert.NotNull(forge);
            var module = forge.Value.Id;
            // Charcoal burns above 1000 degrees (its combustible properties): one a click goes to the fuel slot, the ingot to the work slot.
            Insert(h, client, module, "game:charcoal", 4);
            Assert.Equal(3, h.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            Insert(h, client, module, "game:ingot-iron");
            Assert.Equal(1, Forge(h, cabin, module).FuelSlot.StackSize);
            Assert.Equal("ingot-iron", Forge(h, cabin, module).WorkItemStack?.Collectible.Code.Path);
            // Lit by a torch held for two seconds: the client's ignition begin and finish packets (7640, 7641), as its hold on the
            // forge sends them (the host has no mouse to hold).
            h.Execute("hold game:torch-basic-lit-up");
            var address = LargeWorkshopWire.EncodeClose(new LargeWorkshopClientAddress(cabin.CabinIdentity, module, System.Guid.NewGuid()));
            h.OnClient(() => h.Capi.NetworkNative.SendEntityPacket(cabin.EntityId, 7640, address));
            h.Pump();
            h.Tick(40);
            h.OnClient(() => h.Capi.NetworkNative.SendEntityPacket(cabin.EntityId, 7641, address));
            h.Pump();
            Assert.True(Forge(h, cabin, module).IsBurning);
            // 200 ticks are 10 s, a sixth of a game hour: the forge heats the ingot by 1500 degrees an hour.
            h.Tick(200);
            float temperature = h.OnServer(() => { var f = Forge(h, cabin, module); return f.WorkItemStack.Collectible.GetTemperature(h.Server, f.WorkItemStack); });
            Assert.InRange(temperature, 150, 1100);
        }
    }
}
