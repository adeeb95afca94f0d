/*
 * Checks game behaviours one test at a time against a host from Hosts.Start. Each test drives
 * world commands such as "place", "hold", "put" and "tick" through Execute, then reads state
 * inside OnServer or OnClient so the read runs on the side that owns it. Results are taken from
 * the running game's own systems: light values, damage left after a hit, entity motion, event
 * handling, dialogue components and health. The tests share only the fixed coordinates and two
 * dialogue helpers, which compose and open a dialog on the client and read back its rich text.
 */
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest Harmony patches on the game's world features: each stand-in method called with the input the patch acts on.</summary>
    public class Part004_PatchJobsTests
    {
        /// <summary>
        /// Shared coordinates: the multiblock test puts its part one block above Y, and the entity
        /// tests place their second wolf at X + 0.5 or X + 5.
        /// </summary>
        const int X = 512040, Y = 110, Z = 512040;

        // ------------------------------------------------------------------ blocks and worn items

        [Fact]
        public void AMultiblockPartGlowsWithTheLightOfItsLitCoreBlock()
        {
            var h = Hosts.Start();
            var core = new BlockPos(X, Y, Z);
            h.Execute("place brinevan:brazier-lit " + X + " " + Y + " " + Z);
            // The multiblock part sits directly above the lit core, so any light read at
            // core.UpCopy() has to come from the core it belongs to.
            h.Execute("place game:multiblock-monolithic-0-p1-0 " + X + " " + (Y + 1) + " " + Z);
            // Asks the block found at the part's position for its HSV light, on the server thread
            // where the block accessor is read.
            byte[] light = h.OnServer(() => h.Server.GetBlock(core.UpCopy()).GetLightHsv(h.Server.BlockAccessor, core.UpCopy()));
            Assert.Equal(new byte[] { 4, 2, 14 }, light);
        }

        [Fact]
        public void AWornGlowingItemLightsThePlayer()
        {
            var h = Hosts.Start();
            // A local function, so each call reads the entity's LightHsv afresh and later asserts
            // see the state after the item is put on.
            byte[] Light() => h.OnServer(() => h.Player.Entity.LightHsv);
            // Before anything is worn, either no light array or a zero in its third byte counts as
            // unlit.
            Assert.True(Light() == null || Light()[2] == 0);
            h.Execute("hold brinevan:glowhood");
            // The "inv" output confirms that the open inventory is the 12-slot character
            // inventory, so "put 0" targets its first slot.
            Assert.EndsWith("[inv] character-player1uid (12 slots)", h.Execute("inv"));
            // After the put, slot 0 holds the glowhood and the hand is empty, so only the worn
            // item can account for the light.
            Assert.Contains("character-player1uid 0: brinevan:glowhood x1; hand: empty", h.Execute("put 0"));
            Assert.Equal(new byte[] { 7, 4, 10 }, Light());
        }

        // ------------------------------------------------------------------ shields

        [Fact]
        public void AChargedShieldSoaksPartOfWhatItsBlockLetThrough()
        {
            var h = Hosts.Start();
            h.Execute("hold brinevan:wardenshield");
            // Sets a charge of 10 on the held shield, passes 10 entity damage through
            // handleDamaged, and returns the damage left together with the charge that remains.
            var (result, charge) = h.OnServer(() =>
            {
                var shield = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
                ItemChargeManager.SetChargeValue(shield, 10);
                float left = h.Sapi.ModLoader.GetModSystem<ModSystemWearableStats>().handleDamaged(h.Player, 10, new DamageSource { Source = EnumDamageSource.Entity });
                return (left, ItemChargeManager.GetChargeValue(shield));
            });
            // The shield takes 2 of the 10, its charge half of the 8 left.
            Assert.Equal(4, result, 3);
            // The charge falls from 10 to 6, one point for each of the 4 damage it soaked.
            Assert.Equal(6, charge, 3);
        }

        // ------------------------------------------------------------------ dead entities

        [Fact]
        public void DeadEntitiesNeitherPushNorArePushedAside()
        {
            var h = Hosts.Start();
            var a = h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z));
            var b = h.Spawn("brinevan:wolf", new Vec3d(X + 0.5, Y, Z));
            // Sets both touch distances to 1 so the 0.5 gap is within reach, zeroes e's motion,
            // runs the push, and returns the speed it gave e; 0 means no push happened.
            double Pushed(Entity e, System.Action push) => h.OnServer(() =>
            {
                a.touchDistance = b.touchDistance = 1;
                e.Pos.Motion.Set(0, 0, 0);
                push();
                return e.Pos.Motion.Length();
            });
            // While both wolves live, a is pushed away from b.
            Assert.True(Pushed(a, () => new EntityBehaviorRepulseAgents(a).AfterPhysicsTick(0.05f)) > 0);
            h.OnServer(() => b.Die());
            // Once b is dead, it no longer pushes the living a.
            Assert.Equal(0, Pushed(a, () => new EntityBehaviorRepulseAgents(a).AfterPhysicsTick(0.05f)));
            // Nor is the dead b pushed by a.
            Assert.Equal(0, Pushed(b, () => new EntityBehaviorRepulseAgents(b).AfterPhysicsTick(0.05f)));
            Assert.True(h.OnServer(() => new EntityBehaviorEllipsoidalRepulseAgents(b).Repulse(a, new Vec3d())));
            // The ellipsoidal behaviour's Repulse also leaves the dead b's motion at zero.
            Assert.Equal(0, Pushed(b, () => new EntityBehaviorEllipsoidalRepulseAgents(b).Repulse(a, new Vec3d())));
        }

        [Fact]
        public void OnlyLivingCreaturesSetTheLargestTouchDistance()
        {
            var h = Hosts.Start();
            var living = h.Spawn("brinevan:wolf", new Vec3d(X, Y, Z));
            var dead = h.Spawn("brinevan:wolf", new Vec3d(X + 5, Y, Z));
            double largest = h.OnServer(() =>
            {
                // The dead wolf has the larger distance, so the result would be 3 if dead entities
                // counted toward it.
                living.touchDistance = 1; dead.touchDistance = 3;
                dead.Die();
                var partitioning = h.Sapi.ModLoader.GetModSystem<EntityPartitioning>();
                partitioning.PartitionEntities(new Entity[] { living, dead });
                return partitioning.LargestTouchDistance;
            });
            Assert.Equal(1, largest);
        }

        [Fact]
        public void ClickingAPlayerBotKeepsNpcControlsEditModeShutButSelectsTheBot()
        {
            var h = Hosts.Start();
            var (handling, selected) = h.OnServer(() =>
            {
                // An EntityPlayerBot with id 4711 goes through the server's interact event, with
                // handling starting as PassThrough and passed by ref so a handler can change it.
                var bot = new EntityPlayerBot { EntityId = 4711 };
                var handled = EnumHandling.PassThrough;
                ((Vintagestory.Server.ServerEventManager)h.Sapi.Event).TriggerPlayerInteractEntity(bot, h.Player, h.Player.InventoryManager.ActiveHotbarSlot, new Vec3d(), 1, ref handled);
                return (handled, h.Sapi.ModLoader.GetModSystem<Vintagestory.ServerMods.NpcControl>().CurrentEntityId(h.Player.PlayerUID));
            });
            // Handled shows that the event was consumed.
            Assert.Equal(EnumHandling.Handled, handling);
            // NpcControl still records the bot as the player's current entity.
            Assert.Equal(4711, selected);
        }

        // ------------------------------------------------------------------ dialogue

        static GuiDialogueDialog OpenDialogue(Host h, Entity giver) => h.OnClient(() =>
        {
            // Looks up the entity on the client, where the dialog lives, and composes it before
            // opening so SingleComposer exists for Shown.
            var dlg = new GuiDialogueDialog(h.Capi, (EntityAgent)h.Client.GetEntityById(giver.EntityId));
            dlg.Compose();
            dlg.TryOpen();
            return dlg;
        });

        /// <summary>
        /// Reads the components held by the dialog's "dialogueText" rich text element.
        /// </summary>
        static RichTextComponentBase[] Shown(Host h, GuiDialogueDialog dlg) => h.OnClient(() => dlg.SingleComposer.GetRichtext("dialogueText").Components);

        [Fact]
        public void TheServersVariablesMoveAQuestGiversDialoguePastThePlayersAnswers()
        {
            var h = Hosts.Start();
            var giver = h.Spawn("brinevan:questgiver", new Vec3d(X, Y, Z));
            // One tick lets the spawned giver reach the client before it is looked up by id.
            h.Execute("tick 1");
            var dlg = OpenDialogue(h, giver);
            h.OnClient(() =>
            {
                var npc = (EntityAgent)h.Client.GetEntityById(giver.EntityId);
                var conversable = new EntityBehaviorConversable(npc);
                npc.AddBehavior(conversable);
                // A player node whose only answer jumps to an npc farewell node.
                var answers = new DlgTalkComponent { Code = "answers", Owner = "player", JumpTo = "farewell", Text = new[] { new DialogeTextElement { Value = "brinevan:quest-accept", JumpTo = "farewell" } } };
                var farewell = new DlgTalkComponent { Code = "farewell", Owner = "npc", Text = new[] { new DialogeTextElement { Value = "Safe travels" } } };
                var controller = new DialogueController(h.Capi, h.ClientPlayer.Entity, npc, new DialogueComponent[] { answers, farewell });
                // The controller is registered under the player's UID, and DialogueEmitted is
                // wired before ContinueExecute so the first output reaches the dialog.
                conversable.ControllerByPlayer[h.ClientPlayer.PlayerUID] = controller;
                controller.DialogueEmitted += dlg.EmitDialogue;
                controller.ContinueExecute();
            });
            // One link, which is the single answer option.
            Assert.Single(Shown(h, dlg).OfType<LinkTextComponent>());

            // An empty VariableData goes to the player on the "variable" channel, and the tick
            // that follows lets the client receive it.
            h.OnServer(() => ((Vintagestory.API.Server.IServerNetworkChannel)h.Sapi.Network.GetChannel("variable")).SendPacket(new VariableData(), h.Player));
            h.Execute("tick 1");
            var shown = Shown(h, dlg);
            // After the variables arrive, the answer link is gone and only the farewell line is
            // shown, with its trailing newline.
            Assert.Empty(shown.OfType<LinkTextComponent>());
            Assert.Equal(new[] { "Safe travels\n" }, shown.OfType<RichTextComponent>().Select(c => c.DisplayText));
        }

        [Fact]
        public void AQuestGiversDialogueScrollsToItsNewestLine()
        {
            var h = Hosts.Start();
            var giver = h.Spawn("brinevan:questgiver", new Vec3d(X, Y, Z));
            h.Execute("tick 1");
            var dlg = OpenDialogue(h, giver);
            var (bar, textHeight) = h.OnClient(() =>
            {
                // Emits 40 text lines, each followed by a newline component, which makes 80
                // components.
                dlg.EmitDialogue(Enumerable.Range(1, 40).SelectMany(i => new RichTextComponentBase[] { new RichTextComponent(h.Capi, "Line " + i, CairoFont.WhiteSmallText()), new RichTextComponent(h.Capi, "\n", CairoFont.WhiteSmallText()) }).ToArray());
                return ((ArcanumLib.Gui.Controls.ArcanumScrollbar)dlg.SingleComposer.GetElement("scrollbar"), (float)dlg.SingleComposer.GetRichtext("dialogueText").Bounds.fixedHeight);
            });
            // The text has to be taller than 436 for the expected offset textHeight - 436 to be
            // positive; the message prints both heights on failure.
            Assert.True(textHeight > 436, textHeight + " " + bar.TotalHeight);
            Assert.Equal(textHeight, bar.TotalHeight);
            Assert.Equal(textHeight - 436, bar.CurrentValue, 3);
        }

        // ------------------------------------------------------------------ second chance

        [Fact]
        public void AChargedSecondChanceCharmSavesThePlayerFromALethalHitOnce()
        {
            var h = Hosts.Start();
            // Deals 1000 blunt entity damage and reports whether the player survived.
            bool Hit() => h.OnServer(() =>
            {
                h.Player.Entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.BluntAttack }, 1000);
                return h.Player.Entity.Alive;
            });
            h.OnServer(() =>
            {
                var charm = new ItemStack(h.Server.GetItem(new AssetLocation("brinevan:questtoken")));
                // One charge, set as a float attribute on the held stack where the helper looks
                // for it.
                charm.Attributes.SetFloat(SecondChanceHelper.ChargesAttr, 1);
                h.Player.InventoryManager.ActiveHotbarSlot.Itemstack = charm;
            });
            Assert.True(Hit());
            // The saved player is left with 2 health.
            Assert.Equal(2, h.OnServer(() => h.Player.Entity.GetBehavior<EntityBehaviorHealth>().Health), 3);
            // Saving the player used up the charm's only charge.
            Assert.Equal(0, h.OnServer(() => SecondChanceHelper.GetSecondChanceCharges(h.Player.InventoryManager.ActiveHotbarSlot.Itemstack)));
            // With no charge left, the next lethal hit kills.
            Assert.False(Hit());
        }
    }
}
