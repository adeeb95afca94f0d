/*
 * Checks guards that keep one failing piece of client code from taking more down with it: a broken
 * mechanical render device, map chunk work on background threads, the name tag HUD and the world
 * map dialog. Each test starts its own host and, where it reads the log, first takes Output.Count
 * as a mark so that OutputSince returns only what its own steps wrote. The last test patches a
 * method of this class under a Harmony id and checks that the client's periodic scan reports that
 * owner to the server exactly once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Client.NoObf;
using Xunit;

namespace Games.Tests
{
    public class Part001_SafetyTests
    {
        [Fact]
        public void MechRenderDropsOnlyTheBrokenDeviceAndTheFrameCompletes()
        {
            var h = Hosts.Start();
            // Two cable extruders, each turned by a rotor at its back: the client's mechanical renderer draws both.
            foreach (int x in new[] { 512006, 512010 })
            {
                h.Execute($"place gondolacablecar:cableextruder-north {x} 100 512006");
                h.Execute($"place game:windmillrotor-south {x} 100 512007");
            }
            h.Execute("tick 4");
            // The broken rotor leaves its extruder in the renderer with no network: its angle throws, the others' frame goes on.
            int from = h.Output.Count;
            // Breaking the rotor at x 512010, z 512007 leaves the extruder in front of it at x
            // 512010, z 512006, which is the position the removal message must name.
            h.Execute("break 512010 100 512007");
            h.Execute("tick 4");
            string output = h.OutputSince(from);
            Assert.Contains("[MechRenderSafety] Removed broken mechanical render device at 512010, 100, 512006", output);
            // The extruder at x 512006 keeps its rotor, so its position must never show up,
            // proving only the broken device was dropped.
            Assert.DoesNotContain("512006, 100, 512006", output);
            // No renderer exception may reach the log, which shows the rest of the frame went on.
            Assert.DoesNotContain("Exception in a renderer", output);
        }

        [Fact]
        public void MapChunkPacketsAndChunkUnloadsWaitForTheMapChunksLockOtherPacketsDoNot()
        {
            var h = Hosts.Start();
            h.Pump();
            var game = h.Client;
            // Only the map chunk packet, for column (-3, 7), should need the lock; the inventory
            // packet stands for any other kind of packet.
            var mapChunk = new Packet_Server { Id = Packet_Server.MapChunkId, MapChunk = new Packet_MapChunk { ChunkX = -3, ChunkZ = 7 } };
            var inventory = new Packet_Server { Id = Packet_Server.InventoryContentsId, InventoryContents = new Packet_InventoryContents { InventoryId = "none-x" } };

            Task process, other, unload;
            // The lock is taken on the client's MapChunks dictionary itself, so the packet
            // handling under test must lock on that same object for the map chunk task to block
            // while the inventory task finishes within 2 s.
            lock (game.WorldMap.MapChunks)
            {
                process = Task.Run(() => game.NetworkProcess.ProcessInBackground(mapChunk));
                other = Task.Run(() => game.NetworkProcess.ProcessInBackground(inventory));
                Assert.True(other.Wait(2000));
                Assert.False(process.Wait(300));
            }
            // After release the map chunk task must finish within 2 s and its column index must be
            // in the dictionary.
            Assert.True(process.Wait(2000));
            Assert.True(game.WorldMap.MapChunks.ContainsKey(ClientWorldMap.ColumnIndex(-3, 7)));

            lock (game.WorldMap.MapChunks)
            {
                // Unloading the same column must block on the same lock, then leave the dictionary
                // empty once released.
                unload = Task.Run(() => game.UnloadChunks.HandleChunkUnload(-3, 7));
                Assert.False(unload.Wait(300));
            }
            Assert.True(unload.Wait(2000));
            Assert.Empty(game.WorldMap.MapChunks);
        }
    
        [Fact]
        public void NameTagHudSwallowsOnlyANullReferenceAndLogsIt()
        {
            var h = Hosts.Start();
            h.Pump();
            // The entity is built by hand and never spawned; it exists only for the HUD to find
            // among the client's loaded entities.
            var entity = new EntityAgent { EntityId = 987654 };
            entity.AddBehavior(new EntityBehaviorNameTag(entity));
            entity.Properties.Client = null;    // a tagged entity whose client properties never loaded
            int from = h.Output.Count;
            // The HUD renders on the client thread with the entity present for that one call, and
            // finally removes it again even if rendering throws, so no later frame sees it.
            h.OnClient(() =>
            {
                h.Capi.World.LoadedEntities[entity.EntityId] = entity;
                try { new Vintagestory.Client.NoObf.HudEntityNameTags(h.Capi).OnRenderGUI(0.05f); }
                finally { h.Capi.World.LoadedEntities.Remove(entity.EntityId); }
            });
            // Reaching this line means OnRenderGUI returned, so the null reference was caught
            // inside the HUD and logged there.
            Assert.Contains("[HudSafety] Suppressed NRE in HudEntityNameTags.OnRenderGUI", h.OutputSince(from));
        }

        [Fact]
        public void WorldMapComposeSwallowsAStaleTabIndexButNotOtherFaults()
        {
            var h = Hosts.Start();
            h.Pump();
            h.OnClient(() =>
            {
                // With one tab in the list, a selected tab of 2 is out of range and must compose
                // without throwing, while a null tab list must still throw a
                // NullReferenceException, so the guard catches only the stale index.
                new GuiDialogWorldMap(h.Capi, new List<string> { "terrain" }) { selectedTab = 2 }.ComposeDialog(EnumDialogType.Dialog);
                Assert.Throws<NullReferenceException>(() => new GuiDialogWorldMap(h.Capi, null).ComposeDialog(EnumDialogType.Dialog));
            });
        }
    
        /// <summary>
        /// NoInlining keeps Menu a real call that Harmony can patch and the scan can find in the
        /// patch list.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int Menu() => 1;
        /// <summary>
        /// An empty postfix: only the existence of the patch and its owner id matter to the scan.
        /// </summary>
        static void MenuPostfix() { }

        [Fact]
        public void ClientSignatureScanReportsAModMenuHarmonyOwnerToTheServerOnce()
        {
            var h = Hosts.Start();
            h.Pump();
            int from = h.Output.Count;
            // A mod menu of the client, which patches under its Harmony id.
            var menu = new HarmonyLib.Harmony("com.sampledev.modmenu");
            menu.Patch(typeof(Part001_SafetyTests).GetMethod(nameof(Menu)), postfix: new HarmonyLib.HarmonyMethod(typeof(Part001_SafetyTests), nameof(MenuPostfix)));
            try
            {
                // Splitting the wait shows that no report exists before the first scan and that
                // one appears after it; finally removes the patch whatever happens.
                h.Tick(300);
                Assert.DoesNotContain("[ClientSignature]", h.OutputSince(from));       // the first scan waits 20 s after the world loads
                h.Tick(200);
            }
            finally { menu.UnpatchAll("com.sampledev.modmenu"); }
            // The maker's server mod logs the report.
            Assert.Single(h.OutputSince(from).Split('\n'), l => l.EndsWith("[ClientSignature] Player1 reported: harmony:com.sampledev.modmenu x1 on Part001_SafetyTests.Menu"));
        }
    }
}
