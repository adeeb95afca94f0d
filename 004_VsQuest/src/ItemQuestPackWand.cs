/*
 * Implements a debug planning wand whose selected tool mode decides what a right-click does on the
 * server; the mode is an int stored on the itemstack. On the client, OnLoaded builds the mode menu
 * once from ModeLangKeys, and GetToolMode and SetToolMode read and write the mode attribute. On
 * the server, OnHeldInteractStart dispatches on that mode. Modes 0–4 record coordinates, block
 * codes and destroy targets into a WandSession, or print or clear it; the session is kept as JSON
 * in the player entity's watched attributes. Modes 5–14 forward to QuestPackWandSystem for area
 * capture and musician placement or control. Each recording step loads the session, changes it and
 * writes the whole object back, so the JSON string is the only state kept between clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// 调试规划法杖。
    /// </summary>
    public class ItemQuestPackWand : Item
    {
        /// <summary>
        /// Stored on the itemstack's attributes, so each wand keeps its own selected mode.
        /// </summary>
        private const string ModeAttributeKey = "brinevan:questwand-mode";
        /// <summary>
        /// Stored on the player entity rather than the item, so the recorded session follows the
        /// player whichever wand is held.
        /// </summary>
        private const string SessionAttributeKey = "brinevan:questwand-session";
        /// <summary>
        /// Assigned only when loaded on the client; on the server it stays null.
        /// </summary>
        private ICoreClientAPI? capi;
        /// <summary>
        /// Filled only on the client, so GetToolModes returns null on the server.
        /// </summary>
        private SkillItem[]? toolModeSkillItems;

        /// <summary>
        /// The index in this array is the mode number used by the switch in OnHeldInteractStart and
        /// by the clamp in SetToolMode (0–14). Reordering entries changes which action each mode
        /// triggers, and the icons array in BuildToolModes must stay in step with it.
        /// </summary>
        private static readonly string[] ModeLangKeys = new[]
        {
            "brinevan:questwand-mode-coord",
            "brinevan:questwand-mode-code",
            "brinevan:questwand-mode-destroy",
            "brinevan:questwand-mode-print",
            "brinevan:questwand-mode-clear",
            "brinevan:questwand-mode-quest-pos1",
            "brinevan:questwand-mode-quest-pos2",
            "brinevan:questwand-mode-quest-capture",
            "brinevan:questwand-mode-quest-next",
            "brinevan:questwand-mode-quest-save",
            "brinevan:questwand-mode-musician-stage",
            "brinevan:questwand-mode-musician-square",
            "brinevan:questwand-mode-musician-reset",
            "brinevan:questwand-mode-musician-force-stage",
            "brinevan:questwand-mode-musician-force-square"
        };

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            capi = api as ICoreClientAPI;
            if (capi != null)
            {
                // Built only on the client because WithLetterIcon needs the client API.
                BuildToolModes(capi);
            }
        }

        private void BuildToolModes(ICoreClientAPI clientApi)
        {
            var skillItems = new List<SkillItem>();
            // icons[i] is paired with ModeLangKeys[i], so this array needs at least as many
            // entries or the loop throws.
            char[] icons = new[] { 'C', 'B', 'D', 'P', 'X', '1', '2', 'A', 'N', 'S', 'M', 'Q', 'R', 'F', 'G' };
            for (int i = 0; i < ModeLangKeys.Length; i++)
            {
                string name = Lang.Get(ModeLangKeys[i]);
                string icon = icons[i].ToString();
                // Linebreak is true for i = 0, 7 and 14, so the menu wraps into rows of modes 0–6,
                // 7–13 and 14.
                SkillItem item = new SkillItem
                {
                    Name = name,
                    Code = new AssetLocation($"brinevan:questwand-mode-{i}"),
                    Linebreak = i % 7 == 0
                }.WithLetterIcon(clientApi, icon);
                skillItems.Add(item);
            }

            toolModeSkillItems = skillItems.ToArray();
        }

        public override SkillItem[]? GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection? blockSel)
        {
            return toolModeSkillItems;
        }

        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection)
        {
            // A missing slot, stack, attributes or stored value all fall back to mode 0,
            // coordinate marking.
            return slot?.Itemstack?.Attributes?.GetInt(ModeAttributeKey, 0) ?? 0;
        }

        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            if (slot?.Itemstack?.Attributes == null)
            {
                return;
            }

            // Clamps into the valid range: a request for 20 stores 14, and -3 stores 0.
            toolMode = Math.Max(0, Math.Min(ModeLangKeys.Length - 1, toolMode));
            slot.Itemstack.Attributes.SetInt(ModeAttributeKey, toolMode);
            // Marks the slot dirty so the changed attribute is synced.
            slot.MarkDirty();
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Non-player entities, a missing world or an empty slot fall through to the default
            // item behaviour.
            if (byEntity?.World == null || slot?.Itemstack == null || byEntity is not EntityPlayer)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            var world = byEntity.World;
            // Set on both sides before the side check, so the client also suppresses the default
            // use while only the server performs the action.
            handling = EnumHandHandling.PreventDefaultAction;
            if (world.Side != EnumAppSide.Server)
            {
                return;
            }

            // A server player is needed for SendMessage and for the QuestPackWandSystem calls.
            if (world.PlayerByUid((byEntity as EntityPlayer).PlayerUID) is not IServerPlayer player)
            {
                return;
            }

            if (byEntity.Api is not ICoreServerAPI sapi)
            {
                return;
            }

            int toolMode = GetToolMode(slot, player, blockSel);
            switch (toolMode)
            {
                case 0:
                    MarkCoordinate(sapi, player, byEntity, blockSel);
                    break;
                case 1:
                    MarkBlockCode(sapi, player, byEntity, blockSel);
                    break;
                case 2:
                    MarkDestroyTarget(sapi, player, byEntity, blockSel);
                    break;
                case 3:
                    PrintSession(sapi, player, byEntity);
                    break;
                case 4:
                    ClearSession(sapi, player, byEntity);
                    break;
                case 5:
                    // If the system instance is null, modes 5–9 do nothing; with no block
                    // targeted, a null position is passed on.
                    QuestPackWandSystem.Instance?.SetPos1(player, blockSel?.Position);
                    break;
                case 6:
                    QuestPackWandSystem.Instance?.SetPos2(player, blockSel?.Position);
                    break;
                case 7:
                    QuestPackWandSystem.Instance?.CaptureArea(player);
                    break;
                case 8:
                    QuestPackWandSystem.Instance?.NextCluster(player);
                    break;
                case 9:
                    QuestPackWandSystem.Instance?.Save(player);
                    break;
                case 10:
                case 11:
                    {
                        var point = GetPointPosition(blockSel, entitySel);
                        if (point != null)
                        {
                            // Mode 10 records a stage point and mode 11 a square point.
                            var musicianLevel = toolMode == 10 ? "playatstage" : "playatsquare";
                            // Yaw in radians times 57.295776 gives degrees, which are wrapped into
                            // 0–360 and rounded to one decimal; for example, a yaw of -1.5708
                            // gives -90.0, which is stored as 270.0.
                            float yawDeg = (float)Math.Round(GameMath.Mod(byEntity.Pos.Yaw * 57.295776f, 360f), 1);
                            QuestPackWandSystem.Instance?.SetMusicianPoint(player, point, yawDeg, musicianLevel);
                        }
                        else
                        {
                            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-aim-block"), EnumChatType.Notification);
                        }
                        break;
                    }
                case 12:
                case 13:
                case 14:
                    {
                        // Modes 12–14 act on a musician entity: 12 resets it, while 13 and 14
                        // force it to play at the stage or the square.
                        var musician = ResolveMusician(sapi, player, entitySel);
                        if (musician == null)
                        {
                            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-no-musician"), EnumChatType.Notification);
                            break;
                        }

                        if (toolMode == 12)
                        {
                            QuestPackWandSystem.Instance?.ResetMusician(player, musician);
                        }
                        else if (toolMode == 13)
                        {
                            QuestPackWandSystem.Instance?.ForceMusicianPlay(player, musician, "playatstage");
                        }
                        else
                        {
                            QuestPackWandSystem.Instance?.ForceMusicianPlay(player, musician, "playatsquare");
                        }

                        break;
                    }
            }
        }

        private EntityAgent? ResolveMusician(ICoreServerAPI sapi, IServerPlayer player, EntitySelection entitySel)
        {
            // Uses the configured entity code when one is set; a null config or a blank value
            // falls back to "melnevio:musician".
            var musicianCode = sapi.ModLoader.GetModSystem<QuestSystem>(true)?.CoreConfig?.QuestWandMusicianCode;
            if (string.IsNullOrWhiteSpace(musicianCode))
            {
                musicianCode = "melnevio:musician";
            }

            // An entity the player is aiming at wins if its code matches exactly.
            if (entitySel?.Entity is EntityAgent selectedAgent && selectedAgent.Code?.ToString() == musicianCode)
            {
                return selectedAgent;
            }

            var partitioning = sapi.ModLoader.GetModSystem<EntityPartitioning>(true);
            // Otherwise picks the nearest matching creature within 16 blocks of the player; a
            // result that is not an EntityAgent becomes null through the cast.
            var nearby = partitioning?.GetNearestEntity(
                player.Entity.Pos.XYZ,
                16,
                e => e.Code?.ToString() == musicianCode,
                EnumEntitySearchType.Creatures);
            return nearby as EntityAgent;
        }

        /// <summary>
        /// A targeted block is preferred; failing that, an aimed agent whose code is the literal
        /// "melnevio:musician" supplies its own block position. Anything else returns null, which
        /// makes the caller ask the player to aim at a block.
        /// </summary>
        private BlockPos? GetPointPosition(BlockSelection blockSel, EntitySelection entitySel)
        {
            if (blockSel != null)
            {
                return blockSel.Position;
            }
            if (entitySel?.Entity is EntityAgent agent && agent.Code?.ToString() == "melnevio:musician")
            {
                return agent.Pos.AsBlockPos;
            }
            return null;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            int toolMode = inSlot?.Itemstack?.Attributes?.GetInt(ModeAttributeKey, 0) ?? 0;
            // A stored value outside the mode range shows no mode line, only the help text.
            if (toolMode >= 0 && toolMode < ModeLangKeys.Length)
            {
                dsc.AppendLine(Lang.Get("brinevan:questwand-current-mode", Lang.Get(ModeLangKeys[toolMode])));
            }

            dsc.AppendLine(Lang.Get("brinevan:questwand-help"));
        }

        private WandSession GetOrCreateSession(EntityAgent byEntity)
        {
            // Returns null when the player has no session yet, which leads to a fresh session.
            var raw = byEntity.WatchedAttributes.GetString(SessionAttributeKey);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // Stored JSON "null" yields a new session. Malformed JSON is logged through
                    // QuestLog.Swallow and also yields an empty session, which the next save
                    // overwrites.
                    return JsonConvert.DeserializeObject<WandSession>(raw) ?? new WandSession();
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "quests/quest-events", "[ItemQuestPackWand]");
                }
            }

            return new WandSession();
        }

        private void SaveSession(EntityAgent byEntity, WandSession session)
        {
            // The whole session is re-serialised on every save; MarkPathDirty makes the changed
            // watched attribute sync to clients.
            byEntity.WatchedAttributes.SetString(SessionAttributeKey, JsonConvert.SerializeObject(session));
            byEntity.WatchedAttributes.MarkPathDirty(SessionAttributeKey);
        }

        private void MarkCoordinate(ICoreServerAPI sapi, IServerPlayer player, EntityAgent byEntity, BlockSelection blockSel)
        {
            if (blockSel == null)
            {
                sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-aim-block"), EnumChatType.Notification);
                return;
            }

            var pos = blockSel.Position;
            var session = GetOrCreateSession(byEntity);
            // Format "x,y,z", e.g. "100,64,-20"; duplicates are detected by exact string match.
            var entry = $"{pos.X},{pos.Y},{pos.Z}";
            if (!session.Coords.Contains(entry))
            {
                session.Coords.Add(entry);
            }

            SaveSession(byEntity, session);
            // Joined with "|", e.g. "100,64,-20|101,64,-20".
            var coordsJson = string.Join("|", session.Coords);
            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-added-coord", entry, coordsJson), EnumChatType.Notification);
        }

        private void MarkBlockCode(ICoreServerAPI sapi, IServerPlayer player, EntityAgent byEntity, BlockSelection blockSel)
        {
            if (blockSel == null)
            {
                sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-aim-block"), EnumChatType.Notification);
                return;
            }

            var block = byEntity.World.BlockAccessor.GetBlock(blockSel.Position);
            if (block?.Code == null)
            {
                sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-no-block"), EnumChatType.Notification);
                return;
            }

            var blockCode = block.Code.ToString();
            var session = GetOrCreateSession(byEntity);
            if (!session.BlockCodes.Contains(blockCode))
            {
                session.BlockCodes.Add(blockCode);
            }

            SaveSession(byEntity, session);
            // Block codes are shown as a JSON array, unlike coordinates, which use the "|" form.
            var codesJson = JsonConvert.SerializeObject(session.BlockCodes);
            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-added-code", blockCode, codesJson), EnumChatType.Notification);
        }

        private void MarkDestroyTarget(ICoreServerAPI sapi, IServerPlayer player, EntityAgent byEntity, BlockSelection blockSel)
        {
            if (blockSel == null)
            {
                sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-aim-block"), EnumChatType.Notification);
                return;
            }

            var pos = blockSel.Position;
            var block = byEntity.World.BlockAccessor.GetBlock(pos);
            // A block without a code is recorded with an empty string.
            var blockCode = block?.Code?.ToString() ?? "";
            var session = GetOrCreateSession(byEntity);
            var target = new DestroyTarget
            {
                X = pos.X,
                Y = pos.Y,
                Z = pos.Z,
                Code = blockCode
            };

            // Duplicates are detected by position only, so marking the same spot again keeps the
            // first recorded block code.
            if (!session.DestroyTargets.Any(t => t.X == target.X && t.Y == target.Y && t.Z == target.Z))
            {
                session.DestroyTargets.Add(target);
            }

            SaveSession(byEntity, session);
            sapi.SendMessage(
                player,
                GlobalConstants.InfoLogChatGroup,
                Lang.Get("brinevan:questwand-added-destroy", blockCode, pos.X, pos.Y, pos.Z),
                EnumChatType.Notification);
        }

        private void PrintSession(ICoreServerAPI sapi, IServerPlayer player, EntityAgent byEntity)
        {
            var session = GetOrCreateSession(byEntity);
            var build = new StringBuilder();
            build.AppendLine(Lang.Get("brinevan:questwand-print-header"));

            if (session.Coords.Count > 0)
            {
                var coordsJson = string.Join("|", session.Coords);
                build.AppendLine(Lang.Get("brinevan:questwand-print-coords", coordsJson));
                // Receives both the count and the same joined coordinate string.
                build.AppendLine(Lang.Get("brinevan:questwand-print-interactcount", session.Coords.Count, coordsJson));
            }

            if (session.BlockCodes.Count > 0)
            {
                var codesJson = JsonConvert.SerializeObject(session.BlockCodes);
                build.AppendLine(Lang.Get("brinevan:questwand-print-codes", codesJson));
            }

            if (session.DestroyTargets.Count > 0)
            {
                var destroyJson = JsonConvert.SerializeObject(session.DestroyTargets);
                build.AppendLine(Lang.Get("brinevan:questwand-print-destroy", destroyJson));
            }

            // The empty notice appears only when all three lists are empty.
            if (session.Coords.Count == 0 && session.BlockCodes.Count == 0 && session.DestroyTargets.Count == 0)
            {
                build.AppendLine(Lang.Get("brinevan:questwand-empty"));
            }

            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, build.ToString(), EnumChatType.Notification);
        }

        private void ClearSession(ICoreServerAPI sapi, IServerPlayer player, EntityAgent byEntity)
        {
            // With the attribute removed, the next GetOrCreateSession returns a new empty session.
            byEntity.WatchedAttributes.RemoveAttribute(SessionAttributeKey);
            byEntity.WatchedAttributes.MarkPathDirty(SessionAttributeKey);
            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:questwand-cleared"), EnumChatType.Notification);
        }

        /// <summary>
        /// Serialised to JSON under its property names. Renaming a property means sessions already
        /// stored lose that list when loaded, because missing keys keep their empty defaults.
        /// </summary>
        private class WandSession
        {
            public List<string> Coords { get; set; } = new();
            public List<string> BlockCodes { get; set; } = new();
            public List<DestroyTarget> DestroyTargets { get; set; } = new();
        }

        /// <summary>
        /// Holds a block position plus the block code read when it was marked; an empty code means
        /// the block had none.
        /// </summary>
        private class DestroyTarget
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Z { get; set; }
            public string Code { get; set; }
        }
    }
}
