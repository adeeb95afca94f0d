/*
 * Implements an item charged by holding interact for 10 seconds, then opens a pocket rift through
 * PocketRiftSystem.Server on the server. Charging needs the slot to be an ItemSlotBackpack and
 * SoulboundItems.CanUse to pass. The client shows a charge sound, a progress HUD and converging
 * particles during the hold. The sound and HUD are static, so one charge at a time is tracked per
 * client, and StopClientCharge resets them.
 */
using System.Globalization;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class ItemPocketRift : Item
    {
        /// <summary>
        /// Static state shared by every instance on the client; non-null chargeSound marks a charge
        /// in progress.
        /// </summary>
        private static ILoadedSound chargeSound;
        private static PocketRiftHud hud;

        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            base.OnHeldIdle(slot, byEntity);

            if (byEntity.World.Side == EnumAppSide.Server && byEntity is EntityPlayer entityPlayer)
            {
                SoulboundItems.TryBind(slot, entityPlayer.Player);
            }
        }

        private static bool CanCharge(ItemSlot slot, EntityPlayer entityPlayer)
        {
            return slot is ItemSlotBackpack && SoulboundItems.CanUse(slot.Itemstack, entityPlayer.Player);
        }

        /// <summary>
        /// Acts only on the first event. PreventDefault is set before the checks, so a refused
        /// attempt also suppresses default interaction.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            EntityPlayer entityPlayer = byEntity as EntityPlayer;
            if (!firstEvent || entityPlayer == null || slot?.Itemstack == null)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            handling = EnumHandHandling.PreventDefault;

            if (!CanCharge(slot, entityPlayer))
            {
                if (entityPlayer.Player is IServerPlayer serverPlayer)
                {
                    SoulboundItems.TryBind(slot, serverPlayer);
                    // Being in a bag slot while still failing means the soulbound check refused,
                    // which selects the message.
                    string langKey = slot is ItemSlotBackpack ? "brinevan:soulbound-not-yours" : "brinevan:pocketrift-need-bagslot";
                    serverPlayer.SendIngameError("pocketrift", Lang.GetL(serverPlayer.LanguageCode, langKey));
                }

                return;
            }

            // Any earlier charge is stopped first so sounds don't stack. The HUD is created once
            // and reused, reset to 0 each start.
            if (api is ICoreClientAPI capi)
            {
                StopClientCharge();
                chargeSound = capi.World.LoadSound(new SoundParams
                {
                    Location = PocketRiftSystem.SoundCharge.Clone().WithPathAppendixOnce(".ogg"),
                    ShouldLoop = false,
                    RelativePosition = true,
                    DisposeOnFinish = false,
                    Volume = 0.8f
                });
                chargeSound?.Start();

                if (hud == null) hud = new PocketRiftHud(capi);
                hud.SetProgress(0f);
                hud.TryOpen();
            }
        }

        /// <summary>
        /// Progress is secondsUsed / 10, clamped, e.g. 4 s gives 0.4. Returning false at 10 s ends
        /// the hold.
        /// </summary>
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (!(byEntity is EntityPlayer entityPlayer) || !CanCharge(slot, entityPlayer)) return false;

            if (api is ICoreClientAPI capi)
            {
                float progress = GameMath.Clamp(secondsUsed / 10f, 0f, 1f);
                hud?.SetProgress(progress);
                SpawnParticles(capi, entityPlayer, progress, ParticleColor(slot));
            }

            return secondsUsed < 10f;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // Accepts 9.85 s or more as complete, slightly under the 10 s at which the step ends
            // the hold.
            bool completed = secondsUsed >= 9.85f;

            if (api is ICoreClientAPI capi)
            {
                // The fail sound plays only if a charge was actually running and did not complete.
                // The client returns before the server branch.
                bool wasCharging = chargeSound != null;
                StopClientCharge();
                if (wasCharging && !completed)
                {
                    capi.World.PlaySoundAt(PocketRiftSystem.SoundFail, byEntity, null, false, 8f, 0.6f);
                }

                return;
            }

            // The server rechecks slot type and ownership before opening.
            if (completed && byEntity is EntityPlayer entityPlayer && entityPlayer.Player is IServerPlayer serverPlayer && CanCharge(slot, entityPlayer))
            {
                PocketRiftSystem.Server?.OpenFromSlot(serverPlayer, slot);
            }
        }

        /// <summary>
        /// Always allows cancelling. The fail sound plays only on the client while a charge sound
        /// exists.
        /// </summary>
        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            if (api is ICoreClientAPI && chargeSound != null)
            {
                StopClientCharge();
                api.World.PlaySoundAt(PocketRiftSystem.SoundFail, byEntity, null, false, 8f, 0.6f);
            }

            return true;
        }

        private static void StopClientCharge()
        {
            chargeSound?.Stop();
            chargeSound?.Dispose();
            chargeSound = null;
            hud?.TryClose();
        }

        /// <summary>
        /// Accepts exactly "#RRGGBB" from the item's attributes, e.g. "#FF8000" gives red 255,
        /// green 128, blue 0 at alpha 200. Anything else uses the fixed default.
        /// </summary>
        private static int ParticleColor(ItemSlot slot)
        {
            string hex = slot.Itemstack?.Collectible?.Attributes?["chargeParticleColor"].AsString(null);
            if (hex != null && hex.Length == 7 && hex[0] == '#' && int.TryParse(hex.Substring(1), NumberStyles.HexNumber, null, out int rgb))
            {
                return ColorUtil.ToRgba(200, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            }

            return ColorUtil.ToRgba(200, 150, 60, 230);
        }

        /// <summary>
        /// Particles spawn 1 block above the feet. Spread shrinks from 1.4 to 0.4 as progress goes
        /// from 0 to 1, while the count range grows from 1–2 to 4–7 per call.
        /// </summary>
        private static void SpawnParticles(ICoreClientAPI capi, EntityPlayer entityPlayer, float progress, int color)
        {
            Vec3d center = entityPlayer.Pos.XYZ.Add(0, 1, 0);
            float spread = 1.4f - progress;

            SimpleParticleProperties particles = new SimpleParticleProperties(
                1 + (int)(progress * 3f),
                2 + (int)(progress * 5f),
                color,
                center.AddCopy(-spread, -0.6, -spread),
                center.AddCopy(spread, 0.8, spread),
                new Vec3f(-0.3f, -0.1f, -0.3f),
                new Vec3f(0.3f, 0.4f, 0.3f),
                0.6f,
                -0.02f,
                0.15f,
                0.35f,
                EnumParticleModel.Quad)
            {
                VertexFlags = 160,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -180f)
            };

            capi.World.SpawnParticles(particles, null);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            if (dsc.Length > 0 && dsc[dsc.Length - 1] != '\n') dsc.AppendLine();

            // The slot count shown comes from the "slots" attribute, defaulting to 60.
            dsc.AppendLine(Lang.Get("brinevan:pocketrift-info", Attributes?["slots"].AsInt(60) ?? 60));
            if (inSlot?.Itemstack != null) SoulboundItems.AppendInfo(inSlot.Itemstack, dsc);
        }
    }
}
