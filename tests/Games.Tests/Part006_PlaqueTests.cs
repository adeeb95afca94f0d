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
            var cabin = Part006_RideTests.CabinWith(h, "game:hammer-iron", "front-plaque-ap");
            Assert.False(h.OnServer(() => cabin.GetBehavior<EntityBehaviorGondolaAccessories>().Inventory[GondolaCabinModules.FrontPlaqueSlotIndex].Empty));
            return cabin;
        }

        static string Text<T>(Entity e) where T : EntityBehaviorWritingSurface => e.GetBehavior<T>().Text;

        [Fact]
        public void AClickOnTheFrontPlaqueOpensItsEditorAndTheSavedTextReachesServerAndClient()
        {
            var h = Hosts.Start();
            var cabin = CabinWithFrontPlaque(h);
            h.Pump();
            var client = h.Client.GetEntityById(cabin.EntityId);
            Assert.Contains("[dialog opened] GuiDialogTextInput", Part006_RideTests.ClickBox(h, cabin, "front-plaque-ap"));
            h.Execute("type text Summit Express");
            h.Execute("click save");
            h.Tick(2);
            Assert.Contains("gondolafrontplaqueText: \"Summit Express\"", h.Execute($"entity {cabin.EntityId}"));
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
            Assert.DoesNotContain("[dialog opened]", Part006_RideTests.ClickBox(h, cabin, "rear-plaque-ap"));
            // A save is taken once per open: a second save packet (12312) without an open, which only a cheating client sends, is dropped.
            Part006_RideTests.ClickBox(h, cabin, "front-plaque-ap");
            h.Execute("type text Valley");
            h.Execute("click save");
            h.OnClient(() => ((Vintagestory.API.Client.ICoreClientAPI)h.Capi).Network.SendEntityPacket(cabin.EntityId, 12312, System.Text.Encoding.UTF8.GetBytes("Forged")));
            h.Tick(2);
            Assert.Contains("gondolafrontplaqueText: \"Valley\"", h.Execute($"entity {cabin.EntityId}"));
            Assert.Null(h.OnServer(() => Text<EntityBehaviorGondolaRearPlaqueWriting>(cabin)));
        }
    }
}
