/*
 * Exercises the player's screens of the quest mod through the game host. Icons are drawn onto real
 * Cairo image surfaces and judged by their pixels. Dialogs are opened by chat commands, hotkeys or
 * quest actions, then driven with the host's click, type and tick lines and read back from its
 * textual "dialog" dump and output log. Draw is the shared helper for the icon tests. OpenDialog
 * and ItemIndex look up the client's open windows on the client thread. Every test starts a host
 * before it touches a registry or a mod system.
 */
using System.Linq;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using GameHost;
using Vintagestory.GameContent;
using VsQuest;
using VsQuest.Gui;
using VsQuest.Gui.PlayerProfile;
using VsQuest.Gui.RadialMenu;
using Vintagestory.API.Client;
using Xunit;

namespace Games.Tests
{
    /// <summary>The player's screens of 004_VsQuest: vector icons, profile, journal, radial menu, rune case, promo code, quiz.</summary>
    public class Part004_ScreensTests
    {
        /// <summary>Draws the icon on a 64 px surface; returns the pixels that are not transparent and the first opaque pixel.</summary>
        static (int painted, byte[] first) Draw(string code, RGBA color, bool presetSource = false)
        {
            // Argb32 keeps each pixel in four native-endian bytes, which on little-endian machines
            // read B, G, R, A; the counting below treats byte 3 of each pixel as alpha and the
            // colour checks compare bytes in that order.
            using var surface = new ImageSurface(Format.Argb32, 64, 64);
            // The context is disposed in its own block so that all drawing has ended before the
            // surface is flushed and read.
            using (var ctx = new Context(surface))
            {
                // Opaque blue becomes the context's current source before the icon draws, so a
                // test can see whether the icon keeps that colour or sets its own.
                if (presetSource) ctx.SetSourceRGBA(0, 0, 1, 1);
                // An unknown key fails the test right here, so every later pixel count belongs to
                // a registered icon.
                Assert.True(CustomIconRegistry.TryDraw(code, ctx, 32, 32, 48, color));
            }
            // Flush writes any pending drawing into the surface memory before Data is read.
            surface.Flush();
            var data = surface.Data;
            // Counts every pixel with non-zero alpha, including partly covered antialiased edges.
            var px = Enumerable.Range(0, data.Length / 4).Where(i => data[i * 4 + 3] != 0).ToList();
            // Only pixels with full alpha are kept for the colour check: Cairo stores
            // premultiplied colour, so an edge pixel of pure red at alpha 128 holds roughly 128 in
            // its red byte and would not match.
            var opaque = px.Where(i => data[i * 4 + 3] == 255).ToList();
            // Scan order is row by row from the top left, so "first" is the topmost, then
            // leftmost, fully opaque pixel; null means the icon left no fully opaque pixel.
            return (px.Count, opaque.Count == 0 ? null : data.Skip(opaque[0] * 4).Take(4).ToArray());
        }

        [Fact]
        public void IconKeyIconsDrawOnARealCairoSurfaceUnderEachOfTheirKeys()
        {
            Hosts.Start();
            // Pure red with full alpha, so an opaque pixel must read 0, 0, 255, 255 in byte order.
            var (painted, first) = Draw("vsquest:profile-crown", new RGBA(1, 0, 0, 1));
            // More than 50 painted pixels rules out an icon that draws only a speck.
            Assert.True(painted > 50);
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, first);   // BGRA: red
            Assert.True(Draw("encounter:sand-timer", new RGBA(1, 1, 1, 1)).painted > 50);   // third key of the hourglass
            // A missing key returns false without touching the context, which is why a null
            // context and a default colour are enough here.
            Assert.False(CustomIconRegistry.TryDraw("vsquest:no-such-icon", null, 0, 0, 10, default));
        }

        [Fact]
        public void EveryIconKeyIconOfThePartsDrawsSomething()
        {
            Hosts.Start();
            // Reflection gathers every IconKeyAttribute on the types of the two assemblies and
            // keeps only the first key of each, since the other keys of one attribute name the
            // same icon.
            var keys = new[] { typeof(VsQuest.QuestSystem).Assembly, typeof(zenvonix.Core.ModuleLoader).Assembly }
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetCustomAttributes(typeof(IconKeyAttribute), false).Cast<IconKeyAttribute>())
                .Select(k => k.Keys[0]).ToList();
            // Guards against the scan finding nothing, which would let the next assertion pass
            // with no icon drawn.
            Assert.True(keys.Count > 100);
            // Each key is drawn with a preset opaque source; the Where collects the keys that
            // painted nothing at all, so a failure lists exactly the broken icons.
            Assert.Empty(keys.Where(k => Draw(k, new RGBA(1, 1, 1, 1), presetSource: true).painted == 0));
        }

        [Fact]
        public void CustomIconsConfigBuildsIconsFromTemplatesAndSkipsUnknownTemplates()
        {
            // The JSON asset is put in place before the host starts: one entry names the crystal
            // template, the other a template that does not exist.
            var h = Part004_EconomyTests.StartWithModAsset("vsquest/config/customicons.json", "{\"customIcons\": [{\"key\": \"vsquest:crystal-amethyst\", \"template\": \"crystal\"},"
                + " {\"key\": \"vsquest:broken\", \"template\": \"nosuchtemplate\"}]}");
            Assert.Contains(h.Output, l => l.Contains("Registered 'vsquest:crystal-amethyst' (crystal)"));
            Assert.Contains(h.Output, l => l.Contains("Unknown template 'nosuchtemplate' for icon 'vsquest:broken'"));
            // An entry with an unknown template is logged and dropped, not registered with some
            // fallback shape.
            Assert.False(CustomIconRegistry.TryGet("vsquest:broken", out _));
            // With the default colour and no preset source the icon paints in the context's
            // initial source, which in Cairo is opaque black, so the count still shows the
            // template drew.
            Assert.True(Draw("vsquest:crystal-amethyst", default).painted > 100);
        }

        [Fact]
        public void DefaultColourDrawsAnIconInTheContextsCurrentColour()
        {
            Hosts.Start();
            // A default RGBA together with a preset blue source tells whether "no colour" means
            // "keep the context's colour".
            var (painted, first) = Draw("vsquest:profile-check", default, presetSource: true);
            // The threshold is lower than for the crown icon because only some drawing is needed
            // to prove the colour.
            Assert.True(painted > 20);
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, first);   // BGRA: blue
        }
    
        /// <summary>
        /// Runs on the client thread and returns the first open window of type T, or null when none
        /// of that type is open.
        /// </summary>
        static T OpenDialog<T>(Host h) where T : class => h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<T>().FirstOrDefault());

        [Fact]
        public void ProfileCommandOpensTheProfileFilledFromTheServersPacketWithRegisteredTabs()
        {
            var h = Hosts.Start();
            // 001's karma tab: its server callback adds the karma points to the packet, the client lists the tab.
            string output = h.Execute("/profile") + h.Execute("tick 2");
            Assert.Contains("[dialog opened] PlayerProfileGui", output);
            // The optional group lets other tab providers be listed before the karma tab.
            Assert.Matches(@"Loading \d+ custom tab provider\(s\): (.*, )?Карма", output);
            // LastPacket is the profile packet the client's handler received last, so its fields
            // show what the server sent.
            var packet = h.OnClient(() => h.Capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>().LastPacket);
            Assert.Equal("Player1", packet.PlayerName);
            Assert.True(packet.CustomData.ContainsKey("karmaPoints"));
            // Opened without an argument, the profile is the caller's own.
            Assert.False(h.OnClient(() => OpenDialog<PlayerProfileGui>(h).IsViewingOtherProfile));
        }

        [Fact]
        public void EveryProfileTabDrawsOnARealSurface()
        {
            var h = Hosts.Start();
            h.Execute("/profile"); h.Execute("tick 2");
            // The sidebar's tabs (overview, bosses, quests, seals, achievements, runes and the two below) and the leaders button: each click redraws the content.
            foreach (var at in new[] { "105 126", "49 170", "124 170", "105 214", "105 258", "105 302", "105 346", "105 390", "105 522" })
            {
                // Each coordinate pair clicks one sidebar button of the open profile window.
                h.Execute("click " + at);
                // Ticking after each click lets the redraw run before the next tab is chosen, so
                // an exception is tied to the tab that caused it.
                h.Execute("tick 2");
            }
            // (The leaders tab asks the website, absent here, and logs that it falls back to the server's own list.)
            Assert.DoesNotContain(h.Output, l => l.Contains("Exception") && l.Contains("PlayerProfileGui"));
        }

        [Fact]
        public void ProfileOfAnotherPlayerOpensOnThatPlayer()
        {
            var h = Hosts.Start();
            // A second player must be online for their uid to resolve.
            h.Execute("join Player2");
            // Passing a uid opens that player's profile instead of the caller's.
            h.Execute("/profile player2uid");
            h.Execute("tick 2");
            // The null-coalescing makes a missing dialog fail as false instead of throwing.
            Assert.True(h.OnClient(() => OpenDialog<PlayerProfileGui>(h)?.IsViewingOtherProfile ?? false));
            Assert.Equal("Player2", h.OnClient(() => h.Capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>().LastPacket.PlayerName));
            // The packet's false reaches the client (it is not read as the default, true).
            Assert.False(h.OnClient(() => h.Capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>().LastPacket.IsOwnProfile));
        }
    
        /// <summary>
        /// FindIndex gives -1 when no item carries the icon, so a reordered or removed item shows
        /// up as a wrong index.
        /// </summary>
        static int ItemIndex(AdminRadialMenuGui menu, string icon) => menu.Items.FindIndex(i => i.Icon == icon);

        [Fact]
        public void AdminRadialHotkeyOpensTheMenuAndItsActionsRunOnTheServer()
        {
            var h = Hosts.Start();
            // Outside creative mode the hotkey opens nothing.
            Assert.DoesNotContain("AdminRadialMenuGui", h.Execute("key brinevan:adminradial"));
            h.Execute("/gamemode creative");
            // Once in creative mode the same key opens the menu.
            Assert.Contains("[dialog opened] AdminRadialMenuGui", h.Execute("key brinevan:adminradial"));
            // The shield item sits at index 9, which is the index the "click item-9" line below
            // targets.
            Assert.Equal(9, ItemIndex(OpenDialog<AdminRadialMenuGui>(h), "shield"));
            // The click sends the action to the server; one tick delivers it and the server logs
            // the change.
            Assert.Contains("[AdminRadial] God mode enabled", h.Execute("click item-9") + h.Execute("tick 1"));
            // God mode is kept as a watched attribute on the player's entity, read here on the
            // server thread.
            Assert.True(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("brinevan:godmode")));

            // The menu is opened again before the second action is clicked.
            h.Execute("key brinevan:adminradial");
            Assert.Contains("Debug damage enabled.", h.Execute("click item-8") + h.Execute("tick 1"));
            Assert.Contains("player1uid", DebugDamageCommandHandler.EnabledPlayers);
            // EnabledPlayers is static and survives the host, so it is cleared here to keep other
            // tests from seeing Player1 enabled.
            DebugDamageCommandHandler.EnabledPlayers.Clear();
        }

        [Fact]
        public void AdminRadialStaysShutOutsideCreativeAndTheServerRefusesPlayersWithoutGive()
        {
            var h = Hosts.Start("suplayer");
            // A player outside creative gets no menu from the hotkey.
            Assert.DoesNotContain("AdminRadialMenuGui", h.Execute("key brinevan:adminradial"));

            // A client may send the action without the menu: the server checks the privilege.
            h.OnClient(() => ((Vintagestory.API.Client.ICoreClientAPI)h.Capi).Network.GetChannel(AdminRadialMenuNetworkHandler.ChannelName).SendPacket(new AdminRadialActionPacket { Action = "godmode" }));
            // The packet reaches the server on the next tick and is refused there.
            Assert.Contains("[AdminRadial] Access denied.", h.Execute("tick 1"));
            // The refusal leaves the watched attribute unset.
            Assert.False(h.OnServer(() => h.Player.Entity.WatchedAttributes.GetBool("brinevan:godmode")));
        }
    
        [Fact]
        public void ShowQuizActionOpensTheQuizDialog()
        {
            var h = Hosts.Start();
            // The quest brinevan:surveyvisit runs "showquiz brinevan:landsurvey" as it is accepted.
            Assert.Contains("[dialog opened] QuizDialogGui", h.Execute("/avq quest start brinevan:surveyvisit") + h.Execute("tick 1"));
            // Dump lines read element key, element type and quoted text, so this pins both the
            // question counter and its text.
            Assert.Contains("question GuiElementStaticText \"1/1  What will you do with your land?\"", h.Execute("dialog"));
        }

        [Fact]
        public void OpenServerInfoActionOpensTheInfoDialogWithTheConfiguredTabs()
        {
            var h = Hosts.Start();
            // The quest brinevan:rulesvisit runs "openserverinfo" as it is accepted.
            Assert.Contains("[dialog opened] ServerInfoGui", h.Execute("/avq quest start brinevan:rulesvisit") + h.Execute("tick 1"));
            string rules = h.Execute("dialog");
            // The first tab's button and its body text are shown on opening.
            Assert.Contains("tab-0 GuiElementTextButton \"Rules\"", rules);
            Assert.Contains("body GuiElementRichtext \"Be kind to each other.\"", rules);
            // Clicking the second tab replaces the body with that tab's text.
            h.Execute("click tab-1");
            Assert.Contains("body GuiElementRichtext \"Talk to the ferryman for quests.\"", h.Execute("dialog"));
        }
    
        [Fact]
        public void PromoEditorCommandOpensTheEditorAndItsSaveStoresTheCodeOnTheServer()
        {
            var h = Hosts.Start();
            // One tick delivers the server's answer that opens the editor on the client.
            Assert.Contains("[dialog opened] PromoCodeEditorGui", h.Execute("/avq promoeditor") + h.Execute("tick 1"));
            // Each "type" line fills a form field by its element key; Save sends the form, and the
            // tick delivers it to the server.
            foreach (var line in new[] { "type codeInput SPRING", "type rewards item|brinevan:questtoken|3", "type validFrom 2026-03-01 08:00", "click Save", "tick 1" }) h.Execute(line);
            var promo = h.Sapi.ModLoader.GetModSystem<PromoCodeSystem>();
            // Single also proves that exactly one code exists after the first save.
            var saved = h.OnServer(() => promo.Config.codes.Single());
            // The rewards text item|code|amount is split into the item code and the amount 3;
            // validFrom is stored as typed.
            Assert.Equal(("SPRING", "brinevan:questtoken", 3, "2026-03-01 08:00"), (saved.code, saved.rewards[0].itemCode, saved.rewards[0].amount, saved.conditions.validFrom));
            // The editor got the new list back: the saved code is selected in its form.
            string shown = h.Execute("dialog");
            Assert.Contains("status GuiElementRichtext \"Saved SPRING\"", shown);
            Assert.Contains("codeInput GuiElementTextInput \"SPRING\"", shown);
        }

        [Fact]
        public void PromoEditorRefusesANameClashAndDeletesOnlyKnownCodes()
        {
            var h = Hosts.Start();
            var promo = h.Sapi.ModLoader.GetModSystem<PromoCodeSystem>();
            // Runs the given host lines in order and returns the dialog dump taken after the last
            // one.
            string Run(params string[] lines) { foreach (var line in lines) h.Execute(line); return h.Execute("dialog"); }
            // Delete with no code selected only reports that a code must be chosen.
            Assert.Contains("\"Select a code to delete\"", Run("/avq promoeditor", "tick 1", "click Delete", "tick 1"));
            Assert.Contains("\"Saved A\"", Run("type codeInput A", "click Save", "tick 2"));
            // New clears the form, so B is saved as a second code and A stays.
            Assert.Contains("\"Saved B\"", Run("click New", "type codeInput B", "click Save", "tick 2"));
            // Renaming B to a (case-insensitive by default) is refused; saving B under its own name replaces it.
            Assert.Contains("\"Code a already exists\"", Run("click codeSelect B", "tick 1", "type codeInput a", "click Save", "tick 2"));
            Run("type codeInput B", "type maxUses 5", "click Save", "tick 2");
            // A never had maxUses set and keeps 0; B now has 5; list order stays A then B.
            Assert.Equal(new[] { ("A", 0), ("B", 5) }, promo.Config.codes.Select(c => (c.code, c.maxUses)));
            Assert.Contains("\"Deleted A\"", Run("click codeSelect A", "tick 1", "click Delete", "tick 2"));
            // Only B is left, so the delete removed just the selected code.
            Assert.Equal("B", promo.Config.codes.Single().code);
        }
    
        [Fact]
        public void DiscoverActionShowsTheDiscoveryLineAndQuestHoverTagsBecomeTooltips()
        {
            var h = Hosts.Start();
            // The quest brinevan:scoutvisit runs "discover brinevan:found-den" as it is accepted.
            Assert.Contains("[dialog opened] VsQuestDiscoveryHud", h.Execute("/avq quest start brinevan:scoutvisit") + h.Execute("tick 1"));
            Assert.Contains("text GuiElementStaticText \"brinevan:found-den\"", h.Execute("dialog"));
            // ShowMs / TickMs is the number of ticks the line is shown, and two more ticks leave
            // room for it to close.
            Assert.Contains("[dialog closed] VsQuestDiscoveryHud", h.Execute("tick " + (VsQuestDiscoveryHud.ShowMs / Host.TickMs + 2)));

            // The "qhover" tag the achievement broadcast writes: its text becomes the tooltip; without one it stays plain text.
            var comps = h.OnClient(() => VtmlUtil.Richtextify(h.Capi, "Got <qhover text=\"Kill 5 wolves\">Wolfbane</qhover>! <qhover>Plain</qhover>", CairoFont.WhiteSmallText()));
            // Single proves that only the tag with a text attribute becomes a hover component.
            var hover = Assert.Single(comps.OfType<RichTextComponentQuestHover>());
            Assert.Equal(("Wolfbane", "Kill 5 wolves"), (hover.DisplayText, hover.TooltipText));
            // The tag without text still yields its words, as a plain RichTextComponent and not
            // the hover subclass.
            Assert.Contains(comps.OfType<RichTextComponent>(), c => c.DisplayText == "Plain" && c is not RichTextComponentQuestHover);
        }
    }
}
