// Stand-in of the game's type Vintagestory.GameContent.BlockLootVessel: the game's loot vessel, which drops what its loot list rolls.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockLootVessel : Block
    {
        /// <summary>Each of the loot list's tries draws one of its items, weighted by their chances.</summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var items = Attributes?["lootList"]?["items"]?.AsArray() ?? Array.Empty<JsonObject>();
            double total = items.Sum(i => i["chance"].AsDouble(1));
            var drops = new List<ItemStack>();
            for (int t = 0; t < Attributes["lootList"]["tries"].AsInt(1); t++)
            {
                double r = world.Rand.NextDouble() * total;
                foreach (var i in items)
                {
                    if ((r -= i["chance"].AsDouble(1)) >= 0) continue;
                    var code = new AssetLocation(i["code"].AsString());
                    CollectibleObject c = i["type"].AsString("block") == "item" ? world.GetItem(code) : world.GetBlock(code);
                    if (c != null) drops.Add(new ItemStack(c));
                    break;
                }
            }
            return drops.ToArray();
        }
    }
}
