/*
 * Starts the game host, with server and client side by side, and checks through log lines and both
 * sides' class and mod registries that the loaded mods come up cleanly. Each test starts its own
 * host through Hosts.Start, so no state carries over between them, and host.Output is read as a
 * list of log lines.
 */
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
            // Assert.Contains with a string and the Output list needs one whole log line equal to
            // the text, not a substring of a line.
            Assert.Contains("[Server Notification] Registering oneroof components.", host.Output);
            // The same three mappings are checked on the server API and the client API, so a class
            // registered on only one side fails here.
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
            // The match is by substring over every line, so a single host error, logged Error or
            // Fatal, or duplicate registration anywhere in start-up fails the test.
            Assert.DoesNotContain(host.Output, l => l.Contains("[host error]") || l.Contains("Error]") || l.Contains("Fatal]") || l.Contains("registered twice"));
            // Every patch of a game method applies; only the patches of absent mods take their not-found branch.
            Assert.DoesNotContain(host.Output, l => l.Contains("patch skipped") || l.Contains("Failed to resolve members") || l.Contains("unavailable") || l.Contains("patches failed"));
            // Each mod id must appear in the server's mod list and in the client's, so a mod
            // loaded on one side only fails one of the two assertions.
            foreach (var part in new[] { "zenvonix", "talvovex", "lorrotra", "vsquest", "emojime", "gondolacablecar", "oneroof", "universaldisplaylib", "vsradiomod", "vsroofing" })
            {
                Assert.Contains(host.Sapi.ModLoaderNative.ModList, m => m.Info.ModID == part);
                Assert.Contains(host.Capi.ModLoaderNative.ModList, m => m.Info.ModID == part);
            }
            // Systems are matched by their runtime type name, so renaming either class fails this
            // check even if the system still runs.
            foreach (var system in new[] { "GondolaCableCarModSystem", "GondolaRadioCompatibility" })
            {
                Assert.Contains(host.Sapi.ModLoaderNative.SystemList, s => s.GetType().Name == system);
                Assert.Contains(host.Capi.ModLoaderNative.SystemList, s => s.GetType().Name == system);
            }
        }
    }
}
