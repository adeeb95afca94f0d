// Stand-in of the game's type Vintagestory.API.Common.IClassRegistryAPI: the class registry of blocks, items, entities and behaviours.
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

namespace Vintagestory.API.Common
{
    public interface IClassRegistryAPI
    {
        Dictionary<string, Type> BlockClassToTypeMapping { get; }
        Dictionary<string, Type> ItemClassToTypeMapping { get; }
        Dictionary<string, Type> BlockEntityClassToTypeMapping { get; }
        string GetBlockEntityClass(Type type);
        Type GetBlockEntityType(string className);
        BlockEntity CreateBlockEntity(string className);
        Type GetBlockBehaviorClass(string code);
        Type GetCollectibleBehaviorClass(string code);
        Type GetEntityBehaviorClass(string code);
        Type GetBlockEntityBehaviorClass(string code);
        Entity CreateEntity(EntityProperties entityType);
        Entity CreateEntity(string entityClass);
        string GetEntityClassName(Type entityType);
        BlockEntityBehavior CreateBlockEntityBehavior(BlockEntity blockEntity, string blockEntityBehaviorName);
    }
}
