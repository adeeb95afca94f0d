// Stand-in of the game's type Vintagestory.Common.CoreAPIBase: the part of the mod API common to both sides.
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
    /// <summary>
    /// Exposes each shared service as a public native field with an interface view over it. The
    /// Register methods store a name in the matching map of ClassRegistryNative, and a later type
    /// replaces an earlier one. Mod configs are JSON files under the ModConfig folder of
    /// DataBasePath, which each call creates. Loading a missing file gives default or null. Setting
    /// DataBasePath to a value other than null also sets GamePaths.DataPath.
    /// </summary>
    public abstract class CoreAPIBase : ICoreAPI
    {
        public abstract EnumAppSide Side { get; }
        public GameWorld WorldNative;
        public IWorldAccessor World => WorldNative;
        public ILogger Logger { get; set; }
        public ModLoader ModLoaderNative = new ModLoader();
        public IModLoader ModLoader => ModLoaderNative;
        public EventManagerBase EventNative;
        public IEventAPI Event => EventNative;
        public abstract INetworkAPI Network { get; }
        public AssetManager AssetsNative;
        public IAssetManager Assets => AssetsNative;
        public ChatCommandApi ChatCommandsNative = new ChatCommandApi();
        public IChatCommandApi ChatCommands => ChatCommandsNative;
        public ClassRegistry ClassRegistryNative;
        public IClassRegistryAPI ClassRegistry => ClassRegistryNative;
        private string dataBasePath;
        public string DataBasePath { get => dataBasePath; set { dataBasePath = value; if (value != null) GamePaths.DataPath = value; } }
        public Dictionary<string, object> ObjectCache { get; } = new Dictionary<string, object>();
        public void RegisterBlockClass(string blockClassName, Type blockType) => Register(ClassRegistryNative.BlockClassToTypeMapping, blockClassName, blockType);
        public void RegisterItemClass(string itemClassName, Type itemType) => Register(ClassRegistryNative.ItemClassToTypeMapping, itemClassName, itemType);
        public void RegisterBlockEntityClass(string blockEntityClassName, Type blockentity) => Register(ClassRegistryNative.BlockEntityClassToTypeMapping, blockEntityClassName, blockentity);
        public void RegisterBlockBehaviorClass(string blockBehaviorName, Type blockBehaviorType) => Register(ClassRegistryNative.BlockBehaviorClassToTypeMapping, blockBehaviorName, blockBehaviorType);
        public void RegisterBlockEntityBehaviorClass(string blockEntityBehaviorName, Type blockEntityBehaviorType) => Register(ClassRegistryNative.BlockEntityBehaviorClassToTypeMapping, blockEntityBehaviorName, blockEntityBehaviorType);
        public void RegisterCollectibleBehaviorClass(string behaviorName, Type behaviorType) => Register(ClassRegistryNative.CollectibleBehaviorClassToTypeMapping, behaviorName, behaviorType);
        public void RegisterEntity(string className, Type entity) => Register(ClassRegistryNative.EntityClassToTypeMapping, className, entity);
        public void RegisterEntityBehaviorClass(string entityBehaviorName, Type entityBehavior) => Register(ClassRegistryNative.EntityBehaviorClassToTypeMapping, entityBehaviorName, entityBehavior);
        // A name that another mod already holds is taken over, and the engine says so; the game's own classes may be replaced.
        void Register(Dictionary<string, Type> map, string name, Type type)
        {
            if (map.TryGetValue(name, out var old) && old != type && old.Assembly != typeof(CoreAPIBase).Assembly)
                Logger?.Warning("Class name {0} registered twice: {1} and {2}", name, old.FullName, type.FullName);
            map[name] = type;
        }
        string ConfigPath(string filename) => Path.Combine(GetOrCreateDataPath("ModConfig"), filename);
        /// <summary>Creates the folder of a config file given with sub folders ("mod/settings.json").</summary>
        static string CreateConfigDir(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)); return path; }
        public T LoadModConfig<T>(string jsonfilename)
        {
            var path = ConfigPath(jsonfilename);
            return File.Exists(path) ? Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }
        public JsonObject LoadModConfig(string filename)
        {
            var path = ConfigPath(filename);
            return File.Exists(path) ? new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(path))) : null;
        }
        public void StoreModConfig<T>(T jsonSerializeableData, string filename) => File.WriteAllText(CreateConfigDir(ConfigPath(filename)), Newtonsoft.Json.JsonConvert.SerializeObject(jsonSerializeableData, Newtonsoft.Json.Formatting.Indented));
        public void StoreModConfig(JsonObject jsonSerializeableData, string filename) => File.WriteAllText(ConfigPath(filename), jsonSerializeableData.Token.ToString());
        public string GetOrCreateDataPath(string foldername)
        {
            var path = Path.Combine(DataBasePath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
