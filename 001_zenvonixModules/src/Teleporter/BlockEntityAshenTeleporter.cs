/*
 * Runs the teleporter: it opens its GUI for a player and, on request, charges and teleports them.
 * The target is "spawn" by default and can be overridden by the block's attributes and by saved
 * tree data. On interaction the server sends the target to the player, and a PacketTeleport reply
 * starts TryTeleport. TryTeleport takes a temporal gear, slows the player, starts the charge
 * animations and effects, and schedules DoTeleport for 4000 ms later. pendingPlayers blocks a
 * second request from a player whose teleport is already in progress. isDestroyed stops scheduled
 * callbacks once the block is removed, and OnRemovedServerSide reverts the slowdown and animation
 * for any pending players.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Core;
using CyterexServerMods.Modules.SpawnOverride;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.GameContent;
using VsQuest;

namespace zenvonix.Modules.Teleporter;

public class BlockEntityAshenTeleporter : BlockEntity
{
    /// <summary>
    /// Packet ids shared by the server and client handlers below.
    /// </summary>
    internal const int PacketOpenGui = 3100;
    internal const int PacketTeleport = 3101;
    internal const int PacketAnimTeleport = 3102;
    private const string AttrTeleportTarget = "teleportTarget";

    private const int TeleportDelayMs = 4000;
    private const int ChargeTickMs = 500;
    private const string TeleportSlowKey = "zenvonix:teleporting";
    private static readonly AssetLocation TemporalGearCode = new("game", "gear-temporal");

    private string teleportTarget = "spawn";
    private AshenTeleporterGui? dlg;
    /// <summary>
    /// The "respawn" target uses the cradle sounds, and every other target uses the obelisk sounds.
    /// </summary>
    private string SoundSet => teleportTarget == "respawn" ? "cradle" : "obelisk";
    /// <summary>
    /// Holds the UIDs of players whose teleport is charging. It is not saved, so it starts empty
    /// after a reload.
    /// </summary>
    private readonly HashSet<string> pendingPlayers = new();
    private bool isDestroyed;
    private BEBehaviorAnimatable? _anim;

    private const string AnimCharge = "zenvonix-teleportcharge";
    private const string AnimArrive = "zenvonix-teleportarrive";
    private const string LangPrefix = "zenvonix:";

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        if (Block?.Attributes is { } attrs)
        {
            // A value in the block's attributes replaces the current target. Without that
            // attribute the current value is kept.
            teleportTarget = attrs[AttrTeleportTarget].AsString(teleportTarget);
        }

        // The animator is set up only on the client, and only when the block's shape file loads.
        // Otherwise _anim stays without a running animation.
        if (api is ICoreClientAPI capi)
        {
            _anim = GetBehavior<BEBehaviorAnimatable>();
            var shape = Block?.Shape?.Base != null
                ? Shape.TryGet(capi, Block.Shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"))
                : null;
            if (shape != null)
            {
                _anim?.animUtil?.InitializeAnimator("ashenteleporter-" + Block!.Shape!.Base!.Path, shape, null, new Vec3f(0f, 0f, 0f));
                _anim?.animUtil?.StartAnimation(new AnimationMetaData() { Code = "idle", Animation = "idle" });
            }
        }
    }

    public override void OnBlockPlaced(ItemStack? byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);

        if (Block?.Attributes is { } attrs)
        {
            teleportTarget = attrs[AttrTeleportTarget].AsString(teleportTarget);
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        teleportTarget = tree.GetString(AttrTeleportTarget, teleportTarget);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString(AttrTeleportTarget, teleportTarget);
    }

    internal void OnInteract(IPlayer byPlayer)
    {
        // This runs only on the server and only for server players. It sends the target to that
        // one player so their client can open the dialog.
        if (byPlayer == null || Api?.Side != EnumAppSide.Server) return;
        if (byPlayer is not IServerPlayer sp) return;

        var data = new TeleporterGuiData
        {
            teleportTarget = teleportTarget
        };

        (Api as ICoreServerAPI)?.Network.SendBlockEntityPacket(
            sp,
            Pos,
            PacketOpenGui,
            SerializerUtil.Serialize(data)
        );
    }

    public override void OnReceivedServerPacket(int packetid, byte[] bytes)
    {
        // Broadcast when a teleport starts. It plays "teleport" and returns to "idle" after 4500
        // ms, which is 500 ms past the teleport delay, unless the block has been removed by then.
        if (packetid == PacketAnimTeleport)
        {
            var animUtil = _anim?.animUtil;
            if (animUtil == null) return;
            animUtil.StopAnimation("idle");
            animUtil.StartAnimation(new AnimationMetaData() { Code = "teleport", Animation = "teleport", AnimationSpeed = 1f, EaseOutSpeed = 3f });
            Api?.World?.RegisterCallback((_) =>
            {
                if (isDestroyed) return;
                _anim?.animUtil?.StartAnimation(new AnimationMetaData() { Code = "idle", Animation = "idle", AnimationSpeed = 1f });
            }, 4500);
            return;
        }

        if (packetid != PacketOpenGui) return;

        var data = SerializerUtil.Deserialize<TeleporterGuiData>(bytes);
        if (data == null) return;

        // A new dialog is created only when none is open. Closing the dialog disposes it and
        // clears the field, so the next open packet builds a fresh one.
        if (dlg == null || !dlg.IsOpened())
        {
            dlg = new AshenTeleporterGui(Pos, Api as ICoreClientAPI, data.teleportTarget);
            dlg.TryOpen();
            dlg.OnClosed += () =>
            {
                dlg?.Dispose();
                dlg = null;
            };
        }
    }

    public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
    {
        if (packetid != PacketTeleport) return;
        if (fromPlayer is not IServerPlayer p || p.Entity == null) return;

        TryTeleport(p);
    }

    private void TryTeleport(IServerPlayer player)
    {
        if (Api is not ICoreServerAPI sapi || player?.Entity == null) return;

        var playerUid = player.PlayerUID;
        // The pending check comes before consuming the gear, so repeated clicks during a charge
        // cost nothing.
        if (pendingPlayers.Contains(playerUid)) return;

        // If there is no gear, the player gets a message and nothing is marked pending.
        if (!TryConsumeTemporalGear(player))
        {
            sapi.SendMessage(player, GlobalConstants.GeneralChatGroup,
                Lang.GetL(player.LanguageCode, LangPrefix + "teleporter-nogear"),
                EnumChatType.Notification);
            return;
        }

        pendingPlayers.Add(playerUid);
        ApplyTeleportSlow(player);
        PlayerAnimationSystem.SetServer(player.Entity, AnimCharge, "");
        sapi.Network.BroadcastBlockEntityPacket(Pos, PacketAnimTeleport, null);

        // The effect center is computed once and reused by every scheduled tick.
        var center = GetEffectCenter();
        AshenTeleporterEffects.PlayStartEffects(sapi, center, SoundSet);

        // Charge ticks at 500, 1000, 1500, 2000, 2500, 3000, 3500ms
        for (int i = 1; i < 8; i++)
        {
            int tick = i;
            sapi.Event.RegisterCallback((_) =>
            {
                if (isDestroyed || Api?.Side != EnumAppSide.Server) return;
                AshenTeleporterEffects.PlayChargeTick(sapi, center, tick);
            }, tick * ChargeTickMs);
        }

        // Runs after 4000 ms. The player is looked up again by UID, so a player who has gone
        // offline is skipped. The slowdown and the UID are cleared whether or not the teleport
        // succeeds.
        sapi.Event.RegisterCallback((_) =>
        {
            if (isDestroyed || Api?.Side != EnumAppSide.Server) return;
            DoTeleport(sapi, playerUid);
            var p = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(playerUid);
            p?.Entity?.Stats.Remove("walkspeed", TeleportSlowKey);
            PlayerAnimationSystem.SetServer(p?.Entity, AnimArrive, AnimCharge);
            pendingPlayers.Remove(playerUid);
        }, TeleportDelayMs);
    }

    /// <summary>
    /// Plays the departure effects, then moves the player to the target. For "respawn" it uses the
    /// player's own spawn point and stops with a message when there is none. For other targets it
    /// uses the resolved world spawn. Arrival effects play 0.2 blocks above the new position.
    /// Exceptions are logged, not rethrown.
    /// </summary>
    private void DoTeleport(ICoreServerAPI sapi, string playerUid)
    {
        try
        {
            var player = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(playerUid);
            if (player?.Entity == null) return;

            var departPos = player.Entity.Pos.XYZ;
            AshenTeleporterEffects.PlayBreakEffects(sapi, departPos, SoundSet);

            if (teleportTarget == "respawn")
            {
                var respawn = player.GetSpawnPosition(false);
                if (respawn == null)
                {
                    sapi.SendMessage(player, GlobalConstants.GeneralChatGroup,
                        Lang.GetL(player.LanguageCode, LangPrefix + "teleporter-norespawn"),
                        EnumChatType.Notification);
                    return;
                }
                player.Entity.TeleportTo(respawn, null);
            }
            else
            {
                var spawn = ResolveSpawnPosition(sapi);
                player.Entity.TeleportTo(spawn, null);
            }

            var arrivePos = player.Entity.Pos.XYZ.AddCopy(0, 0.2, 0);
            AshenTeleporterEffects.PlayArrivalEffects(sapi, arrivePos, SoundSet);
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[AshenTeleporter] Teleport failed for {0}: {1}", playerUid, ex);
        }
    }

    /// <summary>
    /// Uses the spawn override module's position when that module exists and is enabled. Otherwise,
    /// or if it throws, it uses the default spawn centred in its block, so (100, 72, -40) gives
    /// (100.5, 72, -39.5).
    /// </summary>
    private static EntityPos ResolveSpawnPosition(ICoreServerAPI sapi)
    {
        try
        {
            var spawnMod = DefaultSpawnOverrideModule.Instance;
            if (spawnMod != null && spawnMod.IsEnabled())
            {
                return spawnMod.ConfiguredEntityPos();
            }
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[AshenTeleporter] Failed to resolve spawn override: {0}", ex);
        }

        var pos = sapi.WorldManager.DefaultSpawnPosition;
        return new EntityPos(pos[0] + 0.5, pos[1], pos[2] + 0.5);
    }

    /// <summary>
    /// Returns the world-space center of the first selection box. For example, a box from 0 to 1, 0
    /// to 2 and 0 to 1 gives Pos plus (0.5, 1, 0.5). Without selection boxes it uses Pos plus (0.5,
    /// 0.8, 0.5).
    /// </summary>
    private Vec3d GetEffectCenter()
    {
        var selectionBoxes = Block?.GetSelectionBoxes(Api?.World?.BlockAccessor, Pos);
        if (selectionBoxes is { Length: > 0 })
        {
            var box = selectionBoxes[0];
            return Pos.ToVec3d().Add(
                (box.X1 + box.X2) / 2.0,
                (box.Y1 + box.Y2) / 2.0,
                (box.Z1 + box.Z2) / 2.0
            );
        }
        return Pos.ToVec3d().AddCopy(0.5, 0.8, 0.5);
    }

    /// <summary>
    /// Halves walk speed under TeleportSlowKey, so removing that key undoes it. For a FlatMultiply
    /// stat the modifier is 0.5. For other stats it is minus half the blended value, so a blended
    /// 1.2 gives -0.6, and a missing stat gives -0.5.
    /// </summary>
    private void ApplyTeleportSlow(IServerPlayer player)
    {
        if (player?.Entity == null) return;
        EntityFloatStats? stat = null;
        foreach (var kv in player.Entity.Stats)
        {
            if (kv.Key == "walkspeed")
            {
                stat = kv.Value;
                break;
            }
        }
        if (stat != null && stat.BlendType == EnumStatBlendType.FlatMultiply)
        {
            player.Entity.Stats.Set("walkspeed", TeleportSlowKey, 0.5f, false);
        }
        else
        {
            float baseWalkSpeed = stat?.GetBlended() ?? 1f;
            float slowdown = -baseWalkSpeed * 0.5f;
            player.Entity.Stats.Set("walkspeed", TeleportSlowKey, slowdown, false);
        }
    }

    /// <summary>
    /// Creative players pass without losing a gear. Otherwise it scans every inventory except the
    /// creative one, takes one gear from the first matching slot and marks that slot dirty. It
    /// returns false when no gear is found.
    /// </summary>
    private bool TryConsumeTemporalGear(IPlayer player)
    {
        if (player?.InventoryManager == null) return false;

        if (player.WorldData?.CurrentGameMode == EnumGameMode.Creative) return true;

        var inventories = player.InventoryManager.Inventories?.Values;
        if (inventories == null) return false;

        foreach (var inv in inventories)
        {
            if (inv == null || inv is InventoryPlayerCreative) continue;

            foreach (var slot in inv)
            {
                if (slot?.Itemstack?.Collectible?.Code?.Equals(TemporalGearCode) != true) continue;

                slot.TakeOut(1);
                slot.MarkDirty();
                return true;
            }
        }

        return false;
    }

    internal void OnRemovedServerSide()
    {
        // Setting this flag makes every scheduled charge and teleport callback return early.
        isDestroyed = true;
        if (Api is not ICoreServerAPI sapi) return;

        foreach (string uid in pendingPlayers)
        {
            var player = ArcanumServices.Get<OnlinePlayerCache>().GetByUid(uid);
            player?.Entity?.Stats.Remove("walkspeed", TeleportSlowKey);
            PlayerAnimationSystem.SetServer(player?.Entity, "", AnimCharge);
        }

        pendingPlayers.Clear();
    }
}
