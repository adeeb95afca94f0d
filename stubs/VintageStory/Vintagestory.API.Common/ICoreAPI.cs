// Stand-in of the game's type Vintagestory.API.Common.ICoreAPI: the API a mod is given on each side.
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
    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        /// <summary>Entity tag names of this side, one registry per API.</summary>
        EntityTagRegistry EntityTagRegistry => EntityTagRegistries.GetValue(this, _ => new EntityTagRegistry());
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ICoreAPI, EntityTagRegistry> EntityTagRegistries = new System.Runtime.CompilerServices.ConditionalWeakTable<ICoreAPI, EntityTagRegistry>();
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        IAssetManager Assets { get; }
        IChatCommandApi ChatCommands { get; }
        IClassRegistryAPI ClassRegistry { get; }
        string DataBasePath { get; }
        Dictionary<string, object> ObjectCache { get; }
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterItemClass(string itemClassName, Type itemType);
        void RegisterBlockEntityClass(string blockEntityClassName, Type blockentity);
        void RegisterBlockBehaviorClass(string blockBehaviorName, Type blockBehaviorType);
        void RegisterBlockEntityBehaviorClass(string blockEntityBehaviorName, Type blockEntityBehaviorType);
        void RegisterCollectibleBehaviorClass(string behaviorName, Type behaviorType);
        void RegisterEntity(string className, Type entity);
        void RegisterEntityBehaviorClass(string entityBehaviorName, Type entityBehavior);
        /// <summary>
        /// Does nothing in this stub, while the game keeps the instancer under this class name.
        /// </summary>
        void RegisterMountable(string className, GetMountableDelegate mountableInstancer) { }
        T LoadModConfig<T>(string jsonfilename);
        JsonObject LoadModConfig(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
        void StoreModConfig(JsonObject jsonSerializeableData, string filename);
        string GetOrCreateDataPath(string foldername);
    }
}
