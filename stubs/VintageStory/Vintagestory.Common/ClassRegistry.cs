// Stand-in of the game's type Vintagestory.Common.ClassRegistry: the engine's registry of block, item, block entity, entity and behaviour classes.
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

namespace Vintagestory.Common
{
    public class ClassRegistry : IClassRegistryAPI
    {
        public Dictionary<string, Type> BlockClassToTypeMapping { get; } = new Dictionary<string, Type>();
        public Dictionary<string, Type> ItemClassToTypeMapping { get; } = new Dictionary<string, Type>();
        public Dictionary<string, Type> BlockEntityClassToTypeMapping { get; } = new Dictionary<string, Type>();
        public Dictionary<string, Type> BlockBehaviorClassToTypeMapping = new Dictionary<string, Type>();
        public Dictionary<string, Type> BlockEntityBehaviorClassToTypeMapping = new Dictionary<string, Type>();
        public Dictionary<string, Type> CollectibleBehaviorClassToTypeMapping = new Dictionary<string, Type>();
        public Dictionary<string, Type> EntityClassToTypeMapping = new Dictionary<string, Type>();
        public Dictionary<string, Type> EntityBehaviorClassToTypeMapping = new Dictionary<string, Type>();
        public ClassRegistry()
        {
            // This stub starts with a fixed set of names. In the game, mods add their block, item,
            // entity and behavior classes through the API's RegisterBlockClass and similar calls,
            // so a name that nothing has added gives null or a default type here.
            BlockClassToTypeMapping["Block"] = typeof(Block);
            ItemClassToTypeMapping["Item"] = typeof(Item);
            // The game's own block and item classes that the parts' assets name.
            foreach (var t in new[] { typeof(Vintagestory.GameContent.BlockFence), typeof(Vintagestory.GameContent.BlockWattleFence), typeof(Vintagestory.GameContent.BlockPlant), typeof(Vintagestory.GameContent.BlockMushroom), typeof(Vintagestory.GameContent.BlockFirepit), typeof(Vintagestory.GameContent.BlockPitkiln), typeof(Vintagestory.GameContent.BlockClayOven), typeof(Vintagestory.GameContent.BlockLabeledChest), typeof(Vintagestory.GameContent.BlockBaseDoor), typeof(Vintagestory.GameContent.BlockBed), typeof(Vintagestory.GameContent.BlockLantern), typeof(Vintagestory.GameContent.BlockForge), typeof(Vintagestory.GameContent.BlockAnvil), typeof(Vintagestory.GameContent.BlockBellows), typeof(Vintagestory.GameContent.BlockToolMold), typeof(Vintagestory.GameContent.BlockIngotMold), typeof(Vintagestory.GameContent.BlockMoldRack), typeof(Vintagestory.GameContent.BlockBloomery), typeof(Vintagestory.GameContent.BlockLootVessel), typeof(Vintagestory.GameContent.BlockMultiblock), typeof(Vintagestory.GameContent.BlockSmeltedContainer), typeof(Vintagestory.GameContent.BlockCrate) })
                BlockClassToTypeMapping[t.Name] = t;
            foreach (var t in new[] { typeof(Vintagestory.GameContent.ItemChisel), typeof(Vintagestory.GameContent.ItemFirewood), typeof(Vintagestory.GameContent.ItemIngot), typeof(Vintagestory.GameContent.ItemHammer) })
                ItemClassToTypeMapping[t.Name] = t;
            EntityClassToTypeMapping["EntityAgent"] = typeof(EntityAgent);
            EntityClassToTypeMapping["EntityPlayer"] = typeof(EntityPlayer);
            EntityClassToTypeMapping["EntityItem"] = typeof(EntityItem);
            BlockBehaviorClassToTypeMapping["CanIgnite"] = typeof(Vintagestory.GameContent.BlockBehaviorCanIgnite);
            CollectibleBehaviorClassToTypeMapping["HeldBag"] = typeof(Vintagestory.GameContent.CollectibleBehaviorHeldBag);
            CollectibleBehaviorClassToTypeMapping["BoatableCrate"] = typeof(Vintagestory.GameContent.CollectibleBehaviorBoatableCrate);
            CollectibleBehaviorClassToTypeMapping["wearable"] = typeof(Vintagestory.GameContent.CollectibleBehaviorWearable);
            BlockEntityBehaviorClassToTypeMapping["Animatable"] = typeof(Vintagestory.GameContent.BEBehaviorAnimatable);
            EntityBehaviorClassToTypeMapping["health"] = typeof(Vintagestory.GameContent.EntityBehaviorHealth);
            EntityBehaviorClassToTypeMapping["nametag"] = typeof(Vintagestory.GameContent.EntityBehaviorNameTag);
            EntityBehaviorClassToTypeMapping["rideable"] = typeof(Vintagestory.GameContent.EntityBehaviorRideable);
            EntityBehaviorClassToTypeMapping["seatable"] = typeof(Vintagestory.GameContent.EntityBehaviorSeatable);
            EntityBehaviorClassToTypeMapping["seraphinventory"] = typeof(Vintagestory.GameContent.EntityBehaviorSeraphInventory);
        }
        public string GetBlockEntityClass(Type type) => BlockEntityClassToTypeMapping.FirstOrDefault(kv => kv.Value == type).Key;
        public Type GetBlockEntityType(string className) => className != null && BlockEntityClassToTypeMapping.TryGetValue(className, out var t) ? t : null;
        public BlockEntity CreateBlockEntity(string className) => GetBlockEntityType(className) is Type t ? (BlockEntity)Activator.CreateInstance(t) : null;
        public Entity CreateEntity(EntityProperties entityType)
        {
            Type t = entityType?.Class != null && EntityClassToTypeMapping.TryGetValue(entityType.Class, out var c) ? c : typeof(EntityAgent);
            var e = (Entity)Activator.CreateInstance(t);
            e.Properties = entityType;
            return e;
        }
        public Entity CreateEntity(string entityClass) => entityClass != null && EntityClassToTypeMapping.TryGetValue(entityClass, out var t) ? (Entity)Activator.CreateInstance(t) : null;
        public string GetEntityClassName(Type entityType) => EntityClassToTypeMapping.FirstOrDefault(kv => kv.Value == entityType).Key;
        public BlockEntityBehavior CreateBlockEntityBehavior(BlockEntity blockEntity, string blockEntityBehaviorName)
            => BlockEntityBehaviorClassToTypeMapping.TryGetValue(blockEntityBehaviorName, out var t) ? (BlockEntityBehavior)Activator.CreateInstance(t, blockEntity) : null;
        public Type GetBlockBehaviorClass(string code) => BlockBehaviorClassToTypeMapping.TryGetValue(code, out var t) ? t : null;
        public Type GetCollectibleBehaviorClass(string code) => CollectibleBehaviorClassToTypeMapping.TryGetValue(code, out var t) ? t : null;
        public Type GetEntityBehaviorClass(string code) => EntityBehaviorClassToTypeMapping.TryGetValue(code, out var t) ? t : null;
        public Type GetBlockEntityBehaviorClass(string code) => BlockEntityBehaviorClassToTypeMapping.TryGetValue(code, out var t) ? t : null;
    }
}
