using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    public class HostTests
    {
        [Fact]
        public void OneRoofStartsAndRegistersItsClasses()
        {
            var host = Hosts.Start();
            Assert.Contains("[Server Notification] Registering oneroof components.", host.Output);
            foreach (var api in new Vintagestory.Common.CoreAPIBase[] { host.Sapi, host.Capi })
            {
                Assert.Equal(typeof(oneroof.src.OneRoofBlock), api.ClassRegistryNative.BlockClassToTypeMapping["oneroof"]);
                Assert.Equal(typeof(oneroof.src.OneRoofEntity), api.ClassRegistryNative.BlockEntityClassToTypeMapping["oneroof"]);
                Assert.Equal(typeof(oneroof.src.OneRoofEntityFill), api.ClassRegistryNative.BlockEntityClassToTypeMapping["oneroof-fill"]);
            }
        }

        [Fact]
        public void EveryPartStartsOnBothSidesWithoutErrorOrNameClash()
        {
            var host = Hosts.Start();
            Assert.DoesNotContain(host.Output, l => l.Contains("[host error]") || l.Contains("Error]") || l.Contains("Fatal]") || l.Contains("registered twice"));
            foreach (var part in new[] { "oneroof", "talvovex", "lorrotra", "emojime", "universaldisplaylib", "vsradiomod", "vsroofing", "vsquest" })
            {
                Assert.Contains(host.Sapi.ModLoaderNative.ModList, m => m.Info.ModID == part);
                Assert.Contains(host.Capi.ModLoaderNative.ModList, m => m.Info.ModID == part);
            }
        }
    }
}
