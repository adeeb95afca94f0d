/*
 * Builds and drives the quest giver's dialog from one QuestInfoMessage sent by the server. The
 * constructor stores the message, substituting an empty one for null, and composes every row at
 * once. Offered, active, locked and cooldown quests are stacked top to bottom by advancing a
 * running y offset. The accept and complete buttons close the dialog right after sending their
 * packet, and the dialog is never updated in place: OnQuestInfoMessage in QuestSystem closes any
 * open QuestSelectGui and opens a new one. The two disenchant handlers are separate public entry
 * points. One builds a six-slot client inventory and dialog from the server's open packet, and the
 * other passes a result to whichever disenchant dialog is currently active.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;

namespace VsQuest
{
    /// <summary>
    /// The quest giver's dialog: the quests it offers (accept), the player's active quests from this giver
    /// (turn in once completable), and the quests still locked or on cooldown. Accepting or turning in sends
    /// QuestAcceptedMessage / QuestCompletedMessage on the "brinevan" channel and closes the dialog.
    /// </summary>
    public class QuestSelectGui : GuiDialog
    {
        /// <summary>
        /// Never null after construction because the constructor substitutes an empty message, so
        /// Compose only needs null checks on the message's lists.
        /// </summary>
        private readonly QuestInfoMessage message;

        /// <summary>
        /// Null means no key combination toggles this dialog.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        /// <summary>
        /// The constructor always sets a message, so the fallback of zero applies only if that ever
        /// changes.
        /// </summary>
        public long QuestGiverId => message?.questGiverId ?? 0;

        public QuestSelectGui(ICoreClientAPI capi, QuestInfoMessage message) : base(capi)
        {
            // The substitution happens before Compose runs, because Compose reads the message's
            // fields directly.
            this.message = message ?? new QuestInfoMessage();
            Compose();
        }

        /// <summary>
        /// Every row looks up its title with the same "&lt;questId&gt;-title" key that the server's
        /// chat messages use.
        /// </summary>
        private static string Title(string questId) => LocalizationUtils.GetSafe(questId + "-title");

        private void Compose()
        {
            const double width = 460;
            // This is the running vertical offset. Each row adds its own height to it, so the
            // order of the blocks below is the order on screen.
            double y = 30;
            var bgBounds = ElementBounds.Fill.WithFixedPadding(10);
            var composer = capi.Gui.CreateCompo("vsquest-questselect", ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:quest-select-title"), () => TryClose())
                .BeginChildElements(bgBounds);

            // Only active quests taken from this giver are shown, even though the message may
            // carry quests from other givers. Null entries are dropped.
            var active = message.activeQuests?.Where(q => q != null && q.questGiverId == message.questGiverId).ToList() ?? new List<ActiveQuestDto>();
            var offered = message.availableQuestIds ?? new List<string>();
            // Entries without a quest id are dropped, because the id builds both the title key and
            // the element key.
            var lockedQuests = message.lockedQuests?.Where(q => q?.questId != null).ToList() ?? new List<LockedQuestInfo>();
            var cooldownQuests = message.cooldownQuests?.Where(q => q?.questId != null).ToList() ?? new List<CooldownQuestInfo>();

            // The fallback line appears only when all four lists are empty. A giver with only
            // locked quests shows those instead.
            if (offered.Count == 0 && active.Count == 0 && lockedQuests.Count == 0 && cooldownQuests.Count == 0)
            {
                composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:quest-none-offered"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, width, 24), "none");
                y += 30;
            }

            foreach (var questId in offered)
            {
                // The button's lambda captures this id, so each row's button sends its own quest.
                string id = questId;
                // The title is narrowed by 110 so the 100-wide button at width - 100 fits beside
                // it. With width 460, the title spans 0 to 350 and the button spans 360 to 460.
                composer.AddStaticText(Title(id), CairoFont.WhiteSmallishText(), ElementBounds.Fixed(0, y, width - 110, 24), "title-" + id);
                composer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:quest-accept"), () => Accept(id), ElementBounds.Fixed(width - 100, y, 100, 24), EnumButtonStyle.Normal, "accept-" + id);
                // An offered quest takes two lines: 26 for the title and button, then 28 for the
                // description, so 54 per quest. For example, two offers move y from 30 to 138.
                y += 26;
                composer.AddStaticText(LocalizationUtils.GetSafe(id + "-desc"), CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, width, 20), "desc-" + id);
                y += 28;
            }

            foreach (var aq in active)
            {
                string id = aq.questId;
                // The progress text is appended after the title. A null progress leaves only the
                // title and a trailing space.
                composer.AddStaticText(Title(id) + " " + (aq.progressText ?? ""), CairoFont.WhiteSmallishText(), ElementBounds.Fixed(0, y, width - 110, 24), "active-" + id);
                // A met stage is turned in here as the whole quest is.
                if (aq.isCompletable || aq.isCurrentStageComplete)
                {
                    composer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:quest-complete"), () => Complete(id), ElementBounds.Fixed(width - 100, y, 100, 24), EnumButtonStyle.Normal, "complete-" + id);
                }
                // Active rows are 30 high whether or not they carry a button.
                y += 30;
            }

            // A locked row says why (the reason's text with the reputation needed), a cooldown row when it is offered again.
            foreach (var locked in lockedQuests)
            {
                composer.AddStaticText(Title(locked.questId) + " — " + LocalizationUtils.GetSafe(locked.lockReasonLangKey, locked.requiredReputation), CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, width, 20), "locked-" + locked.questId);
                y += 24;
            }

            foreach (var cooldown in cooldownQuests)
            {
                // daysLeft is the server's value when the message was sent, and this dialog does
                // not count it down while open.
                composer.AddStaticText(Title(cooldown.questId) + " — " + LocalizationUtils.GetSafe("brinevan:quest-cooldown", cooldown.daysLeft), CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, width, 20), "cooldown-" + cooldown.questId);
                y += 24;
            }

            // A giver with a shop also takes items back for its currency (disenchant).
            string shopId = capi.World.GetEntityById(message.questGiverId)?.GetBehavior<EntityBehaviorQuestGiver>()?.ShopId;
            if (!string.IsNullOrWhiteSpace(shopId))
            {
                // The button sits at the current y, below all rows. y is not advanced afterwards
                // because nothing follows it.
                composer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:disenchant-title"), () => OpenDisenchant(shopId), ElementBounds.Fixed(0, y, 200, 24), EnumButtonStyle.Normal, "disenchant");
            }

            // EndChildElements closes the block opened by BeginChildElements. Assigning
            // SingleComposer makes this the dialog's layout.
            SingleComposer = composer.EndChildElements().Compose();
        }

        private bool OpenDisenchant(string shopId)
        {
            // This only asks the server. The disenchant dialog opens when the server answers and
            // OnDisenchantInventoryReady runs. Unlike Accept and Complete, this leaves the quest
            // dialog open.
            capi.Network.GetChannel("brinevan:disenchant").SendPacket(new VsQuest.Systems.Disenchant.OpenDisenchantGuiMessage { ShopId = shopId });
            // Returning true tells the button the click was handled.
            return true;
        }

        /// <summary>
        /// The channel is looked up on each use, and the null-conditional sends below tolerate a
        /// null channel.
        /// </summary>
        private IClientNetworkChannel Channel => capi.Network.GetChannel("brinevan");

        private bool Accept(string questId)
        {
            // The server runs its own accept checks on this message (AcceptQuest), so an offer
            // that has gone stale is refused there.
            Channel?.SendPacket(new QuestAcceptedMessage { questId = questId, questGiverId = message.questGiverId });
            // The dialog closes at once, so the outcome reaches the player through the server's
            // chat message and quest update rather than here.
            TryClose();
            return true;
        }

        /// <summary>The server opened the disenchant inventory for this giver's shop: show it in the disenchant dialog.</summary>
        public void OnDisenchantInventoryReady(VsQuest.Systems.Disenchant.OpenDisenchantGuiPacket packet)
        {
            // Any disenchant dialog that is already active is handed the new inventory id before a
            // second dialog is created.
            VsQuest.Systems.Disenchant.DisenchantGui.ActiveGui?.CloseSupersededByOpen(packet.InventoryId);
            // The client's slots take what the server's take: the codes the shop refunds.
            var allowed = new System.Collections.Generic.HashSet<string>(packet.AllowedItemCodes ?? new System.Collections.Generic.List<string>(), System.StringComparer.OrdinalIgnoreCase);
            // The inventory has six slots. Without a server id, its id falls back to "disenchant-"
            // plus the player's uid. All slots share one allowed-codes set, which is matched
            // case-insensitively.
            var inv = new Vintagestory.API.Common.InventoryGeneric(6, packet.InventoryId ?? "disenchant-" + capi.World.Player.PlayerUID, capi,
                (id, owner) => new VsQuest.Systems.Disenchant.DisenchantSlot(owner) { AllowedItemCodes = allowed });
            // The currency name key, colour and amount are passed from the packet to the dialog
            // for display.
            new VsQuest.Systems.Disenchant.DisenchantGui(capi, inv, packet.InventoryId, packet.CurrencyNameKey, packet.CurrencyColor, packet.CurrencyAmount).TryOpen();
        }

        public void OnDisenchantResult(VsQuest.Systems.Disenchant.DisenchantResultPacket packet)
        {
            var gui = VsQuest.Systems.Disenchant.DisenchantGui.ActiveGui;
            // A result that arrives with no disenchant dialog open is dropped.
            if (gui == null) return;
            // A null packet is treated as a failure with a null error key.
            if (packet?.Success == true) gui.ShowSuccess(packet.Amount, packet.CurrencyNameKey);
            else gui.ShowFailure(packet?.ErrorKey);
        }

        private bool Complete(string questId)
        {
            // The same message covers a whole quest and a single met stage. The server chooses
            // which by the quest's current stage index (OnQuestCompleted).
            Channel?.SendPacket(new QuestCompletedMessage { questId = questId, questGiverId = message.questGiverId });
            TryClose();
            return true;
        }
    }
}
