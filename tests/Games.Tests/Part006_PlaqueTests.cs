using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    // 006 through the host: writing on the universal cabin's front and rear plaques.
    public class Part006_PlaqueTests
    {
        // A universal cabin with a plaque put in its front-plaque slot (10) by a ctrl-click on that box (the slot names no category: any attachable item).
        static Entity CabinWithFrontPlaque(Host h)
        {
            var cabin = h.Spawn("gondolacablecar:cabin-universal", new Vec3d(512002.5, 110, 512002.5));
            h.Execute("hold game:hammer-iron");
            h.Execute("keys ctrl");
            Part006_RideTests.ClickBox(h, cabin, "front-plaque-ap");
            h.Execute("keys");
            h.Tick(1);
            Assert.False(h.OnServer(() => cabin.GetBehavior<EntityBehaviorGondolaAccessories>().Inventory[GondolaCabinModules.FrontPlaqueSlotIndex].Empty));
            return cabin;
        }

        // The player's selection (server and client) on the cabin's box of that attachment point.
        static void Select(Host h, Entity cabin, string code)
        {
            int index = h.OnServer(() => System.Array.FindIndex(cabin.GetBehavior<EntityBehaviorGondolaSelectionBoxes>().selectionBoxes, b => b.AttachPoint?.Code == code)) + 1;
            Assert.True(index > 0, code);
            h.OnServer(() => h.Player.Entity.EntitySelection = new EntitySelection { Entity = cabin, Position = cabin.Pos.XYZ, SelectionBoxIndex = index });
            h.OnClient(() => h.ClientPlayer.Entity.EntitySelection = new EntitySelection { Entity = h.Client.GetEntityById(cabin.EntityId), Position = cabin.Pos.XYZ, SelectionBoxIndex = index });
        }

        static string Text<T>(Entity e) where T : EntityBehaviorWritingSurface => e.GetBehavior<T>().Text;

        [Fact]
        public void AClickOnTheFrontPlaqueOpensItsEditorAndTheSavedTextReachesServerAndClient()
        {
            var h = Hosts.Start();
            var cabin = CabinWithFrontPlaque(h);
            h.Pump();
            var client = h.Client.GetEntityById(cabin.EntityId);
            Select(h, cabin, "front-plaque-ap");
            Assert.Contains("[dialog opened] GuiDialogTextInput", h.Execute("interact " + cabin.EntityId));
            h.OnClient(() => client.GetBehavior<EntityBehaviorGondolaFrontPlaqueWriting>().Editor.Save("Summit Express"));
            h.Tick(2);
            Assert.Equal("Summit Express", h.OnServer(() => Text<EntityBehaviorGondolaFrontPlaqueWriting>(cabin)));
            Assert.Equal("Summit Express", h.OnClient(() => Text<EntityBehaviorGondolaFrontPlaqueWriting>(client)));
            Assert.Null(h.OnServer(() => Text<EntityBehaviorGondolaRearPlaqueWriting>(cabin)));
            // The client's tesselation (as its renderer's) writes the front text; the rear plaque, not installed, leaves the shape.
            var shape = h.OnClient(() =>
            {
                var s = Shape.TryGet(client.Api, new AssetLocation("gondolacablecar:entity/cabin-universal"));
                client.OnTesselation(ref s, "cabin-universal");
                return s;
            });
            Assert.NotNull(shape.GetElementByName("GondolaFrontPlaqueText", System.StringComparison.Ordinal));
            Assert.Null(shape.GetElementByName("GondolaRearPlaqueText", System.StringComparison.Ordinal));
            Assert.NotNull(h.OnClient(() => client.GetBehavior<EntityBehaviorGondolaFrontPlaqueWriting>().TextTexture));
        }

        [Fact]
        public void AnEmptyPlaqueSlotOpensNoEditorAndASaveWithoutAnOpenIsDropped()
        {
            var h = Hosts.Start();
            var cabin = CabinWithFrontPlaque(h);
            h.Pump();
            var client = h.Client.GetEntityById(cabin.EntityId);
            // The rear plaque's slot is empty: its box opens no editor.
            Select(h, cabin, "rear-plaque-ap");
            Assert.DoesNotContain("[dialog opened]", h.Execute("interact " + cabin.EntityId));
            // A save is taken once per open: the client's second save packet (12312) is dropped.
            Select(h, cabin, "front-plaque-ap");
            h.Execute("interact " + cabin.EntityId);
            h.OnClient(() => client.GetBehavior<EntityBehaviorGondolaFrontPlaqueWriting>().Editor.Save("Valley"));
            h.OnClient(() => ((Vintagestory.API.Client.ICoreClientAPI)h.Capi).Network.SendEntityPacket(cabin.EntityId, 12312, System.Text.Encoding.UTF8.GetBytes("Forged")));
            h.Tick(2);
            Assert.Equal("Valley", h.OnServer(() => Text<EntityBehaviorGondolaFrontPlaqueWriting>(cabin)));
            Assert.Null(h.OnServer(() => Text<EntityBehaviorGondolaRearPlaqueWriting>(cabin)));
        }
    }
}
