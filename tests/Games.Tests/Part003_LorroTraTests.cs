/*
 * Drives a land-claim mod end to end through a scripted game host. Each test starts a host, works
 * the claims window with simulated key presses, clicks and typing, then checks the status text,
 * chat output and the server's claims. Each window action is a host command followed by a few
 * ticks, so the request reaches the server and the reply redraws the window before anything is
 * read. Screen positions are parsed from the host's dialog listing, and map cells become pixel
 * clicks measured from the map's centre. Some tests call the server's Execute directly to check
 * refusals the window never sends, and several restart a host on the same folder to check saving
 * or a second player's view.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ArcanumLib.Gui.Map;
using GameHost;
using LorroTra;
using LorroTra.Client;
using LorroTra.Server;
using LorroTra.Shared;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// Holds no state between tests: each fact starts its own host, so every static helper takes
    /// the host as its first argument.
    /// </summary>
    public class Part003_LorroTraTests
    {
        // The player joins at block 512000, chunk 16000 on both axes.
        const int C = 16000;
        /// <summary>
        /// Reaches the server half of the mod through the server API's mod loader; every direct
        /// Execute and View call in the tests goes through here.
        /// </summary>
        static ClaimsServer Srv(Host h) => h.Sapi.ModLoader.GetModSystem<LorroTraMod>().Server;
        /// <summary>
        /// SingleOrDefault returns null when no claims window is open, so helpers that read the
        /// composer afterwards fail on null; it throws if two are open.
        /// </summary>
        static GuiDialogClaims Window(Host h) => h.Capi.Gui.OpenedGuis.OfType<GuiDialogClaims>().SingleOrDefault();
        /// <summary>
        /// Builds a ClaimAction and runs it on the server as player p, skipping the network and the
        /// window. The out value is dropped, and callers check only the result's LangKey. With no
        /// chunks passed, the action's Chunks list stays as constructed.
        /// </summary>
        static ClaimActionResult Act(Host h, IServerPlayer p, ClaimActionKind kind, string claimId = null, string text = null, string uid = null, int days = 0, params long[] chunks)
        {
            var a = new ClaimAction { Kind = kind, ClaimId = claimId, Text = text, Uid = uid, Days = days };
            a.Chunks.AddRange(chunks);
            return Srv(h).Execute(p, a, out _);
        }
        /// <summary>
        /// Finds a claim's id by name in the server's view for the host's player, centred on chunk
        /// C with radius 8. First throws if no claim of that name is in that view.
        /// </summary>
        static string Id(Host h, string name) => Srv(h).View(h.Player, new ClaimViewRequest { CenterX = C, CenterZ = C, Radius = 8 }).Claims.First(c => c.Name == name).Id;
        // Bob joins from the host, with no client of his own (his own window is a start as Bob on the same data).
        static IServerPlayer Bob(Host h) { h.Execute("join Bob"); return (IServerPlayer)h.Server.PlayerByUid("bobuid"); }
        /// <summary>
        /// Reads ClaimsServer's private registry field by reflection, so renaming that field breaks
        /// every test that uses it. The tests use it to inspect saved bonus data and to edit lease
        /// end times.
        /// </summary>
        static ClaimRegistry Registry(Host h) => (ClaimRegistry)typeof(ClaimsServer).GetField("registry", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Srv(h));
        /// <summary>
        /// Matches on Description, which holds the claim's name; Single throws if no claim or
        /// several claims carry it.
        /// </summary>
        static LandClaim Claim(Host h, string name) => h.Server.Claims.All.Single(c => c.Description == name);
        /// <summary>
        /// Three ticks let the request reach the server and the answer redraw the window before a
        /// test reads the status.
        /// </summary>
        static void Click(Host h, string key) { h.Execute("click " + key); h.Tick(3); }
        /// <summary>
        /// Opens the claims window by its hotkey, with the same three-tick wait as Click.
        /// </summary>
        static void Open(Host h) { h.Execute("key lorrotra"); h.Tick(3); }
        /// <summary>
        /// Every server answer lands in this status line. It fails if the window has been closed.
        /// </summary>
        static string Status(Host h) => Window(h).SingleComposer.GetDynamicText("status").Text;
        // An element's place on the screen, as the dialog listing shows it: x, y, width, height.
        static int[] Place(Host h, string key) => System.Text.RegularExpressions.Regex.Match(h.Execute("dialog"), "\n  " + key + @" \S+ (?:"".*"" )?(\d+),(\d+) (\d+)x(\d+)").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // Clicks the map cells dx, dz chunks from the player's, the map centred on the player and the selection cleared first.
        static void Select(Host h, params (int dx, int dz)[] cells)
        {
            // Centring on the player first makes the cell offsets count from the player's own
            // chunk.
            Click(h, "home");
            // Clearing first keeps cells from an earlier Select out of this one.
            Click(h, "clearsel");
            var map = Place(h, "map");
            // CellPx is one chunk's width in pixels at the current zoom, so zooming out shortens
            // each step.
            int cell = Window(h).SingleComposer.GetChunkGrid("map").CellPx;
            // Clicks the map's centre plus the offset. With the map at 100,50 400x300 and 8-pixel
            // cells, cell (1,0) is clicked at 308,200.
            foreach (var (dx, dz) in cells) h.Execute($"click {map[0] + map[2] / 2 + dx * cell} {map[1] + map[3] / 2 + dz * cell}");
            // One tick lets the window take in the clicks before a name is typed.
            h.Tick(1);
        }
        // A claim made in the window: its cells clicked, its name typed, create pressed.
        static void Create(Host h, string name, params (int, int)[] cells) { Select(h, cells); h.Execute("type newname " + name); Click(h, "create"); }
        // The claim picked in the window's claim list, on a tab.
        static void Pick(Host h, string name, string tab) { Click(h, "claimpick " + Id(h, name)); Click(h, "tabs " + tab); }
        // A destructive button acts on its second click.
        static void Confirm(Host h, string key) { Click(h, key); Click(h, key); }
        // A row of a list in the window (the first by default).
        static void FirstRow(Host h, string key, int row = 0) { var list = Place(h, key); h.Execute($"click {list[0] + 10} {list[1] + 5 + 24 * row}"); h.Tick(3); }
        // A data folder for a host started again on it (as another player).
        static string Dir() { string dir = Path.Combine(Path.GetTempPath(), "lorrotra-" + System.Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

        /// <summary>
        /// Walks the basic flow by hand, without the helpers: open the window, click the centre
        /// cell and the one east of it, name and create the claim, then check the window, the /land
        /// list command and the client's copy of the claims.
        /// </summary>
        [Fact]
        public void ClaimsWindowOpensOnItsHotkeyAndCreatesAClaimFromTheSelectedChunks()
        {
            var h = Hosts.Start("suplayer");
            h.Execute("key lorrotra");
            h.Tick(3);
            // The map's place on the screen, as the dialog listing shows it: its middle is the player's chunk.
            var map = System.Text.RegularExpressions.Regex.Match(h.Execute("dialog"), @"map GuiElementChunkGrid (\d+),(\d+) (\d+)x(\d+)").Groups;
            // The map's middle is x plus half the width, and y plus half the height.
            int x = int.Parse(map[1].Value) + int.Parse(map[3].Value) / 2, y = int.Parse(map[2].Value) + int.Parse(map[4].Value) / 2;
            int cell = Window(h).SingleComposer.GetChunkGrid("map").CellPx;
            h.Execute($"click {x} {y}");
            // One cell east, so the claim covers two chunks side by side.
            h.Execute($"click {x + cell} {y}");
            h.Tick(1);
            h.Execute("type newname Home");
            Click(h, "create");
            Assert.Equal("Claimed Home (2 chunks)", Window(h).SingleComposer.GetDynamicText("status").Text);
            Assert.Contains("Home (2 chunks)", h.Execute("/land list"));
            Assert.Contains(h.Client.Claims.All, c => c.Description == "Home");
            // Escape closes the window, and the host reports the closed dialog.
            Assert.Contains("[dialog closed] GuiDialogClaims", h.Execute("key escape"));
        }
    
        /// <summary>
        /// addchunks adds to the bonus, bonus adds a signed amount, and setchunks replaces it.
        /// Starting from 0: +5 gives 5, -3 gives 2, then setting gives 7.
        /// </summary>
        [Fact]
        public void ClaimsAdminShowsAndChangesBonusChunks()
        {
            var h = Hosts.Start();
            Bob(h);
            // The host's default role allows 100000 chunks and 3 claims, as the first info line
            // shows.
            Assert.Contains("Player1: 0 of 100000 chunks used (0 bonus), 0 of 3 claims", h.Execute("/claimsadmin info Player1"));
            Assert.Contains("Player1: bonus 5 chunks, now 100005 allowed", h.Execute("/claimsadmin addchunks Player1 5"));
            Assert.Contains("Player1: bonus 2 chunks, now 100002 allowed", h.Execute("/claimsadmin bonus Player1 -3"));
            Assert.Contains("Player1: bonus 7 chunks", h.Execute("/claimsadmin setchunks Player1 7"));
            Assert.Contains("(7 bonus)", h.Execute("/claimsadmin info Player1"));
            // A bonus below the role's allowance floors the total at zero; a zero bonus is not kept.
            Assert.Contains("Bob: bonus -20 chunks, now 0 allowed", h.Execute("/claimsadmin setchunks Bob -20"));
            // Setting the bonus to zero removes the entry from the saved bonus table, which the
            // registry shows.
            h.Execute("/claimsadmin setchunks Bob 0");
            Assert.False(Registry(h).Data.BonusChunks.ContainsKey("bobuid"));
        }

        /// <summary>
        /// The player hands a claim to Bob and is then refused a rename; after switching admin mode
        /// on, the rename goes through. The window's check box toggles the mode back off, and a
        /// non-staff request to switch it on is refused.
        /// </summary>
        [Fact]
        public void ClaimsAdminModeGivesStaffFullRightsOnOthersClaims()
        {
            var h = Hosts.Start();
            var bob = Bob(h);
            Open(h);
            Create(h, "Bobs", (0, 5));
            Pick(h, "Bobs", "Settings");
            Click(h, "transfer Bob");
            // Transfer is destructive, so it takes two clicks.
            Confirm(h, "transferbtn");
            Assert.Equal("Handed to Bob", Status(h));
            string id = Id(h, "Bobs");
            // The window offers no settings of a claim the player holds no rights on: only a cheating client asks.
            Assert.Equal("error-nocap-settings", Act(h, h.Player, ClaimActionKind.Rename, id, "Mine").LangKey);
            // The command switches admin mode on for the host's player, which lets the Settings
            // tab act on Bob's claim.
            Assert.Contains("Admin mode on", h.Execute("/claimsadmin admin"));
            Pick(h, "Bobs", "Settings");
            h.Execute("type rename Mine");
            Click(h, "renamebtn");
            Assert.Equal("Renamed to Mine", Status(h));
            Click(h, "adminmode");                               // the window's check box, for staff
            // The check box flips the mode that the command switched on, so it now reads off.
            Assert.Equal("Admin mode off", Status(h));
            // Only staff may switch it on from the window (Bob has no client: his request is sent by the test).
            var a = new ClaimAction { Kind = ClaimActionKind.AdminMode, Use = true };
            // Bob's request is refused with the owner-only key, not with a capability key.
            Assert.Equal("error-owneronly", Srv(h).Execute(bob, a, out _).LangKey);
        }

        /// <summary>
        /// Edits the config on disk and reloads it. The client map layer's policy changes without a
        /// restart, so the reload sends the new policy to the client.
        /// </summary>
        [Fact]
        public void ClaimsAdminReloadReadsTheConfigAndResendsTheMapPolicy()
        {
            var h = Hosts.Start();
            Assert.Equal("Everyone", ClaimsMapLayer.Find(h.Capi).Policy.PlayerClaims);
            string file = Path.Combine(h.Sapi.GetOrCreateDataPath("ModConfig"), "lorrotra.json");
            // A plain text replace: if the file does not hold this exact spacing, nothing changes
            // and the last assert fails.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"Players\": \"Everyone\"", "\"Players\": \"Hidden\""));
            Assert.Contains("ok", h.Execute("/claimsadmin reload"));
            Assert.Equal("Hidden", ClaimsMapLayer.Find(h.Capi).Policy.PlayerClaims);
        }

        [Fact]
        public void PlayersWithoutTheCommandPrivilegeCannotUseClaimsAdmin()
        {
            // A suplayer lacks the command's privilege, so the info line never appears.
            var h = Hosts.Start("suplayer");
            Assert.DoesNotContain("chunks used", h.Execute("/claimsadmin info Player1"));
        }

        /// <summary>
        /// Runs through each refusal in turn: batch size, budget, distance, the gap to another
        /// player's claim, overlap, and finally claim count. The suplayer role here allows 10
        /// chunks and 3 claims.
        /// </summary>
        [Fact]
        public void NewChunksAreHeldToBudgetDistanceGapsAndClaimCount()
        {
            var h = Hosts.Start("suplayer");
            Bob(h);
            Open(h);
            // The window sends every cell clicked, 4 pixels a chunk zoomed out: the server refuses more than 4096 at once.
            for (int i = 0; i < 4; i++) Click(h, "zoomout");
            // 4097 cells in rows 65 wide: i % 65 - 32 runs from -32 to 32, and i / 65 - 32 runs
            // from -32 to 31 (i = 4096 gives (0, 31)), one cell over the limit.
            Create(h, "Huge", Enumerable.Range(0, 4097).Select(i => (i % 65 - 32, i / 65 - 32)).ToArray());
            Assert.Equal("At most 4096 chunks at once", Status(h));
            // Eleven cells in a row pass the ten-chunk budget by one.
            Create(h, "Big", Enumerable.Range(0, 11).Select(i => (i, 0)).ToArray());
            Assert.Equal("11 more chunks would pass your limit (0 of 10 used)", Status(h));
            // Seventeen chunks east is one past the 16-chunk reach.
            Create(h, "Far", (17, 0));
            Assert.Equal("Too far away (at most 16 chunks)", Status(h));
            // The server holds the gaps to a claim Bob makes (the block he stands in, Player1's chunk) after the cell is picked.
            string Near(int dx)
            {
                Select(h, (dx, 0));
                // Bob makes a block claim where he stands, through the land claim steps, after the
                // cell is already picked; the server's check at create time sees the new claim.
                foreach (var line in new[] { "new", "start", "end", "add", "save Hut" }) h.Execute("as Bob /land claim " + line);
                h.Execute("type newname Near");
                Click(h, "create");
                // Bob's claim is freed each time, so the next call starts without it.
                h.Execute("as Bob /land free 0");
                return Status(h);
            }
            // Three chunks away is inside the five-chunk gap.
            Assert.Equal("Too close to Bob's claim (keep 5 chunks)", Near(3));
            // dx 0 is the very chunk Bob's block claim is in.
            Assert.Equal("Overlaps Bob's claim", Near(0));
            // Handing this claim to Bob leaves the player holding none. It lies ten chunks from
            // the row at z = -5, beyond the five-chunk gap.
            Create(h, "Bobs", (0, 5));
            Pick(h, "Bobs", "Settings");
            Click(h, "transfer Bob");
            Confirm(h, "transferbtn");
            Click(h, "tabs Area");
            // The player's own claims two chunks apart are not held to the gap, so the fourth, C3,
            // is refused only for the count.
            for (int i = 0; i < 3; i++) Create(h, "C" + i, (2 * i, -5));
            Create(h, "C3", (6, -5));
            Assert.Equal("You may have at most 3 claims", Status(h));
        }

        /// <summary>
        /// Two renames sent with no tick between them arrive at the same game moment; the second is
        /// refused and the first is kept.
        /// </summary>
        [Fact]
        public void ActionsFasterThanTheThrottleAreRefused()
        {
            var h = Hosts.Start("suplayer");
            Open(h);
            Create(h, "Home", (0, 0));
            Pick(h, "Home", "Settings");
            h.Execute("type rename A");
            h.Execute("click renamebtn");
            h.Execute("type rename B");
            h.Execute("click renamebtn");                       // no game time has passed
            h.Tick(2);
            Assert.Equal("Too fast, try again", Status(h));
            // The claim now carries the first name, so the lookup is by "A".
            Assert.Equal("A", Claim(h, "A").Description);
        }

        /// <summary>
        /// A chunk added between two of the player's own claims merges them, and removing it splits
        /// them again. A rename and a delete follow, and a block claim is then widened to whole
        /// chunks.
        /// </summary>
        [Fact]
        public void AddingMergesRegionsRemovingSplitsThemAndConvertWidensBlockClaims()
        {
            var h = Hosts.Start("suplayer");
            Open(h);
            Create(h, "A", (0, 0));
            Create(h, "B", (2, 0));
            Pick(h, "A", "Area");
            Select(h, (1, 0));
            // Chunk 1 touches A at 0 and B at 2, so adding it joins both into one three-chunk
            // claim.
            Click(h, "addchunks");
            Assert.Equal("Added 1 chunks, joining 2 claims", Status(h));
            Assert.Equal(3, ChunkMath.ChunkCount(Claim(h, "A")));
            Select(h, (1, 0));
            // Removing the middle chunk leaves two unconnected pieces, and each becomes its own
            // claim.
            Click(h, "remchunks");
            Assert.Equal("Removed 1 chunks, split into 2 claims", Status(h));
            Assert.Equal(2, h.Server.Claims.All.Count);
            Pick(h, "A", "Settings");
            h.Execute("type rename Home");
            Click(h, "renamebtn");
            Assert.Equal("Renamed to Home", Status(h));
            Confirm(h, "delete");
            Assert.Equal("Deleted Home", Status(h));

            foreach (var line in new[] { "new", "start", "end", "add", "save Shed" }) h.Execute("/land claim " + line);   // a block claim of the block the player stands in
            Click(h, "home");                                    // the map asks the server for its view again
            h.Tick(3);
            Pick(h, "Shed", "Area");
            // Convert is destructive, so it takes two clicks; it turns the block claim into a
            // chunk claim.
            Confirm(h, "convert");
            Assert.Equal("Converted to 1 chunks", Status(h));
            Assert.True(ChunkMath.IsAligned(Claim(h, "Shed"), 256));
        }

        /// <summary>
        /// Splitting a claim gives the new piece the claim's name with the next number. The piece
        /// keeps the original's everyone flags.
        /// </summary>
        [Fact]
        public void APieceSplitOffTakesTheNextNumberOfTheClaimsName()
        {
            var h = Hosts.Start("suplayer");
            Bob(h);
            Open(h);
            Create(h, "Home", (0, 0), (1, 0), (2, 0));
            Pick(h, "Home", "Settings");
            Click(h, "ev0");                                     // everyone may open doors
            Pick(h, "Home", "Area");
            Select(h, (1, 0));
            Click(h, "remchunks");
            Assert.Contains(": Home 2 (1 chunks)", h.Execute("/land list"));
            // Both pieces keep the everyone flags: Bob opens a door on either.
            foreach (int dx in new[] { 0, 2 })
            {
                // A door 5 blocks into chunks C and C+2: for dx = 2 that is x = 16002 * 32 + 5 =
                // 512069.
                h.Execute($"place game:door-closed {(C + dx) * 32 + 5} 110 {C * 32 + 5}");
                Assert.Contains("[host] Bob used game:door-closed", h.Execute($"as Bob use {(C + dx) * 32 + 5} 110 {C * 32 + 5}"));
            }
        }

        /// <summary>
        /// Members, roles, groups and transfer are checked over two sessions: first as the owner,
        /// then as Bob on the same saved world.
        /// </summary>
        [Fact]
        public void MembersGroupsAndTransferFollowTheHoldersCaps()
        {
            string dir = Dir();
            // A fixed data folder, so the second host reads the same claims and groups.
            var h = Host.Start(dir, playerRole: "suplayer");
            var bob = Bob(h);
            Open(h);
            Create(h, "Home", (0, 0));
            string id = Id(h, "Home");
            var chest = new BlockPos(C * 32 + 5, 110, C * 32 + 5);
            h.Execute($"place game:labeledchest-east {chest.X} {chest.Y} {chest.Z}");
            h.Execute($"place game:door-closed {chest.X - 1} {chest.Y} {chest.Z}");
            // Before being given any rights, Bob is refused by the claim.
            Assert.Contains("[host] Bob cannot use game:labeledchest-east: claimed", h.Execute($"as Bob use {chest.X} {chest.Y} {chest.Z}"));
            Pick(h, "Home", "Access");
            Click(h, "addname Bob");
            Click(h, "addmember");
            Assert.Equal("Added Bob", Status(h));
            Assert.Contains("[host] Bob used game:labeledchest-east", h.Execute($"as Bob use {chest.X} {chest.Y} {chest.Z}"));
            // A new member gets use and traverse, not build.
            Assert.Equal(EnumBlockAccessFlags.Use | EnumBlockAccessFlags.Traverse, Claim(h, "Home").PermittedPlayerUids["bobuid"]);
            // A plain member may not rename the claim.
            Assert.Equal("error-nocap-settings", Act(h, bob, ClaimActionKind.Rename, id, "Bobs").LangKey);
            // Bob's row is the only row, the first in the members list.
            FirstRow(h, "members");
            Click(h, "role2");                                   // Manager: members and settings
            Click(h, "savemember");
            Assert.Equal("Changed Bob", Status(h));
            var grp = new ClaimAction { Kind = ClaimActionKind.SetGroup, ClaimId = id, Text = "Guild", Access = AccessLevel.Use };
            // The group does not exist yet, so setting it is refused with the no-group key.
            Assert.Equal("error-nogroup", Srv(h).Execute(bob, grp, out _).LangKey);
            h.Execute("/gcreate Guild");
            h.Execute("/ginvite Guild Bob");
            Assert.Contains("[to Bob] You joined Guild", h.Execute("as Bob /gjoin Guild"));
            Pick(h, "Home", "Settings");
            Click(h, "grouppick Guild");
            Click(h, "groupaccess Use");
            Click(h, "groupset");
            Assert.Equal("Group Guild set", Status(h));
            Click(h, "tabs Area");
            Create(h, "Gift", (0, 5));
            Pick(h, "Gift", "Settings");
            Click(h, "transfer Bob");
            Confirm(h, "transferbtn");
            Assert.Equal("Handed to Bob", Status(h));
            Assert.Contains("[to Bob] Your claims:\n0: Gift (1 chunks)", h.Execute("as Bob /land list"));
            // After the handover, the former owner may not delete the claim.
            Assert.Equal("error-owneronly", Act(h, h.Player, ClaimActionKind.Delete, Id(h, "Gift")).LangKey);
            // Stopping saves the world, so the restarted host reads it back.
            h.Stop();

            // Bob's own window: the host started again on the same data as Bob.
            h = Host.Start(dir, playerRole: "suplayer", playerName: "Bob");
            // Carl joins so that Bob, now a manager, can add him.
            h.Execute("join Carl");
            Open(h);
            Pick(h, "Home", "Settings");
            h.Execute("type rename Hall");
            Click(h, "renamebtn");
            Assert.Equal("Renamed to Hall", Status(h));
            Pick(h, "Hall", "Access");
            Click(h, "addname Carl");
            Click(h, "addmember");
            Assert.Equal("Added Carl", Status(h));
            // Carl's row comes second, after Bob's.
            FirstRow(h, "members", 1);
            Assert.Matches("role2 ArcanumButton \"Manager\" \\S+ \\S+ disabled", h.Execute("dialog"));   // a manager gives no rights
            var caps = new ClaimAction { Kind = ClaimActionKind.SetMember, ClaimId = id, Uid = "bobuid", Access = AccessLevel.All, Caps = ClaimCaps.Members | ClaimCaps.Area };
            // Bob, a manager, asks to give himself all access plus Members and Area caps; the
            // request is refused with the delegate key.
            Assert.Equal("error-nocap-delegate", Srv(h).Execute(h.Player, caps, out _).LangKey);
            Pick(h, "Hall", "Settings");
            // Leaving is destructive, so it takes two clicks; it drops Bob's own membership.
            Confirm(h, "leave");
            Assert.Equal("You left the claim", Status(h));
            h.Execute("key escape");
            // The door at chest.X - 1 still opens for Bob after he left, through the group's Use
            // access.
            h.Execute($"use {chest.X - 1} {chest.Y} {chest.Z}");
            Assert.Contains("game:door-opened", h.Execute($"look {chest.X - 1} {chest.Y} {chest.Z}"));   // as one of the group
        }

        /// <summary>
        /// A plot is carved out of a claim, rented with a two-day lease, extended, evicted, refused
        /// for requests the window never sends, and dissolved back into the claim.
        /// </summary>
        [Fact]
        public void PlotsAreCarvedRentedExtendedEvictedAndDissolved()
        {
            var h = Hosts.Start("suplayer");
            Bob(h);
            Open(h);
            Create(h, "City", (0, 0), (1, 0), (2, 0));
            Pick(h, "City", "Plots");
            Select(h, (2, 0));
            h.Execute("type plotname Shop");
            Click(h, "carve");
            Assert.Equal("Plot Shop made (1 chunks)", Status(h));
            // Carving takes the chunk out of City: 3 - 1 = 2.
            Assert.Equal(2, ChunkMath.ChunkCount(Claim(h, "City")));
            FirstRow(h, "plots");
            Click(h, "tenant Bob");
            h.Execute("type days 2");
            // The rent click's own output carries Bob's message, so it is checked before the
            // ticks.
            Assert.Contains("[to Bob] You now rent the plot Shop in City", h.Execute("click rent"));
            h.Tick(3);
            Assert.Equal("Rented to Bob for 2 days", Status(h));
            Assert.True(Claim(h, "Shop").PermittedPlayerUids.ContainsKey("bobuid"));
            Click(h, "extend");
            Assert.Equal("Lease of Bob extended by 2 days", Status(h));
            // Two days plus the two added gives 4 days left.
            Assert.Contains("row 0 \"Bob, 4 days left\"", h.Execute("dialog"));     // the tenants list
            Confirm(h, "evict");
            Assert.Equal("Bob evicted", Status(h));
            Assert.False(Claim(h, "Shop").PermittedPlayerUids.ContainsKey("bobuid"));
            // The window rents only plots and extends only timed leases: a cheating client's requests.
            Assert.Equal("error-notplot", Act(h, h.Player, ClaimActionKind.SetTenant, Id(h, "City"), "Bob", days: 2).LangKey);
            // A tenant set with zero days gets a lease with no end, so extending it is refused.
            Act(h, h.Player, ClaimActionKind.SetTenant, Id(h, "Shop"), "Bob");
            Assert.Equal("error-lease-open", Act(h, h.Player, ClaimActionKind.ExtendLease, Id(h, "Shop"), days: 3).LangKey);
            Confirm(h, "dissolve");
            Assert.Equal("Plot Shop dissolved", Status(h));
            // Dissolving gives the chunk back: 2 + 1 = 3.
            Assert.Equal(3, ChunkMath.ChunkCount(Claim(h, "City")));
        }

        /// <summary>
        /// A one-day lease whose end is moved into the past is ended by the periodic check: Bob is
        /// messaged and loses his access.
        /// </summary>
        [Fact]
        public void ExpiredLeasesAreEndedOnTheSlowTick()
        {
            var h = Hosts.Start("suplayer");
            Bob(h);
            Open(h);
            Create(h, "City", (0, 0), (1, 0));
            Pick(h, "City", "Plots");
            Select(h, (1, 0));
            h.Execute("type plotname Shop");
            Click(h, "carve");
            FirstRow(h, "plots");
            Click(h, "tenant Bob");
            h.Execute("type days 1");
            Click(h, "rent");
            // A lease runs in days of real time: the test moves its end into the past.
            Registry(h).Get(Claim(h, "Shop")).Leases()["bobuid"].Until = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
            // Running 600 ticks reaches the slow tick, which ends the lease and messages the
            // tenant.
            Assert.Contains("[to Bob] Your lease of Shop has ended", h.Execute("tick 600"));
            Assert.False(Claim(h, "Shop").PermittedPlayerUids.ContainsKey("bobuid"));
        }

        /// <summary>
        /// The map-borders setting is flipped by the window's check box and by its own hotkey, and
        /// the layer names a claim on hover only once its chunk is explored.
        /// </summary>
        [Fact]
        public void MapBordersHotkeyTogglesTheLayerWhichNamesExploredClaims()
        {
            var h = Hosts.Start("suplayer");
            Open(h);
            Create(h, "Home", (0, 0));
            var layer = ClaimsMapLayer.Find(h.Capi);
            // The layer starts shown, so the check box hides it.
            Click(h, "mapborders");                              // the window's check box
            Assert.False(layer.Shown);
            h.Execute("key escape");
            Assert.Contains("Claim borders shown on the map", h.Execute("key lorrotra-mapborders"));
            Assert.True(layer.Shown);
            // The game's world map is not in the stand-in: the test hovers the layer on a map element of its own.

            var map = new GuiElementMap(h.Capi, ElementBounds.Fixed(0, 0, 500, 500)) { CurrentBlockViewBounds = new Cuboidd(C * 32 - 100, 0, C * 32 - 100, C * 32 + 400, 256, C * 32 + 400) };
            string Hover() { var sb = new StringBuilder(); layer.OnMouseMoveClient(new MouseEvent(110, 110), map, sb); return sb.ToString().Trim(); }
            // Before the chunk is explored, hovering shows nothing.
            Assert.Equal("", Hover());
            // Marks chunk C,C explored on the game's chunk map layer, which the claims layer
            // consults before naming a claim.
            h.Capi.ModLoader.GetModSystem<WorldMapManager>().MapLayers.OfType<ChunkMapLayer>().Single().OnChunkExplored(C, C);
            Assert.Equal("Home – owned by Player1", Hover());
            // Render is called only to show that it runs without throwing.
            layer.Render(map, 0.05f);
        }

        /// <summary>
        /// The everyone flags are switched on one by one, and each opens only its kind of block to
        /// a non-member. The same rules are then checked from Bob's own client, where a block
        /// outside both flags, or a break, is still refused.
        /// </summary>
        [Fact]
        public void EveryoneFlagsOpenDoorsAndContainersOfAClaimOnBothSides()
        {
            string dir = Dir();
            var h = Host.Start(dir, playerRole: "suplayer");
            Bob(h);
            Open(h);
            Create(h, "Home", (0, 0));
            var chest = new BlockPos(C * 32 + 5, 110, C * 32 + 5);
            h.Execute($"place game:labeledchest-east {chest.X} {chest.Y} {chest.Z}");
            h.Tick(1);
            h.Execute($"place game:door-closed {chest.X + 1} {chest.Y} {chest.Z}");
            Assert.Contains("[host] Bob cannot use game:labeledchest-east: claimed", h.Execute($"as Bob use {chest.X} {chest.Y} {chest.Z}"));
            Assert.Contains("[host] Bob cannot use game:door-closed: claimed", h.Execute($"as Bob use {chest.X + 1} {chest.Y} {chest.Z}"));
            Pick(h, "Home", "Settings");
            Click(h, "ev0");                                     // everyone may open doors
            Assert.Contains("[host] Bob used game:door-closed", h.Execute($"as Bob use {chest.X + 1} {chest.Y} {chest.Z}"));
            // The door flag leaves containers closed.
            Assert.Contains("[host] Bob cannot use game:labeledchest-east: claimed", h.Execute($"as Bob use {chest.X} {chest.Y} {chest.Z}"));
            Click(h, "ev1");                                     // everyone may open containers
            h.Tick(2);
            Assert.Contains("[host] Bob used game:labeledchest-east", h.Execute($"as Bob use {chest.X} {chest.Y} {chest.Z}"));
            h.Stop();
            // On Bob's own client (the host started again as him) his use asks his client's rules, from the flags packet, then the server's.
            h = Host.Start(dir, playerRole: "suplayer", playerName: "Bob");
            // As Bob, using the chest passes both the client's and the server's checks.
            Assert.DoesNotContain("cannot", h.Execute($"use {chest.X} {chest.Y} {chest.Z}"));
            // The air above the chest is neither a door nor a container, so neither flag covers
            // it.
            Assert.Contains("[host] Bob cannot use game:air: claimed", h.Execute($"use {chest.X} {chest.Y + 1} {chest.Z}"));
            // The flags allow use, not breaking.
            Assert.Contains("[host] Bob cannot break game:labeledchest-east: claimed", h.Execute($"break {chest.X} {chest.Y} {chest.Z}"));
        }

        /// <summary>
        /// The land list shows a chunk claim's size in chunks and a block claim's size in m³, and
        /// /land free 0 removes the first one listed.
        /// </summary>
        [Fact]
        public void LandListShowsChunkClaimsInChunks()
        {
            var h = Hosts.Start();
            Open(h);
            Create(h, "Home", (0, 0), (1, 0));
            // Teleports to x chunk C+5 at height 100, the block claim's first corner.
            h.Execute($"/tp {(C + 5) * 32} 100 {C * 32}");
            h.Execute("/land claim new");
            h.Execute("/land claim start");
            // The second corner is 9 blocks further on each axis: a 10 by 10 by 10 box, 1000 m³.
            h.Execute($"/tp {(C + 5) * 32 + 9} 109 {C * 32 + 9}");
            h.Execute("/land claim end");
            h.Execute("/land claim add");
            Assert.Contains("Claim Shed saved (1000 m³)", h.Execute("/land claim save Shed"));
            string output = h.Execute("/land list");
            Assert.Contains("Home (2 chunks)", output);
            Assert.Contains("Shed (1000 m³)", output);
            // Index 0 is Home, the first claim listed.
            Assert.Contains("Ok, claim Home (2 chunks) removed", h.Execute("/land free 0"));
        }

        /// <summary>
        /// A config with only the key MaxChunksByRole is read, and the config is rewritten with the
        /// key DefaultChunks. The bonus, the claim, its everyone flag and the group rights all come
        /// back after a restart on the same folder.
        /// </summary>
        [Fact]
        public void BonusAndClaimRecordsAreSavedWithTheWorldAndOldConfigKeysAreRead()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lorrotra-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            // The admin allowance, set to 7 through the key MaxChunksByRole, gives the limit the
            // first info line shows.
            File.WriteAllText(Path.Combine(dir, "ModConfig", "lorrotra.json"), "{\"MaxChunksByRole\": {\"admin\": 7}}");
            var h = Host.Start(dir);
            Assert.Contains("0 of 7 chunks used", h.Execute("/claimsadmin info Player1"));
            h.Execute("/claimsadmin addchunks Player1 2");
            h.Execute("join Bob");
            h.Execute("/gcreate Guild");
            h.Execute("/ginvite Guild Bob");
            h.Execute("as Bob /gjoin Guild");
            Open(h);
            Create(h, "Home", (0, 0));
            Pick(h, "Home", "Settings");
            Click(h, "ev1");                                     // everyone may open containers
            Click(h, "grouppick Guild");
            Click(h, "groupaccess Use");
            Click(h, "groupset");
            h.Stop();
            // After the stop, the config file holds the key DefaultChunks.
            Assert.Contains("\"DefaultChunks\"", File.ReadAllText(Path.Combine(dir, "ModConfig", "lorrotra.json")));
            // Reads the raw save entry as JSON: the first record's owner is the host's player.
            var saved = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(h.Server.SaveGameNative.GetData("lorrotra:claims")));
            Assert.Equal(h.Player.PlayerUID, (string)saved["Data"]["Records"][0]["OwnerUid"]);

            // The claim is kept in the save game, and its record (the everyone flag) with it.
            var again = Host.Start(dir);
            // An allowance of 7 plus 2 bonus gives 9, and Home uses 1.
            Assert.Contains("1 of 9 chunks used (2 bonus)", again.Execute("/claimsadmin info Player1"));
            Assert.Contains("0: Home (1 chunks)", again.Execute("/land list"));
            // Bob gets the allowance of 10.
            Assert.Contains("Bob: 0 of 10 chunks used", again.Execute("/claimsadmin info Bob"));   // Bob offline, known from the save
            again.Execute("join Bob");
            var chest = new BlockPos(C * 32 + 5, 110, C * 32 + 5);
            again.Execute($"place game:labeledchest-east {chest.X} {chest.Y} {chest.Z}");
            Assert.Contains("[host] Bob used game:labeledchest-east", again.Execute($"as Bob use {chest.X} {chest.Y} {chest.Z}"));
            // The groups are kept with the save: Bob uses the door as one of Guild, and a group made now takes none of its rights.
            again.Execute($"place game:door-closed {chest.X - 1} {chest.Y} {chest.Z}");
            // Bob's use opens the door, which is why Carl next meets it open.
            Assert.Contains("[host] Bob used game:door-closed", again.Execute($"as Bob use {chest.X - 1} {chest.Y} {chest.Z}"));
            foreach (var line in new[] { "/gcreate Crew", "join Carl", "/ginvite Crew Carl", "as Carl /gjoin Crew" }) again.Execute(line);
            // Carl's group Crew was made after the restart and holds none of Guild's rights, so he
            // is refused.
            Assert.Contains("[host] Carl cannot use game:door-opened: claimed", again.Execute($"as Carl use {chest.X - 1} {chest.Y} {chest.Z}"));
        }
    }
}
