// Stand-in of the game's type Vintagestory.GameContent.BlockEntityToolMold: the tool mold block entity: fills with one metal up to its capacity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class BlockEntityToolMold : BlockEntity, ILiquidMetalSink
    {
        public ItemStack MetalContent;
        public int FillLevel;
        int requiredUnits = 100;
        float fillHeight = 2;
        bool breaksWhenFilled;
        public int RequiredUnits { get => requiredUnits; set => requiredUnits = value; }
        public bool Shattered;
        public bool BreaksWhenFilled { get => breaksWhenFilled; set => breaksWhenFilled = value; }
        public float Temperature = 20;
        public bool IsFull => FillLevel >= RequiredUnits;
        /// <summary>
        /// Temperature changes only when metal is poured in, so in this stub a mold counts as
        /// hardened only if its metal arrived below 300. In the game, the poured metal cools over
        /// time.
        /// </summary>
        public bool IsHardened => Temperature < 300;
        public bool CanReceiveAny => !Shattered && !IsFull;
        public bool CanReceive(ItemStack metal) => MetalContent == null || MetalContent.Collectible == metal?.Collectible;
        public void BeginFill(Vec3d hitPosition) { }
        public void ReceiveLiquidMetal(ItemStack metal, ref int amount, float temperature)
        {
            if (!CanReceiveAny || !CanReceive(metal)) return;
            MetalContent ??= metal.Clone();
            int take = Math.Min(amount, RequiredUnits - FillLevel);
            FillLevel += take; amount -= take; Temperature = temperature;
            MarkDirty();
        }
        public void OnPourOver() { }
        /// <summary>A full, hardened mold gives the player its cast: the block's "drop" (its {metal} the metal's last code part); the mold is empty then.</summary>
        bool TryTakeContents(IPlayer byPlayer)
        {
            if (!IsFull || !IsHardened || MetalContent == null) return false;
            var code = Block?.Attributes?["drop"]["code"].AsString()?.Replace("{metal}", MetalContent.Collectible.LastCodePart());
            var cast = code == null ? null : (CollectibleObject)Api.World.GetItem(new AssetLocation(code)) ?? Api.World.GetBlock(new AssetLocation(code));
            if (cast == null) return false;
            byPlayer.InventoryManager.TryGiveItemstack(new ItemStack(cast));
            MetalContent = null; FillLevel = 0;
            MarkDirty();
            return true;
        }
    }
}
