/*
 * Rewrites blocks and item stacks whose codes are in the old domain so they use the matching
 * current codes, and does it once the world is ready. BuildMaps fills the id maps and the isOld
 * lookup that every later step reads. It then queues loaded chunk columns, which ProcessSome works
 * through one chunk at a time within a small budget per tick. Player inventories are fixed on
 * join, and a chat command switches the process on or off, quarantines columns, or scans around
 * the caller. A journal file records the columns in progress so that a stop without a save can
 * quarantine them on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using zenvonix.Core;
using zenvonix.Modules.HangWatchdog;

namespace zenvonix.Modules.FgcMigration
{
    /// <summary>
    /// Модуль переносит блоки и предметы мода From Golden Combs,
    /// сохранённые под старым кодом домена <c>fromgoldencombsfix</c>,
    /// на актуальный код домена <c>fromgoldencombs</c>:
    /// для каждого кода из старого домена в мире ищется такой же код
    /// в актуальном домене, и стеки блоков и предметов по всему миру
    /// (чанки, контейнеры, инвентари игроков, вложенные предметы)
    /// переписываются на найденный код с сохранением атрибутов и количества.
    /// Перенесённые колонны чанков помечаются модданными; игроки
    /// проверяются при каждом входе.
    /// </summary>
    public class FgcMigrationModule : IModule
    {
        /// <summary>
        /// Only codes in this domain are looked up for migration; the current counterpart must
        /// exist under NewDomain.
        /// </summary>
        private const string OldDomain = "fromgoldencombsfix";
        private const string NewDomain = "fromgoldencombs";
        /// <summary>
        /// Moddata key on a map chunk. Only its presence is checked, and its presence means the
        /// column has been migrated.
        /// </summary>
        private const string DoneKey = "zenvonix:fgcmigrated";
        /// <summary>
        /// Savegame flag stored inverted, so a world without the flag starts with automatic
        /// migration on.
        /// </summary>
        private const string DisabledKey = "zenvonix:fgcmigration-disabled";
        /// <summary>Старые пути кодов ульев и пути, под которыми они есть в актуальном моде.</summary>
        private static readonly Dictionary<string, string> Legacy = new()
        {
            ["ceramicbroodpot-notop"] = "ceramicbroodpot-fire-notop",
            ["ceramicbroodpot-withtop"] = "ceramicbroodpot-fire-withtop",
            ["ceramicbroodpot-raw"] = "ceramicbroodpot-fire-raw",
            ["rawceramichive"] = "ceramicbroodpot-fire-raw",
            ["hivetop-empty"] = "hivetop-fire-fired",
            ["hivetop-harvestable"] = "hivetop-fire-harvestable",
            ["hivetop-raw"] = "hivetop-fire-raw",
        };

        /// <summary>
        /// Stays null on the client, where Initialize returns early and nothing else is wired up.
        /// </summary>
        private ICoreServerAPI? sapi;
        private long tickId;
        private bool enabled = true;
        /// <summary>
        /// Keys are old block ids and values are current blocks. These are filled once in BuildMaps
        /// and only read afterwards.
        /// </summary>
        private readonly Dictionary<int, Block> blockMap = new();
        private readonly Dictionary<int, CollectibleObject> itemMap = new();
        /// <summary>
        /// Column coordinates waiting for ProcessSome. This queue and the queued set are only
        /// changed under a lock on pending, and queued mirrors the queue so that one column is
        /// never queued twice.
        /// </summary>
        private readonly Queue<Vec2i> pending = new();
        private readonly HashSet<long> queued = new();
        /// <summary>
        /// Columns whose migration has started since the last world save. A line for each one is
        /// kept in the journal so that an unsaved stop can be detected.
        /// </summary>
        private readonly HashSet<long> touched = new();
        /// <summary>
        /// Columns that automatic migration leaves alone. They are filled from the journal, by the
        /// skip command, or by crash detection in LoadJournal.
        /// </summary>
        private readonly HashSet<long> quarantined = new();
        private string journalPath = "";
        /// <summary>
        /// Indexed by block id so the per-block scan avoids a dictionary lookup; true means the id
        /// is a key of blockMap.
        /// </summary>
        private bool[] isOld = Array.Empty<bool>();
        private int blocksFixed;
        private int stacksFixed;
        /// <summary>
        /// The column being processed across ticks, or null when the next column should be taken
        /// from the queue.
        /// </summary>
        private ColumnJob? job;

        /// <summary>
        /// Wall-clock milliseconds that ProcessSome may spend per tick. A chunk already started
        /// always runs to its end, so one tick can run over this.
        /// </summary>
        private const double TickBudgetMs = 2.0;

        public string Name => "FgcMigration";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreServerAPI sapi)
                return;
            this.sapi = sapi;
            // The maps are built at WorldReady because every block and item must be registered
            // before codes can be resolved.
            sapi.Event.ServerRunPhase(EnumServerRunPhase.WorldReady, BuildMaps);
        }

        private void BuildMaps()
        {
            var api = sapi!;
            foreach (var block in api.World.Blocks)
            {
                if (block?.Code == null || block.Code.Domain != OldDomain) continue;
                var actual = Resolve(block.Code.Path, p => api.World.GetBlock(new AssetLocation(NewDomain, p)));
                if (actual != null)
                    blockMap[block.BlockId] = actual;
            }
            foreach (var item in api.World.Items)
            {
                if (item?.Code == null || item.Code.Domain != OldDomain) continue;
                var actual = Resolve(item.Code.Path, p => api.World.GetItem(new AssetLocation(NewDomain, p)));
                if (actual != null)
                    itemMap[item.Id] = actual;
            }
            // isOld is sized to the largest old id. With no old blocks its length is 1 and every
            // id reads as not old.
            int maxId = 0;
            foreach (int id in blockMap.Keys)
                maxId = Math.Max(maxId, id);
            isOld = new bool[maxId + 1];
            foreach (int id in blockMap.Keys)
                isOld[id] = true;
            enabled = !api.WorldManager.SaveGame.GetData(DisabledKey, false);
            LoadJournal(api);
            RegisterCommand(api);
            api.Logger.Notification("[FgcMigration] {0} old block codes, {1} old item codes to migrate (auto {2})",
                blockMap.Count, itemMap.Count, enabled ? "on" : "off");
            // With nothing to migrate no handlers or tick listener are registered, so tickId stays
            // 0. The command is still available and scan reports that there is nothing to do.
            if (blockMap.Count == 0 && itemMap.Count == 0) return;

            api.Event.GameWorldSave += () =>
            {
                // Once the world is saved, the changes made so far are on disk, so the touched
                // marks are dropped and the journal keeps only quarantined columns.
                if (touched.Count == 0) return;
                touched.Clear();
                WriteJournal();
            };
            api.Event.ChunkColumnLoaded += (coord, _) =>
            {
                if (enabled) Enqueue(coord);
            };
            api.Event.PlayerJoin += player =>
            {
                if (enabled) FixPlayer(player);
            };
            if (enabled)
            {
                foreach (var player in api.World.AllOnlinePlayers)
                    FixPlayer((IServerPlayer)player);
            }
            // Width of the map in chunks, used to split a map chunk index into x and z. For
            // example, a width of 32000 chunks turns index 64005 into x 5 and z 2.
            int chunkSizeMap = api.WorldManager.MapSizeX / api.WorldManager.ChunkSize;
            if (enabled)
            {
                foreach (long index in api.WorldManager.AllLoadedMapchunks.Keys)
                    Enqueue(new Vec2i((int)(index % chunkSizeMap), (int)(index / chunkSizeMap)));
            }
            // Runs every 100 ms. Each call spends at most about TickBudgetMs, so large worlds are
            // migrated gradually.
            tickId = api.Event.RegisterGameTickListener(_ => ProcessSome(), 100);
        }

        /// <returns>Актуальный объект по тому же пути кода в текущем моде,
        /// а если такого нет — по переименованному пути из <see cref="Legacy"/>
        /// в том же домене.</returns>
        private static T? Resolve<T>(string path, Func<string, T?> get) where T : class
        {
            // The same path in the new domain is tried first. For example, hivetop-empty is tried
            // as is and, if absent, falls back to hivetop-fire-fired.
            T? actual = get(path);
            if (actual != null) return actual;
            return Legacy.TryGetValue(path, out string? renamed) ? get(renamed) : null;
        }

        private void Enqueue(Vec2i coord)
        {
            long key = Key(coord);
            // A quarantined column is not queued at all. ProcessSome checks quarantine again,
            // because a column can be quarantined after it was queued.
            if (quarantined.Contains(key)) return;
            lock (pending)
            {
                if (queued.Add(key))
                    pending.Enqueue(coord.Copy());
            }
        }

        /// <summary>
        /// X goes into the high 32 bits and Y, as unsigned, into the low 32, so negative Y does not
        /// spill into X. For example, 3 and -1 become 0x00000003FFFFFFFF, and nm reads that back as
        /// 3 and -1.
        /// </summary>
        private static long Key(Vec2i coord) => ((long)coord.X << 32) | (uint)coord.Y;

        private void LoadJournal(ICoreServerAPI api)
        {
            // One journal exists per savegame identifier, so worlds that share a data folder do
            // not mix entries.
            journalPath = Path.Combine(api.GetOrCreateDataPath("ModData"),
                "zenvonix-fgcmigration-" + api.WorldManager.SaveGame.SavegameIdentifier + ".txt");
            if (!File.Exists(journalPath)) return;
            foreach (string line in File.ReadAllLines(journalPath))
            {
                string[] parts = line.Split(' ');
                // Lines that are not in the form kind x z are ignored.
                if (parts.Length != 3 || !int.TryParse(parts[1], out int x) || !int.TryParse(parts[2], out int z))
                {
                    continue;
                }
                long key = Key(new Vec2i(x, z));
                if (parts[0] == "quarantined")
                    quarantined.Add(key);
                // перенос колонны, на котором сервер остановился, не сохранив мир,
                // запускает его снова в следующий раз — такая колонна в карантин.
                else if (parts[0] == "touched" && quarantined.Add(key))
                    api.Logger.Warning("[FgcMigration] column {0},{1} (blocks {2},{3}) was being migrated when the server stopped without saving — quarantined, auto migration skips it",
                        x, z, x * api.WorldManager.ChunkSize, z * api.WorldManager.ChunkSize);
            }
            // The file is rewritten with only quarantined entries, because touched is empty at
            // load time. This means old touched lines are not reported again.
            WriteJournal();
            if (quarantined.Count > 0)
                api.Logger.Notification("[FgcMigration] {0} column(s) in quarantine", quarantined.Count);
        }

        private void WriteJournal()
        {
            File.WriteAllLines(journalPath,
                quarantined.Select(k => nm("quarantined", k))
                    .Concat(touched.Select(k => nm("touched", k))));
        }

        /// <summary>
        /// Formats a journal line as kind, x and z, recovering the two 32-bit halves packed by Key.
        /// </summary>
        internal static string nm(string kind, long key) => $"{kind} {(int)(key >> 32)} {(int)key}";

        private void ProcessSome()
        {
            // While disabled, each tick empties the queue and drops the current job. Re-enabling
            // re-queues the loaded columns from SetEnabled.
            if (!enabled)
            {
                // выключение останавливает перенос на ходу, а не только новые чанки
                lock (pending)
                {
                    pending.Clear();
                    queued.Clear();
                }
                job = null;
                return;
            }
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < TickBudgetMs)
            {
                if (job == null)
                {
                    Vec2i coord;
                    lock (pending)
                    {
                        // An empty queue ends the tick early, leaving the rest of the budget
                        // unused.
                        if (pending.Count == 0) return;
                        coord = pending.Dequeue();
                        queued.Remove(Key(coord));
                        job = new ColumnJob { Coord = coord };
                    }
                    var mapChunk = sapi!.World.BlockAccessor.GetMapChunk(job.Coord.X, job.Coord.Y);
                    // Columns that are unloaded, already marked done, or quarantined are skipped
                    // without starting work.
                    if (mapChunk == null || mapChunk.GetModdata(DoneKey) != null
                        || quarantined.Contains(Key(job.Coord)))
                    {
                        job = null;
                        continue;
                    }
                    // The column is marked and written to the journal before its first chunk is
                    // changed, so a stop partway through is seen on the next load. The write
                    // happens only when the mark is new.
                    if (touched.Add(Key(job.Coord)))
                        WriteJournal();
                }
                try
                {
                    // Cy advances one chunk per loop pass, so a column can span several ticks.
                    // FinishColumn runs only after the last chunk.
                    if (job.Cy < HeightChunks)
                    {
                        FixChunk(job.Coord, job.Cy++);
                        continue;
                    }
                    FinishColumn(job.Coord);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the column is not marked done. It stays off the
                    // queue until it is loaded again, and it keeps its touched mark.
                    sapi!.Logger.Warning("[FgcMigration] column {0},{1} failed: {2}", job.Coord.X, job.Coord.Y, ex);
                }
                job = null;
            }
        }

        /// <summary>
        /// Number of vertical chunks in a column. For example, a map height of 256 with 32-block
        /// chunks gives 8.
        /// </summary>
        private int HeightChunks => sapi!.WorldManager.MapSizeY / sapi.WorldManager.ChunkSize;

        private void RegisterCommand(ICoreServerAPI api)
        {
            var parsers = api.ChatCommands.Parsers;
            api.ChatCommands.Create("fgcmigrate")
                .WithDescription("From Golden Combs: перенос старых ульев (fromgoldencombsfix → fromgoldencombs)")
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("on")
                    .WithDescription("Включить автоперенос при загрузке чанков и входе игроков")
                    .HandleWith(_ => SetEnabled(api, true))
                .EndSubCommand()
                .BeginSubCommand("off")
                    .WithDescription("Выключить автоперенос (команда scan продолжает работать)")
                    .HandleWith(_ => SetEnabled(api, false))
                .EndSubCommand()
                .BeginSubCommand("status")
                    .WithDescription("Состояние и счётчики")
                    .HandleWith(_ => TextCommandResult.Success(
                        $"Автоперенос: {(enabled ? "включён" : "выключен")}. " +
                        $"Старых кодов: блоков {blockMap.Count}, предметов {itemMap.Count}. " +
                        $"Перенесено: блоков {blocksFixed}, стаков {stacksFixed}. " +
                        $"В очереди колонн: {PendingCount()}. " +
                        $"В карантине колонн: {quarantined.Count}."))
                .EndSubCommand()
                .BeginSubCommand("skip")
                    .WithDescription("Поместить колонну с блоком x z в карантин: автоперенос её больше не трогает")
                    .WithArgs(parsers.Int("x"), parsers.Int("z"))
                    .HandleWith(args => Skip(api, (int)args[0], (int)args[1]))
                .EndSubCommand()
                .BeginSubCommand("release")
                    .WithDescription("Снять карантин со всех колонн (они снова перенесутся при загрузке)")
                    .HandleWith(_ => Release())
                .EndSubCommand()
                .BeginSubCommand("scan")
                    .WithDescription("Проверить колонны чанков вокруг себя (радиус в чанках, по умолчанию 4, макс. 16), даже уже проверенные и даже если автоперенос выключен")
                    .RequiresPlayer()
                    .WithArgs(parsers.OptionalInt("radius", 4))
                    .HandleWith(args => Scan(api, (IServerPlayer)args.Caller.Player, (int)args[0]))
                .EndSubCommand();
        }

        private TextCommandResult SetEnabled(ICoreServerAPI api, bool on)
        {
            enabled = on;
            // The flag is persisted so the choice survives restarts; BuildMaps reads it back.
            api.WorldManager.SaveGame.StoreData(DisabledKey, !on);
            if (on)
            {
                int chunkSizeMap = api.WorldManager.MapSizeX / api.WorldManager.ChunkSize;
                foreach (long index in api.WorldManager.AllLoadedMapchunks.Keys)
                    Enqueue(new Vec2i((int)(index % chunkSizeMap), (int)(index / chunkSizeMap)));
                foreach (var player in api.World.AllOnlinePlayers)
                    FixPlayer((IServerPlayer)player);
            }
            return TextCommandResult.Success(on
                ? "Автоперенос ульев включён."
                : "Автоперенос ульев выключен. Для ручной проверки: /fgcmigrate scan [радиус]");
        }

        private int PendingCount()
        {
            lock (pending) return pending.Count;
        }

        private TextCommandResult Skip(ICoreServerAPI api, int x, int z)
        {
            int chunkSize = api.WorldManager.ChunkSize;
            // Floor division maps negative block coordinates to the right chunk. For example, x =
            // -1 with 32-block chunks gives -1, where integer division would give 0.
            var coord = new Vec2i((int)Math.Floor(x / (double)chunkSize), (int)Math.Floor(z / (double)chunkSize));
            quarantined.Add(Key(coord));
            touched.Remove(Key(coord));
            // If the skipped column is the one in progress, the job is dropped so no further
            // chunks of it are changed.
            if (job != null && Key(job.Coord) == Key(coord))
                job = null;
            WriteJournal();
            return TextCommandResult.Success($"Колонна {coord.X},{coord.Y} в карантине.");
        }

        private TextCommandResult Release()
        {
            int n = quarantined.Count;
            // Nothing is queued here, so released columns are only picked up when their chunk
            // columns are loaded again.
            quarantined.Clear();
            WriteJournal();
            return TextCommandResult.Success($"Карантин снят с {n} колонн.");
        }

        private TextCommandResult Scan(ICoreServerAPI api, IServerPlayer player, int radius)
        {
            if (blockMap.Count == 0 && itemMap.Count == 0)
                return TextCommandResult.Success($"Старых кодов From Golden Combs в мире нет — переносить нечего.");
            // The radius is clamped to 0–16, so one call covers at most 33 by 33 columns, all done
            // synchronously.
            radius = GameMath.Clamp(radius, 0, 16);
            int chunkSize = api.WorldManager.ChunkSize;
            int cx = (int)player.Entity.Pos.X / chunkSize;
            int cz = (int)player.Entity.Pos.Z / chunkSize;
            int blocksBefore = blocksFixed;
            int stacksBefore = stacksFixed;
            int columns = 0;
            for (int dx = -radius; dx <= radius; dx++)
            for (int dz = -radius; dz <= radius; dz++)
            {
                if (api.WorldManager.GetMapChunk(cx + dx, cz + dz) == null) continue;
                // Force ignores the done marker. This path also neither checks quarantine nor the
                // enabled flag, and it does not touch the journal.
                FixColumn(new Vec2i(cx + dx, cz + dz), true);
                columns++;
            }
            FixPlayer(player);
            return TextCommandResult.Success(
                $"Проверено колонн: {columns}. Перенесено блоков: {blocksFixed - blocksBefore}, стаков: {stacksFixed - stacksBefore}.");
        }

        private void FixColumn(Vec2i coord, bool force)
        {
            var mapChunk = sapi!.World.BlockAccessor.GetMapChunk(coord.X, coord.Y);
            // Without force, a column already carrying the done marker is left as is.
            if (mapChunk == null || !force && mapChunk.GetModdata(DoneKey) != null) return;
            for (int cy = 0; cy < HeightChunks; cy++)
                FixChunk(coord, cy);
            FinishColumn(coord);
        }

        private void FixChunk(Vec2i coord, int cy)
        {
            var api = sapi!;
            var ba = api.World.BlockAccessor;
            var chunk = ba.GetChunk(coord.X, cy, coord.Y);
            if (chunk == null) return;
            int cs = api.WorldManager.ChunkSize;
            // Sets the shared HangWatchdogModule.Step text before each stage, naming the chunk and
            // the current action, and clears it to null once the chunk is done.
            string watchdogStep = $"FgcMigration chunk {coord.X},{cy},{coord.Y}";
            HangWatchdogModule.Step = watchdogStep + ": scanning blocks";
            // Block ids are read from chunk.Data after Unpack.
            chunk.Unpack();
            var data = chunk.Data;
            var isOld = this.isOld;
            BlockPos? pos = null;
            int fixedBefore = blocksFixed;
            for (int i = 0; i < data.Length; i++)
            {
                int id = data[i];
                // The unsigned cast also rejects negative ids, so a single comparison
                // bounds-checks both ends.
                if ((uint)id >= (uint)isOld.Length || !isOld[id]) continue;
                var newBlock = blockMap[id];
                // Data is laid out as (y * cs + z) * cs + x. For example, with cs = 32, index 1057
                // gives x 1, z 1 and y 1.
                int x = i % cs;
                int z = i / cs % cs;
                int y = i / (cs * cs);
                // One BlockPos is created lazily and reused for every changed block, which is why
                // the entity spawn gets its own copy.
                pos ??= new BlockPos(0);
                pos.Set(coord.X * cs + x, cy * cs + y, coord.Y * cs + z);
                HangWatchdogModule.Step = $"{watchdogStep}: exchanging block at {pos} to {newBlock.Code}";
                // The block is exchanged in place and then marked dirty for clients.
                ba.ExchangeBlock(newBlock.BlockId, pos);
                // если после обмена у блока с сущностью её нет, создаём её
                if (newBlock.EntityClass != null && ba.GetBlockEntity(pos) == null)
                    ba.SpawnBlockEntity(newBlock.EntityClass, pos.Copy(), null);
                ba.MarkBlockDirty(pos);
                blocksFixed++;
            }
            // Container inventories in this chunk are checked for old stacks, whether or not any
            // block in the chunk was exchanged.
            foreach (var be in chunk.BlockEntities.Values)
            {
                HangWatchdogModule.Step = $"{watchdogStep}: inventory of {be.GetType().FullName} at {be.Pos}";
                if (be is IBlockEntityContainer { Inventory: { } inv })
                    FixInventory(inv);
            }
            HangWatchdogModule.Step = null;
            if (blocksFixed > fixedBefore)
                api.Logger.Notification("[FgcMigration] chunk {0},{1},{2}: {3} blocks migrated (total {4} blocks, {5} stacks)",
                    coord.X, cy, coord.Y, blocksFixed - fixedBefore, blocksFixed, stacksFixed);
        }

        private void FinishColumn(Vec2i coord)
        {
            var mapChunk = sapi!.World.BlockAccessor.GetMapChunk(coord.X, coord.Y);
            if (mapChunk == null) return;
            // Only non-null moddata matters to the done checks; the byte value itself is never
            // read.
            mapChunk.SetModdata(DoneKey, new byte[] { 1 });
            mapChunk.MarkDirty();
        }

        private void FixPlayer(IServerPlayer player)
        {
            var inventoryManager = player.InventoryManager;
            if (inventoryManager == null) return;
            foreach (var pair in inventoryManager.Inventories)
            {
                // Inventories of class creative are skipped.
                if (pair.Value == null || pair.Value.ClassName == "creative") continue;
                FixInventory(pair.Value);
            }
        }

        private void FixInventory(IInventory inv)
        {
            bool any = false;
            foreach (var slot in inv)
            {
                var stack = slot?.Itemstack;
                if (stack == null) continue;
                var migrated = Migrate(stack);
                // Nested stacks are looked for inside the migrated stack when there is one. Its
                // attributes are a clone, so the old stack is not altered.
                bool nested = FixNested(migrated ?? stack);
                // The slot is left untouched unless the stack itself or something inside it was
                // changed.
                if (migrated == null && !nested) continue;
                if (migrated != null) slot!.Itemstack = migrated;
                slot!.MarkDirty();
                any = true;
            }
            if (any)
                sapi!.Logger.Notification("[FgcMigration] inventory {0}: stacks migrated (total {1})",
                    inv.InventoryID, stacksFixed);
        }

        private ItemStack? Migrate(ItemStack stack)
        {
            // Stacks outside the old domain, or with no current counterpart, yield null, which
            // callers read as nothing to change.
            if (stack.Collectible?.Code == null || stack.Collectible.Code.Domain != OldDomain)
                return null;
            CollectibleObject? actual;
            if (stack.Class == EnumItemClass.Block)
                actual = blockMap.TryGetValue(stack.Id, out var block) ? block : null;
            else
                actual = itemMap.TryGetValue(stack.Id, out var item) ? item : null;
            if (actual == null) return null;
            // Block stacks are matched through blockMap and item stacks through itemMap. The new
            // stack keeps the stack size and a clone of the attributes.
            ItemStack fixedStack = actual is Block fixedBlock
                ? new ItemStack(fixedBlock, stack.StackSize)
                : new ItemStack((Item)actual, stack.StackSize);
            fixedStack.Attributes = stack.Attributes.Clone();
            stacksFixed++;
            return fixedStack;
        }

        private bool FixNested(ItemStack stack) => FixTree(stack.Attributes);

        /// <summary>
        /// Walks the attribute tree recursively. Each stored item stack is migrated and then
        /// searched inside, and each nested tree is descended into; the result is whether anything
        /// changed.
        /// </summary>
        private bool FixTree(ITreeAttribute tree)
        {
            bool any = false;
            foreach (var pair in tree)
            {
                if (pair.Value is ItemstackAttribute itemstackAttribute)
                {
                    if (itemstackAttribute.value != null)
                    {
                        var migrated = Migrate(itemstackAttribute.value);
                        if (migrated != null)
                        {
                            // Only the attribute's value is replaced, so the tree being enumerated
                            // keeps its entries.
                            itemstackAttribute.value = migrated;
                            any = true;
                        }
                        any |= FixNested(itemstackAttribute.value);
                    }
                }
                else if (pair.Value is ITreeAttribute nested)
                {
                    any |= FixTree(nested);
                }
            }
            return any;
        }

        public void Dispose(Harmony harmony)
        {
            // The listener is unregistered only if BuildMaps registered it, which is why tickId is
            // 0 otherwise.
            if (sapi != null && tickId != 0)
                sapi.Event.UnregisterGameTickListener(tickId);
        }

        /// <summary>
        /// Progress through one column. Cy is the next vertical chunk index to process, starting at
        /// 0.
        /// </summary>
        private sealed class ColumnJob
        {
            public Vec2i Coord = null!;
            public int Cy;
        }
    }
}
