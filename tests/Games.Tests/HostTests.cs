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
    }
}
