// The start: a small console host that plays the game's part. It creates the stand-in server and client
// in one process, loads every part's ModSystems and assets, joins one player and runs typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace GameHost
{
    public class Host
    {
        public const int TickMs = 50;
        public readonly LocalConnection Connection = new LocalConnection();
        public readonly ServerMain Server;
        public readonly ClientMain Client;
        public readonly ServerCoreAPI Sapi;
        public readonly ClientCoreAPI Capi;
        public ServerPlayer Player;
        public ClientPlayer ClientPlayer;
        public readonly List<string> Output = new List<string>();
        readonly TextWriter console;
        readonly List<(ModSystem system, EnumAppSide side)> systems = new List<(ModSystem, EnumAppSide)>();
        /// <summary>The ids of the data folder's content mods, read once with their asset folders.</summary>
        readonly List<string> contentModIds = new List<string>();
        readonly SideThread serverThread = new SideThread("Server"), clientThread = new SideThread("Client");

        /// <summary>Runs work on the server's thread and waits for it.</summary>
        public void OnServer(Action work) => serverThread.Run(work);
        public T OnServer<T>(Func<T> work) => serverThread.Run(work);
        /// <summary>Runs work on the client's thread and waits for it.</summary>
        public void OnClient(Action work) => clientThread.Run(work);
        public T OnClient<T>(Func<T> work) => clientThread.Run(work);

        static Host()
        {
            // Mono.Cairo asks for the Windows name of the cairo library; on Linux it is libcairo.so.2.
            NativeLibrary.SetDllImportResolver(typeof(Cairo.Context).Assembly, (name, asm, path) =>
                name == "libcairo-2.dll" ? NativeLibrary.Load("libcairo.so.2") : IntPtr.Zero);
        }

        public static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Games.sln"))) dir = dir.Parent;
            return dir?.FullName ?? Directory.GetCurrentDirectory();
        }

        /// <summary>Starts the server and the client with every part loaded, and joins one player.</summary>
        static Host current;
        bool stopped;

        /// <summary>Starts the server and the client with every part loaded, and joins one player.
        /// One game runs in a process at a time: a host still running is stopped first, as leaving a world does.
        /// The client plays the named player (uid: the name in lower case and "uid", as "join" gives it).</summary>
        public static Host Start(string dataPath = null, TextWriter console = null, string playerRole = "admin", string playerName = "Player1")
        {
            current?.Stop();
            GameWorld.SharedClock = 0;   // the engine's milliseconds start again; the calendar goes on from the save
            GameWorld.NextEntityId = 1;  // entity ids start again too, as in a new process; the save's counter goes on
            var host = new Host(dataPath ?? Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N")), console);
            host.Connection.RunOnServer = host.OnServer;
            host.Connection.RunOnClient = host.OnClient;
            current = host;
            host.Boot(playerRole, playerName);
            return host;
        }

        Host(string dataPath, TextWriter console)
        {
            this.console = console;
            Directory.CreateDirectory(dataPath);
            LoggerBase.Output = new OutputWriter(this);
            ClientCoreAPI.OnChatShown += msg => { if (ReferenceEquals(Capi?.Main, Client)) Print("[chat] " + msg); };
            Connection.ShowToPlayerWithoutClient = (name, text) => Print("[to " + name + "] " + text);
            GuiDialog.OpenedOrClosed += (dlg, open) => Print("[dialog " + (open ? "opened" : "closed") + "] " + dlg.GetType().Name);

            var assets = new AssetManager();
            assets.AddFolder(Path.Combine(RepositoryRoot(), "stubs", "VintageStory", "assets"));
            assets.AddFolder(Path.Combine(RepositoryRoot(), "stubs", "RPVoiceChat", "assets"));
            foreach (var part in Directory.GetDirectories(RepositoryRoot(), "0*_*").OrderBy(d => d)) assets.AddFolder(Path.Combine(part, "assets"));
            // The content mods in the data folder's Mods folder (each its assets), as the game loads a data folder's mods.
            string userMods = Path.Combine(dataPath, "Mods");
            if (Directory.Exists(userMods)) foreach (var mod in Directory.GetDirectories(userMods).OrderBy(d => d))
            {
                assets.AddFolder(Path.Combine(mod, "assets"));
                // Each is a mod too, with no systems: the id its modinfo.json gives, else the folder's name.
                string info = Path.Combine(mod, "modinfo.json");
                contentModIds.Add(((File.Exists(info) ? (string)JObject.Parse(File.ReadAllText(info)).GetValue("modid", StringComparison.OrdinalIgnoreCase) : null) ?? Path.GetFileName(mod)).ToLowerInvariant());
            }
            foreach (var a in assets.AllAssets.Values.Where(a => a.Location.Path == "lang/en.json")) Lang.Load(a.Location.Domain, a.ToText());

            Server = new ServerMain(Connection) { Logger = new LoggerBase("Server") };
            Sapi = new ServerCoreAPI { Main = Server, WorldNative = Server, Logger = Server.Logger, AssetsNative = assets, DataBasePath = dataPath, ClassRegistryNative = new ClassRegistry() };
            Sapi.EventNative = new ServerEventManager(() => GameWorld.SharedClock) { Logger = Server.Logger };
            // A stack dropped in the world is what the player sees fall.
            ((ServerEventManager)Sapi.EventNative).OnEntitySpawn += e => { if (e is EntityItem d) Print($"[drop] {d.Itemstack?.Collectible?.Code} x{d.Itemstack?.StackSize} at {(int)d.Pos.X} {(int)d.Pos.Y} {(int)d.Pos.Z} (entity {d.EntityId})"); };
            Sapi.NetworkNative = new ServerNetworkAPI(Connection);
            Server.ServerApi = Sapi; Server.Api = Sapi; Server.ClassRegistryNative = Sapi.ClassRegistryNative;
            Server.SaveGameNative = new SaveGame(Path.Combine(dataPath, "savegame.json"));
            new CmdLand(Server);
            new CmdPlayerState(Server);
            new CmdTime(Server);
            new CmdGiveItem(Server);
            new CmdPlayerGroups(Server);

            Client = new ClientMain(Connection) { Logger = new LoggerBase("Client") };
            Capi = new ClientCoreAPI { Main = Client, WorldNative = Client, Logger = Client.Logger, AssetsNative = assets, DataBasePath = dataPath, ClassRegistryNative = new ClassRegistry() };
            Capi.EventNative = new ClientEventManager(() => GameWorld.SharedClock) { Logger = Client.Logger };
            Capi.NetworkNative = new ClientNetworkAPI(Connection);
            ((GameWorld)Client).Api = Capi; Client.api = Capi; Client.ClassRegistryNative = Capi.ClassRegistryNative;
            Client.Calendar = Server.Calendar;
            new HudDialogChat(Capi);
        }

        void Boot(string playerRole, string playerName)
        {
            // The game's own content mod systems (the world map...) load as the game's mods do.
            var types = ModAssemblies().Prepend(typeof(ServerMain).Assembly).SelectMany(SafeTypes).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var side in new[] { EnumAppSide.Server, EnumAppSide.Client })
                (side == EnumAppSide.Server ? (Action<Action>)OnServer : OnClient)(() => StartSide(side, types));
            OnServer(() =>
            {
                var events = (ServerEventManager)Sapi.EventNative;
                Sapi.CurrentRunPhase = EnumServerRunPhase.GameReady;
                Server.LoadItemCodes();
                events.TriggerSaveGameLoaded();
                events.TriggerRunPhase(EnumServerRunPhase.WorldReady);
                events.TriggerRunPhase(EnumServerRunPhase.GameReady);
                events.TriggerRunPhase(EnumServerRunPhase.RunGame);
                Sapi.CurrentRunPhase = EnumServerRunPhase.RunGame;
            });
            // The client gets the server's block mapping with its missing blocks, as the game sends it on join.
            OnClient(() => { foreach (var b in Server.Blocks.Skip(Client.Blocks.Count)) Client.Blocks.Add(new Block { Code = b.Code, BlockId = b.BlockId, IsMissing = true }); });
            // The game's server runs before a client can finish joining: a second of server ticks.
            for (int i = 0; i < 1000 / TickMs; i++) { GameWorld.SharedClock += TickMs; OnServer(() => Server.Tick(TickMs / 1000f)); Pump(); }
            JoinPlayer(playerName.ToLowerInvariant() + "uid", playerName, playerRole);
            // The saved blocks come back as the chunks around the joined player load, and the entities stored in the columns in its view.
            OnServer(() => Server.LoadBlocks());
            OnServer(() => Server.UpdateLoadedColumns());
            Pump();
            // The level is final once the own player's entity has arrived, as in the game.
            OnClient(() => ((ClientEventManager)Capi.EventNative).TriggerLevelFinalize());
            Pump();
        }

        void StartSide(EnumAppSide side, List<Type> types)
        {
            {
                CoreAPIBase api = side == EnumAppSide.Server ? Sapi : Capi;
                var mods = new Dictionary<Assembly, Mod>();
                foreach (var t in types)
                {
                    if (!mods.TryGetValue(t.Assembly, out var mod))
                    {
                        string id = t.Assembly.GetName().Name.ToLowerInvariant();
                        mods[t.Assembly] = mod = new Mod { Info = new ModInfo { ModID = id, Name = id }, Logger = new LoggerBase(side + " " + id), FileName = t.Assembly.Location };
                        api.ModLoaderNative.ModList.Add(mod);
                    }
                    var sys = (ModSystem)Activator.CreateInstance(t);
                    sys.Mod = mod;
                    if (!Try(() => sys.ShouldLoad(api), $"{t.Name}.ShouldLoad", false)) continue;
                    api.ModLoaderNative.SystemList.Add(sys);
                }
                foreach (string id in contentModIds) api.ModLoaderNative.ModList.Add(new Mod { Info = new ModInfo { ModID = id, Name = id }, Logger = new LoggerBase(side + " " + id) });
                foreach (var mod in api.ModLoaderNative.ModList) mod.Systems = api.ModLoaderNative.SystemList.Where(s => s.Mod == mod).ToArray();
                var ordered = api.ModLoaderNative.SystemList.OrderBy(s => s.ExecuteOrder()).ToList();
                foreach (var s in ordered) systems.Add((s, side));
                foreach (var s in ordered) Try(() => s.StartPre(api), $"{s.GetType().Name}.StartPre");
                foreach (var s in ordered) Try(() => s.Start(api), $"{s.GetType().Name}.Start");
                // Systems of a lower order than the game's content loaders see the assets before the patches and types.
                foreach (var s in ordered.Where(s => s.ExecuteOrder() < ContentOrder)) Try(() => s.AssetsLoaded(api), $"{s.GetType().Name}.AssetsLoaded");
                if (side == EnumAppSide.Server) ApplyPatches(api);   // the client gets the server's patched types
                LoadTypes(api);
                LoadSmithingRecipes(api);
                foreach (var s in ordered.Where(s => s.ExecuteOrder() >= ContentOrder)) Try(() => s.AssetsLoaded(api), $"{s.GetType().Name}.AssetsLoaded");
                foreach (var s in ordered) Try(() => s.AssetsFinalize(api), $"{s.GetType().Name}.AssetsFinalize");
                foreach (var c in api.WorldNative.Collectibles) Try(() => c.OnLoaded(api), $"{c.Code}.OnLoaded");
                if (side == EnumAppSide.Server) foreach (var s in ordered) Try(() => s.StartServerSide(Sapi), $"{s.GetType().Name}.StartServerSide");
                else foreach (var s in ordered) Try(() => s.StartClientSide(Capi), $"{s.GetType().Name}.StartClientSide");
            }
        }

        public void JoinPlayer(string uid, string name, string role)
        {
            ClientPlayer = new ClientPlayer { Client = Client, PlayerUID = uid, PlayerName = name, Role = Server.Roles[role] };
            ClientPlayer.InventoryManagerNative = new PlayerInventoryManager(uid, Capi);
            ClientPlayer.WorldDataNative.PlayerUID = uid;
            Client.PlayerNative = ClientPlayer;
            Player = OnServer(() => Server.JoinPlayer(uid, name, role));
            OnClient(() => ((ClientEventManager)Capi.EventNative).TriggerPlayerJoin(uid));
        }

        /// <summary>Another player joins on the server alone, with no client of its own (uid: the name in lower case and "uid"); what it is sent is printed as "[to name] text".</summary>
        public void JoinOther(string name, string role)
        {
            if (Server.Players.Any(p => p.PlayerName == name)) { Print("[host] " + name + " is already online"); return; }
            if (!Server.Roles.ContainsKey(role)) { Print("[host] no role " + role + ": " + string.Join(", ", Server.Roles.Keys)); return; }
            var player = OnServer(() => Server.JoinPlayer(name.ToLowerInvariant() + "uid", name, role));
            Print("[host] " + name + " joined as entity " + player.Entity.EntityId);
        }

        /// <summary>A line typed as a player joined by "join", who has no client: a server command "/...", "use x y z" (the block's use on the server,
        /// once the server grants the player use of it where it is claimed), "hit &lt;entityid&gt;" (the player's hit, on the server) or "inv" (the stacks he carries).</summary>
        public void RunAs(string name, string line)
        {
            var player = Server.Players.FirstOrDefault(p => p.PlayerName == name && p != Player);
            if (player == null) { Print("[host] " + name + " has not joined: join " + name); return; }
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (line.StartsWith('/')) OnServer(() => RunCommand(Sapi, player, line.Substring(1), r => player.SendMessage(0, r, EnumChatType.CommandSuccess)));
            else if (w.Length == 4 && w[0] == "use") OnServer(() =>
            {
                var pos = new BlockPos(int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3]));
                var block = Server.GetBlock(pos); var sel = Selection(Server, pos);
                if (!Server.Claims.TryAccess(player, pos, EnumBlockAccessFlags.Use)) { Print("[host] " + name + " cannot use " + block.Code + ": claimed"); return; }
                player.CurrentBlockSelection = sel;
                if (block.OnBlockInteractStart(Server, player, sel)) ((ServerEventManager)Sapi.EventNative).TriggerDidUseBlock(player, sel);
                Print("[host] " + name + " used " + block.Code);
            });
            else if (w.Length == 2 && w[0] == "hit" && long.TryParse(w[1], out long id)) OnServer(() =>
            {
                if (Server.GetEntityById(id) is Entity e) e.OnInteract(player.Entity, player.InventoryManager.ActiveHotbarSlot, e.Pos.XYZ, EnumInteractMode.Hurt);
                else Print("[host] no entity " + id);
            });
            else if (line == "inv") OnServer(() =>
            {
                foreach (var inv in player.InventoryManager.Inventories.Values.OfType<InventoryBase>())
                    for (int i = 0; i < inv.Count; i++) if (!inv[i].Empty) Print("[to " + name + "] " + inv.InventoryID + " " + i + ": " + SlotText(inv[i]));
            });
            else Print("[host] a player without a client types /cmd, use x y z, hit <entityid> or inv");
        }

        static IEnumerable<Assembly> ModAssemblies()
        {
            var skip = new[] { "VintagestoryAPI", "GameHost" };
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (skip.Contains(name) || name.StartsWith("System.") || name.StartsWith("Microsoft.") || name.Contains("xunit") || name.Contains("Test")) continue;
                Assembly asm;
                try { asm = Assembly.Load(AssemblyName.GetAssemblyName(file)); } catch { continue; }
                if (asm.GetReferencedAssemblies().Any(r => r.Name == "VintagestoryAPI")) yield return asm;
            }
        }
        static IEnumerable<Type> SafeTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { LoggerBase.Output?.WriteLine("[host error] " + a.GetName().Name + ": " + e.LoaderExceptions.FirstOrDefault()?.Message); return e.Types.Where(t => t != null); } }

        const double ContentOrder = 0.05;

        // The mods' JSON patches (patches/*.json): each "add" or "addmerge" puts its value into the named asset at its path
        // ("-" appends to an array; "addmerge" merges into an object already there).
        void ApplyPatches(CoreAPIBase api)
        {
            foreach (var asset in api.AssetsNative.AllAssets.Values.Where(a => a.Location.Path.StartsWith("patches/") && a.Location.Path.EndsWith(".json")).OrderBy(a => a.Location.ToString()).ToList())
            {
                JArray ops;
                try { ops = JArray.Parse(asset.ToText()); } catch (Exception e) { api.Logger.Error("Bad patch file {0}: {1}", asset.Location, e.Message); continue; }
                foreach (var op in ops.OfType<JObject>())
                {
                    var target = api.AssetsNative.TryGet(AssetLocation.Create((string)op["file"], "game"));
                    var keys = ((string)op["path"] ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
                    JToken root = target == null ? null : JToken.Parse(target.ToText()), parent = root;
                    foreach (var k in keys.SkipLast(1)) parent = parent is JArray pa && int.TryParse(k, out int i) ? pa.ElementAtOrDefault(i) : parent?[k];
                    if (keys.Length == 0 || parent == null) { api.Logger.Warning("Patch {0}: {1} has no {2}", asset.Location, op["file"], op["path"]); continue; }
                    string last = keys[^1]; var value = op["value"].DeepClone();
                    if (parent is JArray array) { if (last == "-") array.Add(value); else array.Insert(int.Parse(last), value); }
                    else if ((string)op["op"] == "addmerge" && parent[last] is JObject existing && value is JObject) existing.Merge(value);
                    else parent[last] = value;
                    target.Data = System.Text.Encoding.UTF8.GetBytes(root.ToString());
                    target.IsPatched = true;
                }
            }
        }

        // Block, item and entity types from every part's assets, one set of instances per side.
        void LoadTypes(CoreAPIBase api)
        {
            var world = api.WorldNative; var reg = api.ClassRegistryNative;
            foreach (var asset in api.AssetsNative.AllAssets.Values.Where(a => a.Location.Path.EndsWith(".json")).OrderBy(a => a.Location.ToString()))
            {
                string path = asset.Location.Path, domain = asset.Location.Domain;
                bool isBlock = path.StartsWith("blocktypes/"), isItem = path.StartsWith("itemtypes/"), isEntity = path.StartsWith("entities/");
                if (!isBlock && !isItem && !isEntity) continue;
                JObject json;
                try { json = JObject.Parse(asset.ToText()); } catch (Exception e) { api.Logger.Error("Bad type file {0}: {1}", asset.Location, e.Message); continue; }
                if (isEntity)
                {
                    foreach (var (code, variant) in Variants(AssetLocation.Create((string)json["code"], domain), json["variantgroups"] as JArray))
                        world.EntityTypes.Add(new EntityProperties { Code = code, Class = (string)json["class"], Attributes = new JsonObject(json["attributes"]), Variant = new Dictionary<string, string>(variant),
                            BehaviorsAsJsonObj = (json["behaviors"] as JArray)?.Select(b => new JsonObject(b)).ToList() ?? new List<JsonObject>(),
                            Client = json["client"]?["shape"]?["base"] is JToken shapeBase ? new EntityClientProperties { Shape = new CompositeShape { Base = AssetLocation.Create((string)shapeBase, domain) } } : null });
                    continue;
                }
                foreach (var (code, variant) in Variants(AssetLocation.Create((string)json["code"], domain), json["variantgroups"] as JArray))
                {
                    string cls = (string)json["class"] ?? (isBlock ? "Block" : "Item");
                    var map = isBlock ? reg.BlockClassToTypeMapping : reg.ItemClassToTypeMapping;
                    if (!map.TryGetValue(cls, out var type)) { api.Logger.Warning("{0}: no class {1}, using the default", code, cls); type = isBlock ? typeof(Block) : typeof(Item); }
                    var obj = (CollectibleObject)Activator.CreateInstance(type);
                    obj.Code = code; obj.Class = cls; obj.Variant = variant; obj.VariantGroups = variant.Keys.ToArray();
                    obj.Attributes = new JsonObject(json["attributes"]);
                    obj.MaxStackSize = (int?)json["maxstacksize"] ?? (int?)json["maxStackSize"] ?? 64;
                    obj.Durability = (int?)json["durability"] ?? 0;
                    obj.AttackPower = (float?)json["attackpower"] ?? 0.5f;
                    if (json["nutritionProps"] is JObject nutrition) obj.NutritionProps = nutrition.ToObject<FoodNutritionProperties>();
                    if ((json["combustibleProps"] ?? ByType(json["combustiblePropsByType"] as JObject, code)) is JObject combustible) obj.CombustibleProps = Combustible(combustible, domain);
                    if (json["grindingProps"] is JObject grinding) obj.GrindingProps = new GrindingProperties { GroundStack = Stack(grinding["groundStack"], domain) };
                    if ((json["transitionableProps"] ?? ByType(json["transitionablePropsByType"] as JObject, code)) is JArray transitions) obj.TransitionableProps = transitions.Select(t => Transitionable((JObject)t, domain)).ToArray();
                    if (json["tool"] != null && Enum.TryParse<EnumTool>((string)json["tool"], true, out var tool)) obj.Tool = tool;
                    obj.ToolTier = (int?)json["tooltier"] ?? 0;
                    if ((json["lightHsv"] ?? ByType(json["lightHsvByType"] as JObject, code)) is JArray hsv) obj.LightHsv = hsv.Select(v => (byte)(int)v).ToArray();
                    if (json["miningspeed"] is JObject speeds) obj.MiningSpeed = speeds.Properties().Where(p => Enum.TryParse<EnumBlockMaterial>(p.Name, true, out _)).ToDictionary(p => Enum.Parse<EnumBlockMaterial>(p.Name, true), p => (float)p.Value);
                    if (json["damagedby"] is JArray damagedBy) obj.DamagedBy = damagedBy.Select(d => Enum.Parse<EnumItemDamageSource>((string)d, true)).ToArray();
                    var behaviors = new List<CollectibleBehavior>();
                    foreach (var b in (json["behaviors"] as JArray) ?? new JArray())
                    {
                        string name = (string)b["name"];
                        Type bt = isBlock ? reg.GetBlockBehaviorClass(name) ?? reg.GetCollectibleBehaviorClass(name) : reg.GetCollectibleBehaviorClass(name);
                        if (bt == null) { api.Logger.Warning("{0}: no behavior {1}", code, name); continue; }
                        var beh = (CollectibleBehavior)Activator.CreateInstance(bt, obj);
                        beh.Initialize(new JsonObject(b["properties"] ?? new JObject()));
                        behaviors.Add(beh);
                    }
                    obj.CollectibleBehaviors = behaviors.ToArray();
                    if (obj is Block block)
                    {
                        block.BlockId = world.Blocks.Count;
                        block.EntityClass = (string)json["entityClass"] ?? (string)json["entityclass"];
                        block.BlockBehaviors = behaviors.OfType<BlockBehavior>().ToArray();
                        block.BlockEntityBehaviors = ((json["entityBehaviors"] as JArray) ?? new JArray()).Select(b => new BlockEntityBehaviorType { Name = (string)b["name"], properties = new JsonObject(b["properties"]) }).ToArray();
                        if (json["shape"]?["base"] != null) block.Shape = new CompositeShape { Base = AssetLocation.Create((string)json["shape"]["base"], domain) };
                        block.Replaceable = (int?)json["replaceable"] ?? 0;
                        block.RequiredMiningTier = (int?)json["requiredMiningTier"] ?? 0;
                        if (json["blockmaterial"] != null && Enum.TryParse<EnumBlockMaterial>((string)json["blockmaterial"], true, out var mat)) block.BlockMaterial = mat;
                        world.Blocks.Add(block);
                    }
                    else { ((Item)obj).ItemId = world.Items.Count; world.Items.Add((Item)obj); }
                }
            }
            // Ground stacks resolve once every type is known, as the game resolves them on load.
            foreach (var c in world.Collectibles) c.GrindingProps?.GroundStack?.Resolve(world, "grinding of " + c.Code);
        }

        // Smithing recipes from every part's recipes/smithing/*.json: the ingredient, the output and the pattern (layers bottom up, rows along z, characters along x, '#' a voxel).
        void LoadSmithingRecipes(CoreAPIBase api)
        {
            var recipes = Vintagestory.GameContent.ApiAdditions.GetSmithingRecipes(api);
            foreach (var asset in api.AssetsNative.AllAssets.Values.Where(a => a.Location.Path.StartsWith("recipes/smithing/") && a.Location.Path.EndsWith(".json")).OrderBy(a => a.Location.ToString()))
            {
                JObject json;
                try { json = JObject.Parse(asset.ToText()); } catch (Exception e) { api.Logger.Error("Bad recipe file {0}: {1}", asset.Location, e.Message); continue; }
                string domain = asset.Location.Domain;
                var recipe = new Vintagestory.GameContent.SmithingRecipe
                {
                    RecipeId = recipes.Count, Name = AssetLocation.Create((string)json["name"] ?? asset.Location.Path, domain),
                    Ingredient = new CraftingRecipeIngredient { Type = ItemClass(json["ingredient"]), Code = AssetLocation.Create((string)json["ingredient"]?["code"], domain) },
                    Output = Stack(json["output"], domain),
                };
                var layers = (json["pattern"] as JArray) ?? new JArray();
                for (int y = 0; y < Math.Min(6, layers.Count); y++)
                {
                    var rows = (JArray)layers[y];
                    for (int z = 0; z < Math.Min(16, rows.Count); z++)
                    {
                        string row = (string)rows[z];
                        for (int x = 0; x < Math.Min(16, row.Length); x++) recipe.Voxels[x, y, z] = row[x] == '#';
                    }
                }
                if (!recipe.Ingredient.Resolve(api.World, asset.Location.ToString()) | !recipe.Output.Resolve(api.World, asset.Location.ToString())) continue;
                recipes.Add(recipe);
            }
        }

        // The value of a "...ByType" object for the variant's code: the first key (a path, with * wildcards) that fits it.
        static JToken ByType(JObject byType, AssetLocation code) =>
            byType?.Properties().FirstOrDefault(p => new AssetLocation(code.Domain, p.Name).WildCardMatch(code) || p.Name == code.Path)?.Value;

        // The combustible properties of a type: burn temperature and duration, melting point and duration, smelted stack and ratio.
        static CombustibleProperties Combustible(JObject json, string domain)
        {
            var props = new CombustibleProperties
            {
                BurnTemperature = (int?)json["burnTemperature"] ?? 0, BurnDuration = (float?)json["burnDuration"] ?? 0,
                MeltingPoint = (int?)json["meltingPoint"] ?? 0, MeltingDuration = (float?)json["meltingDuration"] ?? 0, SmeltedRatio = (int?)json["smeltedRatio"] ?? 1,
            };
            if (json["smeltedStack"] is JObject smelted) props.SmeltedStack = Stack(smelted, domain);
            return props;
        }

        // A transition of a type: its type, fresh and transition hours (a number, or an object whose "avg" is taken), the transitioned stack and its ratio.
        static TransitionableProperties Transitionable(JObject json, string domain)
        {
            var props = new TransitionableProperties { Type = Enum.Parse<EnumTransitionType>((string)json["type"], true), TransitionRatio = (float?)json["transitionRatio"] ?? 1 };
            float Hours(JToken h, float missing) => (float?)(h is JObject o ? o["avg"] : h) ?? missing;
            props.FreshHours = Hours(json["freshHours"], props.FreshHours); props.TransitionHours = Hours(json["transitionHours"], props.TransitionHours);
            if (json["transitionedStack"] is JObject transitioned) props.TransitionedStack = Stack(transitioned, domain);
            return props;
        }

        // A stack named in a JSON file: its type (item unless "block"), code and stack size.
        static JsonItemStack Stack(JToken json, string domain) => new JsonItemStack
        {
            Type = ItemClass(json), Code = AssetLocation.Create((string)json?["code"], domain), StackSize = (int?)json?["stacksize"] ?? (int?)json?["stackSize"] ?? 1
        };
        static EnumItemClass ItemClass(JToken json) => string.Equals((string)json?["type"], "block", StringComparison.OrdinalIgnoreCase) ? EnumItemClass.Block : EnumItemClass.Item;

        static IEnumerable<(AssetLocation, System.Collections.Generic.OrderedDictionary<string, string>)> Variants(AssetLocation code, JArray groups)
        {
            IEnumerable<List<(string group, string state)>> combos = new[] { new List<(string, string)>() };
            foreach (var g in groups ?? new JArray())
                combos = combos.SelectMany(c => ((JArray)g["states"]).Select(s => new List<(string, string)>(c) { ((string)g["code"], (string)s) })).ToList();
            foreach (var c in combos)
            {
                var v = new System.Collections.Generic.OrderedDictionary<string, string>();
                foreach (var (group, state) in c) v[group] = state;
                yield return (new AssetLocation(code.Domain, string.Join("-", new[] { code.Path }.Concat(c.Select(x => x.state)))), v);
            }
        }

        bool Try(Action a, string what) => Try(() => { a(); return true; }, what, false);
        T Try<T>(Func<T> f, string what, T onError)
        {
            try { return f(); }
            catch (Exception e) { Print("[host error] " + what + ": " + e); return onError; }
        }

        public void Print(string line)
        {
            lock (Output) Output.Add(line);
            console?.WriteLine(line);
        }

        /// <summary>The lines printed since the given index.</summary>
        public string OutputSince(int index) { lock (Output) return string.Join("\n", Output.Skip(index)); }

        /// <summary>Delivers the queued packets; the client's copy of the player's inventories then follows the server's.</summary>
        public void Pump() { Connection.Pump(); if (Player != null && ClientPlayer != null) SyncInventory(); }

        public void Tick(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                GameWorld.SharedClock += TickMs;
                OnServer(() => Server.Tick(TickMs / 1000f)); Pump();
                OnClient(() => Client.Tick(TickMs / 1000f)); Pump();
            }
        }

        /// <summary>Runs one typed line and returns what it printed.</summary>
        public string Execute(string line)
        {
            int start = Output.Count;
            Try(() => Run(line.Trim()), "command '" + line + "'");
            Pump();
            return OutputSince(start);
        }

        void Run(string line)
        {
            if (line.Length == 0) return;
            if (line[0] == '/') { OnServer(() => RunCommand(Sapi, Player, line.Substring(1), r => Player.SendMessage(0, r, EnumChatType.CommandSuccess))); return; }
            if (line[0] == '.') { OnClient(() => RunCommand(Capi, ClientPlayer, line.Substring(1), r => Capi.ShowChatMessage(r))); return; }
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int I(int i) => int.Parse(w[i]);
            var (face, hit) = w[0] == "use" || w[0] == "look" || w[0] == "interact" || w[0] == "hit" ? AimPoint(ref w) : (null, null);
            switch (w[0])
            {
                case "place": Place(w[1], new BlockPos(I(2), I(3), I(4))); break;
                case "break": Break(new BlockPos(I(1), I(2), I(3))); break;
                case "use": Use(new BlockPos(I(1), I(2), I(3)), w.Length > 4 ? float.Parse(w[4], System.Globalization.CultureInfo.InvariantCulture) : 0, w.Length > 5 ? I(5) : -1, face, hit); break;
                case "hold": Hold(w[1], w.Length > 2 ? I(2) : 1); break;
                case "pick": Pick(new BlockPos(I(1), I(2), I(3))); break;
                case "offhand": Offhand(w[1], w.Length > 2 ? I(2) : 1); break;
                case "keys": Keys(w.Skip(1).ToArray()); break;
                case "toolmode": ToolMode(w.Length > 1 ? I(1) : -1); break;
                case "look": if (w.Length <= 3) LookEntity(long.Parse(w[1]), w.Length > 2 ? I(2) : -1); else Look(new BlockPos(I(1), I(2), I(3)), w.Length > 4 ? I(4) : -1, face, hit); break;
                case "spawn": Spawn(w[1], new Vec3d(I(2), I(3), I(4))); break;
                case "interact": InteractEntity(long.Parse(w[1]), EnumInteractMode.Interact, w.Length > 2 ? I(2) : -1, hit, w.Length > 3 ? float.Parse(w[3], System.Globalization.CultureInfo.InvariantCulture) : 0); break;
                case "hit": InteractEntity(long.Parse(w[1]), EnumInteractMode.Hurt, w.Length > 2 ? I(2) : -1, hit); break;
                case "entity": ShowEntity(long.Parse(w[1])); break;
                case "key": PressKey(w[1]); break;
                case "click": if ((w.Length == 3 || w.Length == 4 && w[3] == "right") && int.TryParse(w[1], out int x) && int.TryParse(w[2], out int y)) ClickAt(x, y, w.Length == 4 ? EnumMouseButton.Right : EnumMouseButton.Left); else Click(w[1], w.Length > 2 ? string.Join(" ", w.Skip(2)) : null); break;
                case "type": TypeText(w[1], string.Join(" ", w.Skip(2))); break;
                case "wheel": Wheel(I(1)); break;
                case "dialog": ShowDialogs(); break;
                case "tick": Tick(w.Length > 1 ? I(1) : 1); break;
                case "say": Say(line.Substring(3).Trim()); break;
                case "craft": Make(w[1], w.Length > 2 ? I(2) : 1, false); break;
                case "smelt": Make(w[1], w.Length > 2 ? I(2) : 1, true); break;
                case "inv": ShowInventory(w.Skip(1).ToArray()); break;
                case "put": case "take": ClickSlot(I(1), w.Length > 2 ? I(2) : 0); break;
                case "hover": Hover(I(1)); break;
                case "respawn": OnServer(() => { if (Player.Entity.Alive) Print("[host] " + Player.PlayerName + " is alive"); else Server.Respawn(Player); }); break;
                case "climate": float t = float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture); OnServer(() => Server.Climate.Temperature = t); OnClient(() => Client.Climate.Temperature = t); break;
                case "join": JoinOther(w[1], w.Length > 2 ? w[2] : "suplayer"); break;
                case "as": RunAs(w[1], line.Substring(line.IndexOf(w[1], 2, StringComparison.Ordinal) + w[1].Length).Trim()); break;
                default: Print("[host] unknown command: " + w[0]); break;
            }
        }

        void RunCommand(CoreAPIBase api, IPlayer player, string text, Action<string> reply)
        {
            var args = new TextCommandCallingArgs { Caller = new Caller { Type = EnumCallerType.Player, Player = player, Entity = player.Entity, Pos = player.Entity?.Pos.XYZ, CallerPrivileges = player.Privileges } };
            api.ChatCommandsNative.ExecuteUnparsed(text, args, r =>
            {
                if (r.Status == EnumCommandStatus.NoSuchCommand) reply(r.StatusMessage);
                else if (!string.IsNullOrEmpty(r.StatusMessage)) reply(r.StatusMessage);
            });
        }

        static AssetLocation Code(string code) => new AssetLocation(code);

        // A trailing "at [face] hx hy hz" of a line: the face aimed at (for a block) and the hit point, within the block or from the entity's position;
        // the words before it stay the line.
        static (BlockFacing face, Vec3d hit) AimPoint(ref string[] w)
        {
            int at = Array.IndexOf(w, "at");
            if (at < 0) return (null, null);
            var v = w.Skip(at + 1).ToArray(); var face = BlockFacing.FromCode(v.FirstOrDefault());
            double D(int i) => double.Parse(v[i + (face == null ? 0 : 1)], System.Globalization.CultureInfo.InvariantCulture);
            var hit = new Vec3d(D(0), D(1), D(2));
            w = w.Take(at).ToArray();
            return (face, hit);
        }

        // The block aimed at; with a box (its selection box index) that box, and the id it carries, as the engine's ray hands them on.
        // The boxes are the ones the block entity reports where it does (GetSelectionBoxes), else the block's.
        // With a face and a hit point, the player aims at that point of that face (the top's centre when none is given).
        BlockSelection Selection(IWorldAccessor world, BlockPos pos, int box = -1, BlockFacing face = null, Vec3d hit = null)
        {
            var sel = new BlockSelection(pos.Copy(), face ?? BlockFacing.UP, world.BlockAccessor.GetBlock(pos)) { HitPosition = hit?.Clone() ?? new Vec3d(0.5, 1, 0.5) };
            if (box < 0) return sel;
            var be = world.BlockAccessor.GetBlockEntity(pos);
            var boxes = be?.GetType().GetMethod("GetSelectionBoxes", Type.EmptyTypes)?.Invoke(be, null) as Cuboidf[] ?? sel.Block.GetSelectionBoxes(world.BlockAccessor, pos);
            sel.SelectionBoxIndex = box;
            if (boxes != null && box < boxes.Length) sel.SelectionBoxId = boxes[box]?.GetType().GetField("Id")?.GetValue(boxes[box]) as string;
            return sel;
        }

        /// <summary>The player writes a chat line: the server's chat event, then the line to every player unless a handler consumed it.</summary>
        public void Say(string text) => OnServer(() =>
        {
            string message = text, data = null; var consumed = new BoolRef();
            ((ServerEventManager)Sapi.EventNative).TriggerPlayerChat(Player, GlobalConstants.GeneralChatGroup, ref message, ref data, consumed);
            if (!consumed.value) Sapi.BroadcastMessageToAllGroups(Player.PlayerName + ": " + message, EnumChatType.OthersMessage, data);
        });

        public void Place(string code, BlockPos pos)
        {
            OnServer(() =>
            {
                var block = Server.GetBlock(Code(code));
                if (block == null) { Print("[host] no block " + code); return; }
                var stack = new ItemStack(block);
                var sel = Selection(Server, pos);
                string failure = null;
                int oldId = Server.GetBlock(pos).BlockId;
                if (block.TryPlaceBlock(Server, Player, stack, sel, ref failure))
                    ((ServerEventManager)Sapi.EventNative).TriggerDidPlaceBlock(Player, oldId, sel, stack);
                else Print("[host] cannot place " + code + ": " + failure);
            });
        }

        public void Break(BlockPos pos)
        {
            if (!Granted(pos, EnumBlockAccessFlags.BuildOrBreak)) { Print("[host] " + Player.PlayerName + " cannot break " + Server.GetBlock(pos).Code + ": claimed"); return; }
            OnServer(() =>
            {
                var block = Server.GetBlock(pos);
                if (block.BlockId == 0) return; // air: the game's player aims at no block there, so nothing breaks
                var sel = Selection(Server, pos);
                float dropMul = 1f; var handling = EnumHandling.PassThrough;
                ((ServerEventManager)Sapi.EventNative).TriggerBreakBlock(Player, sel, ref dropMul, ref handling);
                if (handling == EnumHandling.PreventDefault) return;
                var slot = Player.InventoryManager.ActiveHotbarSlot;
                if (slot.Itemstack != null) slot.Itemstack.Collectible.OnBlockBrokenWith(Server, Player.Entity, slot, sel, dropMul);
                else block.OnBlockBroken(Server, pos, Player, dropMul);
                ((ServerEventManager)Sapi.EventNative).TriggerDidBreakBlock(Player, block.BlockId, sel);
            });
        }

        /// <summary>Right-clicks a block: first the block's own interaction, else the held item's; held for the given seconds; with a box (its selection box index) the player looks at that box,
        /// with a face and a hit point (within the block) at that point.</summary>
        public void Use(BlockPos pos, float seconds, int box = -1, BlockFacing face = null, Vec3d hit = null)
        {
            var csel = Selection(Client, pos, box, face, hit); var ssel = Selection(Server, pos, box, face, hit);
            ClientPlayer.CurrentBlockSelection = csel; Player.CurrentBlockSelection = ssel;
            Block cblock = Client.GetBlock(pos), sblock = Server.GetBlock(pos);
            // A block the claim rules keep the player from using is not used; his held item still is.
            bool granted = Granted(pos, EnumBlockAccessFlags.Use);
            if (!granted) Print("[host] " + Player.PlayerName + " cannot use " + sblock.Code + ": claimed");
            bool cHandled = granted && OnClient(() => cblock.OnBlockInteractStart(Client, ClientPlayer, csel));
            bool sHandled = granted && OnServer(() => sblock.OnBlockInteractStart(Server, Player, ssel));
            if (cHandled || sHandled)
            {
                OnServer(() => ((ServerEventManager)Sapi.EventNative).TriggerDidUseBlock(Player, ssel));
                Pump();
                float used = 0;
                while (used < seconds)
                {
                    Tick(); used += TickMs / 1000f;
                    bool c = OnClient(() => cblock.OnBlockInteractStep(used, Client, ClientPlayer, csel));
                    bool s = OnServer(() => sblock.OnBlockInteractStep(used, Server, Player, ssel));
                    Pump();
                    if (!c && !s) break;
                }
                OnClient(() => cblock.OnBlockInteractStop(used, Client, ClientPlayer, csel));
                OnServer(() => sblock.OnBlockInteractStop(used, Server, Player, ssel));
                return;
            }
            UseHeld(csel, ssel, null, null, seconds);
        }

        /// <summary>The claim rules grant the player that access to the block: his client's rules first, then the server's, as the game asks both.</summary>
        bool Granted(BlockPos pos, EnumBlockAccessFlags flag) => OnClient(() => Client.Claims.TryAccess(ClientPlayer, pos, flag)) && OnServer(() => Server.Claims.TryAccess(Player, pos, flag));

        /// <summary>Right-click with the held item, held for the given seconds; true when the item prevents the default action.</summary>
        bool UseHeld(BlockSelection csel, BlockSelection ssel, EntitySelection cesel, EntitySelection sesel, float seconds)
        {
            var cslot = ClientPlayer.InventoryManager.ActiveHotbarSlot; var sslot = Player.InventoryManager.ActiveHotbarSlot;
            if (sslot.Empty) return false;
            EnumHandHandling ch = EnumHandHandling.NotHandled, sh = EnumHandHandling.NotHandled;
            OnClient(() => cslot.Itemstack?.Collectible.OnHeldInteractStart(cslot, ClientPlayer.Entity, csel, cesel, true, ref ch));
            Pump();
            OnServer(() => sslot.Itemstack?.Collectible.OnHeldInteractStart(sslot, Player.Entity, ssel, sesel, true, ref sh));
            Pump();
            if (ch == EnumHandHandling.NotHandled && sh == EnumHandHandling.NotHandled) return false;
            // Handled without preventing the default action: the game starts the interaction again each second the button is held.
            if (!Prevents(ch) && !Prevents(sh))
            {
                for (int second = 1; second <= seconds; second++)
                {
                    Tick(1000 / TickMs);
                    OnClient(() => cslot.Itemstack?.Collectible.OnHeldInteractStart(cslot, ClientPlayer.Entity, csel, cesel, false, ref ch));
                    Pump();
                    OnServer(() => sslot.Itemstack?.Collectible.OnHeldInteractStart(sslot, Player.Entity, ssel, sesel, false, ref sh));
                    Pump();
                }
                return false;
            }
            float used = 0;
            while (used < seconds)
            {
                Tick(); used += TickMs / 1000f;
                bool c = OnClient(() => cslot.Itemstack?.Collectible.OnHeldInteractStep(used, cslot, ClientPlayer.Entity, csel, cesel) ?? false);
                bool s = OnServer(() => sslot.Itemstack?.Collectible.OnHeldInteractStep(used, sslot, Player.Entity, ssel, sesel) ?? false);
                if (!c && !s) break;
            }
            OnClient(() => cslot.Itemstack?.Collectible.OnHeldInteractStop(used, cslot, ClientPlayer.Entity, csel, cesel));
            OnServer(() => sslot.Itemstack?.Collectible.OnHeldInteractStop(used, sslot, Player.Entity, ssel, sesel));
            return Prevents(ch) || Prevents(sh);
        }

        public void Hold(string code, int quantity)
        {
            OnServer(() =>
            {
                CollectibleObject c = (CollectibleObject)Server.GetItem(Code(code)) ?? Server.GetBlock(Code(code));
                if (c == null) { Print("[host] no item or block " + code); return; }
                Player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(c, quantity);
                Player.InventoryManager.ActiveHotbarSlot.MarkDirty();
            });
        }

        /// <summary>The game's pick block (a middle click): the block's pick stack, which in creative mode goes to the active hotbar slot.</summary>
        public void Pick(BlockPos pos) => OnServer(() =>
        {
            var block = Server.GetBlock(pos);
            var stack = block.Id == 0 ? null : block.OnPickBlock(Server, pos);   // air is never aimed at
            Print("[host] pick block: " + (stack?.Collectible.Code.ToString() ?? "nothing"));
            if (stack == null || Player.WorldData.CurrentGameMode != EnumGameMode.Creative) return;
            Player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;
            Player.InventoryManager.ActiveHotbarSlot.MarkDirty();
        });

        /// <summary>The player crafts (or smelts) a stack: the server's craft (smelt) event fires and the stack goes to the player.</summary>
        public void Make(string code, int quantity, bool smelt)
        {
            OnServer(() =>
            {
                CollectibleObject c = (CollectibleObject)Server.GetItem(Code(code)) ?? Server.GetBlock(Code(code));
                if (c == null) { Print("[host] no item or block " + code); return; }
                var stack = new ItemStack(c, quantity);
                var events = (ServerEventManager)Sapi.EventNative;
                if (smelt) events.TriggerDidSmeltItem(Player, stack.Clone()); else events.TriggerDidCraftItem(Player, stack.Clone());
                if (!Player.Entity.TryGiveItemStack(stack)) Server.SpawnItemEntity(stack, Player.Entity.Pos.XYZ);
                Print("[host] " + (smelt ? "smelted " : "crafted ") + quantity + " " + c.Code);
            });
        }

        /// <summary>What the player sees when looking at a block: its code, name and info text as the client shows them; with a box (its selection box index),
        /// or a face and a hit point, the player keeps aiming at that box or point.</summary>
        public void Look(BlockPos pos, int box = -1, BlockFacing face = null, Vec3d hit = null) => OnClient(() =>
        {
            if (box >= 0 || hit != null) { ClientPlayer.CurrentBlockSelection = Selection(Client, pos, box, face, hit); Player.CurrentBlockSelection = Selection(Server, pos, box, face, hit); }
            var block = Client.GetBlock(pos);
            string info = block.GetPlacedBlockInfo(Client, pos, ClientPlayer);
            Print("[block] " + block.Code + " \"" + block.GetPlacedBlockName(Client, pos) + "\"" + (string.IsNullOrEmpty(info) ? "" : " " + info.Trim()));
        });

        /// <summary>Puts a stack in the player's off hand.</summary>
        public void Offhand(string code, int quantity)
        {
            OnServer(() =>
            {
                CollectibleObject c = (CollectibleObject)Server.GetItem(Code(code)) ?? Server.GetBlock(Code(code));
                if (c == null) { Print("[host] no item or block " + code); return; }
                Player.InventoryManager.OffhandHotbarSlot.Itemstack = new ItemStack(c, quantity);
                Player.InventoryManager.OffhandHotbarSlot.MarkDirty();
            });
        }

        /// <summary>Holds the named keys (ctrl, shift, alt or any key such as tab) down until the next "keys" line; "keys" alone lets go. Ctrl and shift are also the player's controls on both sides.</summary>
        public void Keys(params string[] keys)
        {
            foreach (var e in new EntityPlayer[] { Player.Entity, ClientPlayer.Entity })
            {
                if (e == null) continue;
                e.Controls.CtrlKey = keys.Contains("ctrl");
                e.Controls.ShiftKey = e.Controls.Sneak = keys.Contains("shift");
            }
            // A mounted player's sneak is an action of the seat's controls too, on both sides.
            OnServer(() => { var handled = EnumHandling.PassThrough; Player.Entity?.MountedOn?.Controls?.OnAction?.Invoke(EnumEntityAction.Sneak, keys.Contains("shift"), ref handled); });
            OnClient(() => { var handled = EnumHandling.PassThrough; ClientPlayer.Entity?.MountedOn?.Controls?.OnAction?.Invoke(EnumEntityAction.Sneak, keys.Contains("shift"), ref handled); });
            var state = Capi.Input.KeyboardKeyState;
            Array.Clear(state);
            foreach (var k in keys)
                if (KeyCode(k) is int code) state[code] = true;
                else Print("[host] no key " + k);
        }

        // A key by its name: ctrl, shift, alt, or a key's own name (tab, enter, escape, f, ...).
        static int? KeyCode(string name) => name switch
        {
            "ctrl" => (int)GlKeys.ControlLeft, "shift" => (int)GlKeys.ShiftLeft, "alt" => (int)GlKeys.AltLeft,
            _ => Enum.TryParse<GlKeys>(name, true, out var key) ? (int)key : null,
        };

        // The open dialogs that are shown, the topmost (last opened) first.
        List<GuiDialog> ShownDialogs() => Capi.Gui.OpenedGuis.Where(d => d.ShouldReceiveRenderEvents()).Reverse().ToList();

        static IEnumerable<(string key, GuiElement element)> Elements(GuiDialog dialog) =>
            dialog.Composers.Values.Where(c => c != null).SelectMany(c => c.ElementList.Select(el => (c.Elements.FirstOrDefault(p => p.Value == el).Key, el)));

        // An element's text as shown: a button's, a label's, an input's, a rich text's or a hover text's (its lines as a rich text's); a list's or a tab strip's entries; a slot grid's slot ids and stacks.
        static string Text(GuiElement el)
        {
            if (el is GuiElementEditableTextBase input) return input.GetText();
            if (el is GuiElementRichtext rich) return string.Concat(rich.Components.OfType<RichTextComponent>().Select(c => c.DisplayText)).Replace("\n", "\\n");
            if (el is GuiElementHoverText hover) return hover.Text?.Replace("\n", "\\n");
            if (el is GuiElementHorizontalTabs strip) return string.Join(" | ", strip.tabs.Select(g => g.Name));
            if (el is GuiElementItemSlotGridBase grid) return "slots " + string.Join(" | ", ShownSlots(grid).Select(i => i + (grid.inventory[i].Empty ? "" : ": " + grid.inventory[i].Itemstack.Collectible.Code + " x" + grid.inventory[i].StackSize)));
            var t = el.GetType();
            var text = t.GetField("Text")?.GetValue(el) ?? t.GetProperty("Text")?.GetValue(el) ?? t.GetField("Names")?.GetValue(el) ?? t.GetField("Tabs")?.GetValue(el);
            return text is string[] entries ? string.Join(" | ", entries) : text as string;
        }

        // A rich text's component as laid out: a text's words, an icon's image; each with its size.
        static string Component(RichTextComponentBase comp)
        {
            var b = comp.BoundsPerLine.FirstOrDefault();
            string size = b == null ? "" : $" {(int)b.Width}x{(int)b.Height}";
            if (comp is RichTextComponent words) return "text \"" + words.DisplayText.Replace("\n", "\\n") + "\"" + size;
            if (comp is IconComponent) return "icon " + typeof(IconComponent).GetField("iconPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(comp) + size;
            return comp.GetType().Name + size;
        }

        // An element's state after its place: a checkbox's or switch's on/off, a disabled control's "disabled".
        static string State(GuiElement el)
        {
            var t = el.GetType();
            return (t.GetField("On")?.GetValue(el) is bool on ? (on ? " on" : " off") : "") + (t.GetField("Enabled")?.GetValue(el) is false ? " disabled" : "");
        }

        // A list's rows as shown, each its label and place, the picked one marked.
        static IEnumerable<string> Rows(GuiElement el)
        {
            var t = el.GetType();
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(ArcanumLib.Gui.Controls.ArcanumList<>)) yield break;
            var items = (System.Collections.IList)t.GetField("Items").GetValue(el);
            int height = (int)GuiElement.scaled((int)t.GetField("RowHeight").GetValue(el)), picked = (int)t.GetField("SelectedIndex").GetValue(el);
            for (int i = 0; i < (items?.Count ?? 0); i++)
                yield return "row " + i + " \"" + t.GetMethod("Label").Invoke(el, new object[] { i }) + "\" " + (int)el.Bounds.renderX + "," + (int)(el.Bounds.renderY + i * height) + " " + (int)el.Bounds.InnerWidth + "x" + height + (i == picked ? " picked" : "");
        }

        // The inventory slots that a slot grid shows: its chosen ones, else all.
        static int[] ShownSlots(GuiElementItemSlotGridBase grid) => (grid as GuiElementItemSlotGrid)?.SelectiveSlots ?? Enumerable.Range(0, grid.inventory.Count).ToArray();

        /// <summary>Lists the shown dialogs, the topmost first, with each element's key, kind, text, bounds on the screen and state, and a rich text's components or a list's rows.</summary>
        public void ShowDialogs() => OnClient(() =>
        {
            foreach (var dialog in ShownDialogs())
            {
                Print("[dialog] " + dialog.GetType().Name);
                foreach (var (key, el) in Elements(dialog))
                {
                    var b = el.Bounds;
                    Print("  " + (key ?? "-") + " " + el.GetType().Name + (Text(el) is string text ? " \"" + text + "\"" : "") + (b == null ? "" : $" {(int)b.renderX},{(int)b.renderY} {(int)b.InnerWidth}x{(int)b.InnerHeight}") + State(el));
                    if (el is GuiElementRichtext rich) foreach (var comp in rich.Components) Print("    " + Component(comp));
                    foreach (var row in Rows(el)) Print("    " + row);
                }
            }
        });

        // The element of the topmost shown dialog with that key, else with that button text.
        GuiElement FindElement(string name)
        {
            foreach (var dialog in ShownDialogs())
                if (Elements(dialog).FirstOrDefault(e => e.key == name).element is GuiElement el) return el;
            foreach (var dialog in ShownDialogs())
                if (Elements(dialog).FirstOrDefault(e => e.element.GetType().Name.Contains("Button") && Text(e.element) == name).element is GuiElement el) return el;
            Print("[host] no element " + name + " in the open dialogs");
            return null;
        }

        /// <summary>Presses an element of the topmost open dialog that has it: the mouse goes down and up on its middle; a drop-down or a tab strip takes the entry named (its value or name),
        /// a slot grid a click on the slot named (its slot id) with the held stack.</summary>
        public void Click(string name, string entry) => OnClient(() =>
        {
            var el = FindElement(name);
            if (el == null) return;
            // A list's entry is taken as a click on it in the opened list takes it.
            int Entry(string[] values, string[] names) => Array.IndexOf(values, entry) is int i && i >= 0 ? i : Array.IndexOf(names ?? values, entry);
            if (entry != null)
            {
                if (el is GuiElementDropDown drop) drop.SetSelectedIndex(Entry(drop.Values, drop.Names));
                else if (el is ArcanumLib.Gui.Controls.ArcanumDropdown arcanumDrop) arcanumDrop.Choose(Entry(arcanumDrop.Values, arcanumDrop.Names));
                else if (el is ArcanumLib.Gui.Controls.ArcanumTabStrip tabs) tabs.Select(Entry(tabs.Tabs, null));
                else if (el is GuiElementItemSlotGridBase grid)
                {
                    if (int.TryParse(entry, out int slot) && ShownSlots(grid).Contains(slot)) grid.SlotClick(Capi, slot, EnumMouseButton.Left);
                    else Print("[host] no slot " + entry + " in " + name);
                }
                else Print("[host] " + name + " has no entries");
                return;
            }
            var b = el.Bounds;
            b?.CalcWorldBounds();
            int x = b == null ? 0 : (int)(b.renderX + b.InnerWidth / 2), y = b == null ? 0 : (int)(b.renderY + b.InnerHeight / 2);
            Capi.MouseX = x; Capi.MouseY = y;
            el.OnMouseDownOnElement(Capi, new MouseEvent(x, y, EnumMouseButton.Left));
            el.OnMouseUpOnElement(Capi, new MouseEvent(x, y, EnumMouseButton.Left));
        });

        /// <summary>A mouse click (the left button, or the right) at a screen position: the open dialogs that take the mouse, topmost first, get the press until one handles it, then the release.</summary>
        public void ClickAt(int x, int y, EnumMouseButton button = EnumMouseButton.Left) => OnClient(() =>
        {
            Capi.MouseX = x; Capi.MouseY = y;
            foreach (var up in new[] { false, true })
            {
                var ev = new MouseEvent(x, y, button);
                foreach (var dialog in ShownDialogs().Where(d => d.ShouldReceiveMouseEvents()))
                {
                    if (up) dialog.OnMouseUp(ev); else dialog.OnMouseDown(ev);
                    if (ev.Handled) break;
                }
            }
        });

        /// <summary>Types into a text or number input of the topmost open dialog: its text is set and its change handler runs.</summary>
        public void TypeText(string name, string text) => OnClient(() =>
        {
            var el = FindElement(name);
            if (el is GuiElementEditableTextBase input) input.SetValue(text);
            else if (el?.GetType().GetMethod("SetValue", new[] { typeof(string) }) is MethodInfo set) set.Invoke(el, new object[] { text });
            else if (el != null) Print("[host] " + name + " takes no text");
        });

        /// <summary>Turns the mouse wheel: the open dialogs that take the mouse get it first, then the client's wheel event; held keys stay held.</summary>
        public void Wheel(int delta) => OnClient(() =>
        {
            var args = new MouseWheelEventArgs { delta = delta, deltaPrecise = delta };
            foreach (var dialog in ShownDialogs().Where(d => d.ShouldReceiveMouseEvents()))
            {
                dialog.OnMouseWheel(args);
                if (args.IsHandled) return;
            }
            ((ClientEventManager)Capi.EventNative).TriggerMouseWheel(args);
        });

        /// <summary>Lists the held item's tool modes as the client offers them, or picks one of them (the client's choice, applied on the server).</summary>
        public void ToolMode(int mode)
        {
            SyncInventory();
            var cslot = ClientPlayer.InventoryManager.ActiveHotbarSlot;
            var sel = ClientPlayer.CurrentBlockSelection;
            var modes = OnClient(() => cslot.Itemstack?.Collectible.GetToolModes(cslot, ClientPlayer, sel));
            if (mode < 0)
            {
                Print("[toolmodes] " + (modes == null ? "none" : string.Join(" | ", modes.Select((m, i) => i + ":" + m.Name))));
                return;
            }
            // The game's tool mode dialog offers only the listed modes.
            if (mode >= (modes?.Length ?? 0)) { Print("[host] no tool mode " + mode + ": " + (modes?.Length ?? 0) + " listed"); return; }
            var sslot = Player.InventoryManager.ActiveHotbarSlot;
            OnServer(() =>
            {
                sslot.Itemstack?.Collectible.SetToolMode(sslot, Player, Player.CurrentBlockSelection, mode);
                sslot.MarkDirty();
                Print("[toolmode] " + (sslot.Itemstack?.Collectible.GetToolMode(sslot, Player, Player.CurrentBlockSelection) ?? 0));
            });
        }

        public Entity Spawn(string code, Vec3d pos) => OnServer(() => SpawnOnServer(code, pos));

        Entity SpawnOnServer(string code, Vec3d pos)
        {
            var type = Server.GetEntityType(Code(code));
            if (type == null) { Print("[host] no entity type " + code); return null; }
            var e = Server.CreateEntity(type);
            e.Pos.SetPos(pos); e.ServerPos.SetPos(pos);
            Server.SpawnEntity(e);
            Print("[host] spawned " + code + " as entity " + e.EntityId);
            return e;
        }

        /// <summary>A click on the entity; with a box (its selection box index, from 1) the player looks at that box first, on both sides.
        /// With a hit point (from the entity's position) the player aims at that point, which the selection and the click carry; with seconds the right button stays down that long.</summary>
        public void InteractEntity(long id, EnumInteractMode mode, int box = -1, Vec3d aim = null, float seconds = 0)
        {
            var se = Server.GetEntityById(id); var ce = Client.GetEntityById(id);
            if (se == null) { Print("[host] no entity " + id); return; }
            var hit = aim ?? se.Pos.XYZ;
            var (cesel, sesel) = AimAt(se, ce, box, aim);
            // The held item gets the click first; one that prevents the default keeps it from the entity.
            if (mode == EnumInteractMode.Interact ? UseHeld(null, null, cesel, sesel, 0) : AttackHeld(cesel, sesel)) return;
            OnClient(() => ce?.OnInteract(ClientPlayer.Entity, ClientPlayer.InventoryManager.ActiveHotbarSlot, hit, mode));
            Pump();
            OnServer(() => se.OnInteract(Player.Entity, Player.InventoryManager.ActiveHotbarSlot, hit, mode));
            if (seconds <= 0) return;
            // The button held: the client's entity reads it from the player's controls each tick, then it is let go.
            void RightMouse(bool down) { OnClient(() => ClientPlayer.Entity.Controls.RightMouseDown = Capi.Input.MouseButton.Right = down); OnServer(() => Player.Entity.Controls.RightMouseDown = down); }
            RightMouse(true);
            for (float used = 0; used < seconds; used += TickMs / 1000f) Tick();
            RightMouse(false);
            Tick();
        }

        /// <summary>The player's selection of the entity on both sides (a box counted from 1, a hit point from the entity's position); with a box or a point
        /// the player keeps aiming at it.</summary>
        (EntitySelection client, EntitySelection server) AimAt(Entity se, Entity ce, int box, Vec3d aim)
        {
            var hit = aim ?? se.Pos.XYZ;
            var cesel = new EntitySelection { Entity = ce, Position = se.Pos.XYZ, HitPosition = hit.Clone(), SelectionBoxIndex = Math.Max(box, 0) };
            var sesel = new EntitySelection { Entity = se, Position = se.Pos.XYZ, HitPosition = hit.Clone(), SelectionBoxIndex = Math.Max(box, 0) };
            if (box >= 0 || aim != null)
            {
                OnServer(() => Player.Entity.EntitySelection = sesel);
                OnClient(() => ClientPlayer.Entity.EntitySelection = cesel);
            }
            return (cesel, sesel);
        }

        /// <summary>What the player sees when looking at an entity: its code and the client's info text; with a box (its selection box index, from 1) the player keeps aiming at that box.</summary>
        public void LookEntity(long id, int box)
        {
            var se = Server.GetEntityById(id); var ce = Client.GetEntityById(id);
            if (se == null || ce == null) { Print("[host] no entity " + id); return; }
            AimAt(se, ce, box, null);
            OnClient(() => Print("[entity] " + id + " " + ce.Code + " \"" + ce.GetInfoText()?.Replace("\n", "\\n") + "\""));
        }

        /// <summary>A left click with the held item on an entity, on both sides; true when the item prevents the default attack.</summary>
        bool AttackHeld(EntitySelection cesel, EntitySelection sesel)
        {
            var cslot = ClientPlayer.InventoryManager.ActiveHotbarSlot; var sslot = Player.InventoryManager.ActiveHotbarSlot;
            if (sslot.Empty) return false;
            EnumHandHandling ch = EnumHandHandling.NotHandled, sh = EnumHandHandling.NotHandled;
            OnClient(() => cslot.Itemstack?.Collectible.OnHeldAttackStart(cslot, ClientPlayer.Entity, null, cesel, ref ch));
            // A handled attack start plays the item's attack animation, whose start the item hears.
            if (ch != EnumHandHandling.NotHandled) OnClient(() => cslot.Itemstack?.Collectible.OnHeldActionAnimStart(cslot, ClientPlayer.Entity, EnumHandInteract.HeldItemAttack));
            Pump();
            OnServer(() => sslot.Itemstack?.Collectible.OnHeldAttackStart(sslot, Player.Entity, null, sesel, ref sh));
            Pump();
            return Prevents(ch) || Prevents(sh);
        }
        static bool Prevents(EnumHandHandling h) => h == EnumHandHandling.PreventDefault || h == EnumHandHandling.PreventDefaultAction;

        /// <summary>What the player can see of one entity: its code, position (as the clients are sent it), health and watched attributes.</summary>
        public void ShowEntity(long id) => OnServer(() =>
        {
            var e = Server.GetEntityById(id);
            if (e == null) { Print("[host] no entity " + id); return; }
            var health = e.WatchedAttributes.GetTreeAttribute("health");
            Print(FormattableString.Invariant($"[entity] {id} {e.Code} at {e.Pos.X:0.##} {e.Pos.Y:0.##} {e.Pos.Z:0.##}")
                + (health == null ? "" : FormattableString.Invariant($" health {health.GetFloat("currenthealth"):0.##}/{health.GetFloat("maxhealth"):0.##}")));
            if ((e as EntityAgent)?.MountedOn is IMountableSeat seat) Print("  mounted on: " + seat.SeatId + (seat.Entity == null ? "" : " of entity " + seat.Entity.EntityId));
            foreach (var key in e.WatchedAttributes.Keys.OrderBy(k => k)) Print("  " + key + ": " + e.WatchedAttributes[key]?.ToJsonToken());
        });

        InventoryBase shownInventory;

        /// <summary>Prints the slots of the player's inventories ("player" or nothing) or of one of them by class name ("hotbar", "backpack"), of the block entity at x y z or of the entity's
        /// inventory, as the server holds them; the last one printed is the one that put and take click in.</summary>
        public void ShowInventory(string[] args) => OnServer(() =>
        {
            IEnumerable<IInventory> invs;
            if (args.Length == 0 || args[0] == "player") invs = Player.InventoryManager.Inventories.Values;
            else if (args.Length >= 3) invs = new[] { InventoryOf(Server.GetBlockEntity(new BlockPos(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2])))) };
            else if (!long.TryParse(args[0], out _)) invs = new[] { Player.InventoryManager.GetOwnInventory(args[0]) };
            else
            {
                var e = Server.GetEntityById(long.Parse(args[0]));
                invs = new[] { (e as EntityAgent)?.GearInventory ?? e?.Behaviors.Select(InventoryOf).FirstOrDefault(i => i != null) };
            }
            shownInventory = null;
            foreach (var inv in invs.OfType<InventoryBase>())
            {
                shownInventory = inv;
                Print("[inv] " + inv.InventoryID + " (" + inv.Count + " slots)");
                for (int i = 0; i < inv.Count; i++) if (!inv[i].Empty) Print("  " + i + ": " + SlotText(inv[i]));
            }
            if (shownInventory == null) Print("[host] no inventory there");
        });

        // The inventory that a block entity or an entity behaviour exposes as its public Inventory property.
        static InventoryBase InventoryOf(object owner) => owner?.GetType().GetProperties().Where(p => p.Name == "Inventory" && typeof(IInventory).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0)
            .Select(p => p.GetValue(owner)).OfType<InventoryBase>().FirstOrDefault();

        // A stack as the inventory shows it: code, count, its attributes (values of plain ones) and its transition states.
        string SlotText(ItemSlot slot)
        {
            var states = slot.Itemstack?.Collectible.UpdateAndGetTransitionStates(Server, slot);
            var stack = slot.Itemstack;
            if (stack == null) return "empty";
            var parts = stack.Attributes.Where(a => a.Key != "transitionstate").Select(a => a.Value is ITreeAttribute || a.Value is ItemstackAttribute ? a.Key : a.Key + "=" + a.Value.GetValue()).ToList();
            foreach (var t in states ?? Array.Empty<TransitionState>())
                parts.Add(t.Props.Type.ToString().ToLowerInvariant() + " " + t.TransitionedHours.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "h of " + t.FreshHours + "h fresh" + (t.TransitionLevel > 0 ? ", " + (int)(t.TransitionLevel * 100) + "% done" : ""));
            return stack.Collectible.Code + " x" + stack.StackSize + (parts.Count > 0 ? " {" + string.Join(", ", parts) + "}" : "");
        }

        /// <summary>A click with the held stack on a slot of the last shown inventory (the game's slot click, so the slot's own rules run):
        /// puts the stack in (or adds it to the same stack), takes the slot's stack into an empty hand, or swaps; at most n items when n is given.</summary>
        public void ClickSlot(int slotId, int quantity) => OnServer(() =>
        {
            var inv = shownInventory;
            if (inv == null || slotId < 0 || slotId >= inv.Count) { Print("[host] no such slot: show an inventory with inv first"); return; }
            var hand = Player.InventoryManager.ActiveHotbarSlot;
            var op = new ItemStackMoveOperation(Server, EnumMouseButton.Left, 0, EnumMergePriority.DirectMerge, quantity) { ActingPlayer = Player };
            inv.ActivateSlot(slotId, hand, ref op);
            hand.MarkDirty();
            Print("[inv] " + inv.InventoryID + " " + slotId + ": " + SlotText(inv[slotId]) + "; hand: " + SlotText(hand));
        });

        /// <summary>The tooltip the game shows while the mouse rests on a slot of the last shown inventory: the stack's name and info lines.</summary>
        public void Hover(int slotId) => OnServer(() =>
        {
            var slot = shownInventory != null && slotId >= 0 && slotId < shownInventory.Count ? shownInventory[slotId] : null;
            if (slot?.Itemstack == null) { Print("[host] no stack there: show an inventory with inv first"); return; }
            var sb = new System.Text.StringBuilder();
            slot.Itemstack.Collectible.GetHeldItemInfo(slot, sb, Server, false);
            Print("[tooltip] " + slot.Itemstack.GetName() + (sb.Length > 0 ? "\n" + sb.ToString().TrimEnd() : ""));
        });

        /// <summary>Presses a hotkey by its code, or a key by its name (enter, escape...): the open dialogs that take keys get it first, topmost first;
        /// an unhandled Escape closes the topmost; then the client's key event and the hotkey's handler.</summary>
        public void PressKey(string code) => OnClient(() =>
        {
            var hk = Capi.GetHotKeyByCode(code);
            int? key = hk?.CurrentMapping.KeyCode ?? KeyCode(code.ToLowerInvariant());
            if (key == null) { Print("[host] no hotkey " + code); return; }
            var map = hk?.CurrentMapping;
            var ev = new KeyEvent { KeyCode = key.Value, CtrlPressed = map?.Ctrl ?? false, ShiftPressed = map?.Shift ?? false, AltPressed = map?.Alt ?? false };
            var dialogs = ShownDialogs().Where(d => d.ShouldReceiveKeyboardEvents() && d.DialogType == EnumDialogType.Dialog).ToList();
            foreach (var dialog in dialogs)
            {
                dialog.OnKeyDown(ev);
                if (ev.Handled) return;
            }
            if (key == (int)GlKeys.Escape && dialogs.Count > 0) { dialogs[0].OnEscapePressed(); return; }
            ((ClientEventManager)Capi.EventNative).TriggerKeyDown(ev);
            if (!ev.Handled) hk?.Handler?.Invoke(map);
        });

        // The client's copy of the player's inventories (hotbar, backpack, worn clothes) follows the server's.
        void SyncInventory()
        {
            InventoryBase Worn(IPlayer p) => (InventoryBase)p.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName);
            foreach (var (s, c) in new (InventoryBase, InventoryBase)[] { (Player.InventoryManagerNative.Hotbar, ClientPlayer.InventoryManagerNative.Hotbar), (Player.InventoryManagerNative.Backpack, ClientPlayer.InventoryManagerNative.Backpack), (Worn(Player), Worn(ClientPlayer)) })
                for (int i = 0; i < s.Count; i++)
                {
                    // A client stack that already matches the server's stays the same object, as the game sends only changed slots.
                    if (s[i].Itemstack != null && c[i].Itemstack != null && s[i].Itemstack.ToBytes().AsSpan().SequenceEqual(c[i].Itemstack.ToBytes())) continue;
                    var stack = s[i].Itemstack?.Clone();
                    if (stack != null && (stack.Collectible = stack.Class == EnumItemClass.Block ? (CollectibleObject)Client.GetBlock(stack.Collectible.Code) : Client.GetItem(stack.Collectible.Code)) == null) stack = null;
                    c[i].Itemstack = stack;
                }
        }

        /// <summary>Saves the world, closes the player's open dialogs (as leaving a world does) and disposes every mod system.</summary>
        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            Try(() => OnServer(() => Server.Save()), "save");
            Try(() => OnClient(() => { foreach (var dialog in Capi.Gui.OpenedGuis.ToArray()) dialog.TryClose(); }), "close dialogs");
            foreach (var (s, side) in systems) Try(() => (side == EnumAppSide.Server ? (Action<Action>)OnServer : OnClient)(() => s.Dispose()), s.GetType().Name + ".Dispose");
        }

        class OutputWriter : TextWriter
        {
            readonly Host host;
            public OutputWriter(Host host) { this.host = host; }
            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
            public override void WriteLine(string value) => host.Print(value);
        }
    }
}
