/*
 * Lets a held item drive the shared terrain stitch engine on the server. The chosen action, a
 * width and an inner size are stored as integer attributes on the item stack. On the client,
 * OnLoaded builds the nine selectable tool modes once, and GetToolMode and SetToolMode read and
 * write the mode attribute, clamped to the mode table range. OnHeldInteractStart acts only on the
 * first server-side event, and only for creative players or players with the controlserver or root
 * privilege. It then either steps width or inner and refreshes the preview (or reports the
 * values), or passes stitch, undo, redo, auto or preview to the engine through SafeRun.
 */
#nullable enable
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TerrainStitch
{
    public class ItemTerrainStitcher : Item
    {
        public const string ModeAttributeKey = "tms-mode";
        public const string WidthAttributeKey = "tms-radius";
        /// <summary>
        /// Mode numbers are indices into ModeLangKeys and ModeLetters, so all three must keep the
        /// same order; ModePreview is also the fallback when no mode is stored.
        /// </summary>
        public const int ModePreview = 0;
        public const int ModeStitch = 1;
        public const int ModeWidthUp = 2;
        public const int ModeWidthDown = 3;
        public const int ModeInnerUp = 4;
        public const int ModeInnerDown = 5;
        public const int ModeUndo = 6;
        public const int ModeRedo = 7;
        public const int ModeAuto = 8;
        /// <summary>
        /// Width stays within 4..64 and moves in steps of 4, so from the default 16 it takes twelve
        /// WidthUp presses to reach 64; both reads and writes clamp to this range.
        /// </summary>
        public const int DefaultWidth = 16;
        public const int MinWidth = 4;
        public const int MaxWidth = 64;
        public const int WidthStep = 4;
        /// <summary>
        /// Inner stays within 0..64 and moves in steps of 2; its lower bound is the literal 0 used
        /// in GetInner and SetInner.
        /// </summary>
        public const string InnerAttributeKey = "tms-inner";
        public const int DefaultInner = 6;
        public const int MaxInner = 64;
        public const int InnerStep = 2;

        private static readonly string[] ModeLangKeys =
        {
            "zenvonix:tms-mode-preview",
            "zenvonix:tms-mode-paste",
            "zenvonix:tms-mode-width-up",
            "zenvonix:tms-mode-width-down",
            "zenvonix:tms-mode-inner-up",
            "zenvonix:tms-mode-inner-down",
            "zenvonix:tms-mode-undo",
            "zenvonix:tms-mode-redo",
            "zenvonix:tms-mode-auto"
        };

        private static readonly string[] ModeLetters =
        {
            "O", "V", "+", "-", ">", "<", "U", "R", "A"
        };

        /// <summary>
        /// Set only when loaded on the client, so on the server capi and toolModes stay null.
        /// </summary>
        private ICoreClientAPI? capi;
        private SkillItem[]? toolModes;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            capi = api as ICoreClientAPI;
            // Modes are built only on the client because WithLetterIcon needs the client API.
            if (capi != null) BuildToolModes();
        }

        private void BuildToolModes()
        {
            var modes = new System.Collections.Generic.List<SkillItem>();
            for (int i = 0; i < ModeLangKeys.Length; i++)
            {
                // Line breaks before entries 2, 4 and 6 lay the modes out as rows: preview/paste,
                // width +/-, inner +/-, then undo/redo/auto.
                modes.Add(new SkillItem
                {
                    Name = Lang.Get(ModeLangKeys[i]),
                    Code = new AssetLocation($"zenvonix:tms-mode-{i}"),
                    Linebreak = i == 2 || i == 4 || i == 6
                }.WithLetterIcon(capi!, ModeLetters[i]));
            }
            toolModes = modes.ToArray();
        }

        /// <summary>
        /// Returns null on the server, where toolModes is never built.
        /// </summary>
        public override SkillItem[]? GetToolModes(ItemSlot slot, IClientPlayer? forPlayer, BlockSelection? blockSel)
            => toolModes;

        public override int GetToolMode(ItemSlot slot, IPlayer? byPlayer, BlockSelection? blockSelection)
        {
            int? stored = slot?.Itemstack?.Attributes?.GetInt(ModeAttributeKey, ModePreview);
            // A missing slot, stack or attribute set yields null and falls back to preview; a
            // stored value out of range is clamped, so 12 reads as 8 (auto) and -1 as 0.
            return Math.Clamp(stored ?? ModePreview, 0, ModeLangKeys.Length - 1);
        }

        public override void SetToolMode(ItemSlot slot, IPlayer? byPlayer, BlockSelection? blockSelection, int toolMode)
        {
            // An empty slot is silently ignored; nothing is stored.
            if (slot?.Itemstack?.Attributes == null) return;
            slot.Itemstack.Attributes.SetInt(ModeAttributeKey, Math.Clamp(toolMode, 0, ModeLangKeys.Length - 1));
            slot.MarkDirty();
        }

        public static int GetWidth(ItemSlot? slot)
        {
            int? stored = slot?.Itemstack?.Attributes?.GetInt(WidthAttributeKey, DefaultWidth);
            return Math.Clamp(stored ?? DefaultWidth, MinWidth, MaxWidth);
        }

        public static int GetInner(ItemSlot? slot)
        {
            int? stored = slot?.Itemstack?.Attributes?.GetInt(InnerAttributeKey, DefaultInner);
            return Math.Clamp(stored ?? DefaultInner, 0, MaxInner);
        }

        /// <summary>
        /// Assumes the slot holds a stack, which OnHeldInteractStart checks first. It returns the
        /// clamped value so callers preview with what was stored: inner 0 with InnerDown gives -2,
        /// which is stored as 0.
        /// </summary>
        private static int SetInner(ItemSlot slot, int inner)
        {
            inner = Math.Clamp(inner, 0, MaxInner);
            slot.Itemstack!.Attributes.SetInt(InnerAttributeKey, inner);
            slot.MarkDirty();
            return inner;
        }

        /// <summary>
        /// Same pattern as SetInner: width 64 with WidthUp gives 68, which is clamped and stored as
        /// 64.
        /// </summary>
        private static int SetWidth(ItemSlot slot, int width)
        {
            width = Math.Clamp(width, MinWidth, MaxWidth);
            slot.Itemstack!.Attributes.SetInt(WidthAttributeKey, width);
            slot.MarkDirty();
            return width;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel,
            EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Non-player holders and empty slots get the default item handling.
            if (byEntity == null || slot?.Itemstack == null || byEntity is not EntityPlayer epByEntity)
            {
                base.OnHeldInteractStart(slot!, byEntity!, blockSel, entitySel!, firstEvent, ref handling);
                return;
            }

            // Handling is set before the firstEvent check, so repeated events while the button is
            // held also block the default action, but only the first one does any work.
            handling = EnumHandHandling.PreventDefaultAction;
            if (!firstEvent) return;

            // On the client the method stops here after blocking the default action; all engine
            // work happens server-side.
            if (byEntity.Api is not ICoreServerAPI sapi) return;
            var serverPlayer = byEntity.World.PlayerByUid(epByEntity.PlayerUID) as IServerPlayer;
            var engine = TerrainStitchModule.Engine;
            // A missing engine or server player makes the click do nothing.
            if (serverPlayer == null || engine == null) return;

            if (serverPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative
                && !serverPlayer.HasPrivilege(Privilege.controlserver)
                && !serverPlayer.HasPrivilege(Privilege.root))
            {
                sapi.SendMessage(serverPlayer, GlobalConstants.InfoLogChatGroup,
                    Lang.Get("zenvonix:tms-no-permission"), EnumChatType.Notification, null);
                return;
            }

            // The mode is read from the stack attribute that SetToolMode wrote, not from the
            // client's selection.
            int mode = GetToolMode(slot, serverPlayer, blockSel!);
            int width = GetWidth(slot);
            int inner = GetInner(slot);
            switch (mode)
            {
                case ModeWidthUp:
                case ModeWidthDown:
                {
                    int newWidth = SetWidth(slot, width + (mode == ModeWidthUp ? WidthStep : -WidthStep));
                    // With a paste on record, the new size is shown as a preview; otherwise the
                    // player only gets a chat message with both values.
                    if (engine.HasPaste(serverPlayer))
                        engine.SafeRun(serverPlayer, () => engine.ShowPreview(serverPlayer, newWidth, inner));
                    else
                        sapi.SendMessage(serverPlayer, GlobalConstants.InfoLogChatGroup,
                            Lang.Get("zenvonix:tms-width", newWidth, inner), EnumChatType.Notification, null);
                    return;
                }
                case ModeInnerUp:
                case ModeInnerDown:
                {
                    // Inner changes keep the current width, just as width changes keep the current
                    // inner.
                    int newInner = SetInner(slot, inner + (mode == ModeInnerUp ? InnerStep : -InnerStep));
                    if (engine.HasPaste(serverPlayer))
                        engine.SafeRun(serverPlayer, () => engine.ShowPreview(serverPlayer, width, newInner));
                    else
                        sapi.SendMessage(serverPlayer, GlobalConstants.InfoLogChatGroup,
                            Lang.Get("zenvonix:tms-width", width, newInner), EnumChatType.Notification, null);
                    return;
                }
                case ModeStitch:
                    engine.SafeRun(serverPlayer, () => engine.StitchPaste(serverPlayer, width, inner));
                    return;
                case ModeUndo:
                    engine.SafeRun(serverPlayer, () => engine.Undo(serverPlayer));
                    return;
                case ModeRedo:
                    engine.SafeRun(serverPlayer, () => engine.Redo(serverPlayer));
                    return;
                case ModeAuto:
                    engine.SafeRun(serverPlayer, () => engine.ToggleAuto(serverPlayer, width, inner));
                    return;
                // GetToolMode clamps to 0..8 and modes 1..8 all have cases, so only ModePreview
                // reaches here.
                default:
                    engine.SafeRun(serverPlayer, () => engine.ShowPreview(serverPlayer, width, inner));
                    return;
            }
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // GetToolMode ignores player and selection, and its clamp keeps mode a valid index
            // into ModeLangKeys.
            int mode = GetToolMode(inSlot, null!, null!);
            dsc.AppendLine(Lang.Get("zenvonix:tms-current", Lang.Get(ModeLangKeys[mode]), GetWidth(inSlot), GetInner(inSlot)));
            dsc.AppendLine(Lang.Get("zenvonix:tms-help"));
        }
    }
}
