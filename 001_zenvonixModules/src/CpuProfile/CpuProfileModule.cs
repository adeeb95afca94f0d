/*
 * Runs a timed, one-shot CPU profile of the server. The chat command clamps the duration and calls
 * Start. Start resets shared static accumulators and attaches Harmony prefix/postfix pairs to tick
 * listeners, the event tick, the main loop, client packet handling and each overriding
 * ServerSystem.OnServerTick. It also snapshots per-thread CPU, GC counters and process CPU. Each
 * prefix stores a Stopwatch timestamp in Harmony's __state, and the matching postfix adds the
 * elapsed ticks to a bucket while the static on flag is set. A delayed callback clears the flag,
 * removes the patches and logs a report comparing the snapshots with current values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using zenvonix.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.CpuProfile
{
    // Профилирование нагрузки сервера по кускам: какие потоки занимают CPU, какие
    // системы сервера, какие обработчики игровых тиков и какие пакеты клиентов
    // занимают время, плюс статистика GC за время замера.
    //
    // /cyterexcpu [секунды] — начать замер (по умолчанию 30, от 5 до 300),
    // отчёт приходит в лог сервера по истечении времени.
    public class CpuProfileModule : IModule
    {
        /// <summary>
        /// Static so the static patch methods can read it; it gates recording and blocks a second
        /// Start during a run.
        /// </summary>
        private static bool on;
        public string Name => "CpuProfile";
        private HarmonyLib.Harmony harmony;
        private ICoreServerAPI sapi;
        /// <summary>
        /// Each original method paired with one patch method; both prefix and postfix are stored so
        /// unpatching removes only this module's patches.
        /// </summary>
        private readonly List<(MethodBase Original, MethodInfo Patch)> applied = new();

        /// <summary>
        /// Ticks are Stopwatch ticks, not TimeSpan ticks; ms() converts them with
        /// Stopwatch.Frequency.
        /// </summary>
        private sealed class Acc { public long Ticks; public int Calls; }
        /// <summary>
        /// Keyed by handler method, so listeners sharing a handler method are summed into one
        /// entry.
        /// </summary>
        private static readonly Dictionary<MethodInfo, Acc> listeners = new();
        private static readonly Dictionary<Type, Acc> systems = new();
        /// <summary>
        /// Keyed by client packet Id, or -1 when the packet field is null.
        /// </summary>
        private static readonly Dictionary<int, Acc> packets = new();
        private static readonly Acc eventTick = new Acc();
        private static readonly Acc processMain = new Acc();
        private static readonly Acc serverTick = new Acc();
        /// <summary>
        /// Field accessor for the private "packet" field of ReceivedClientPacket, built once and
        /// reused by every PacketPostfix call.
        /// </summary>
        private static readonly AccessTools.FieldRef<ReceivedClientPacket, Packet_Client> packetOf =
            AccessTools.FieldRefAccess<ReceivedClientPacket, Packet_Client>("packet");

        /// <summary>
        /// Kernel thread id on Linux, comparable with the directory names under /proc/self/task.
        /// </summary>
        [DllImport("libc", EntryPoint = "gettid")]
        private static extern int NativeGettid();

        public void Initialize(HarmonyLib.Harmony harmony, ICoreAPI api)
        {
            // On a client nothing is registered and harmony and sapi stay null.
            if (api is not ICoreServerAPI s) return;
            this.harmony = harmony;
            sapi = s;
            s.ChatCommands.Create("cyterexcpu")
                .WithDescription("Профилирование нагрузки сервера за N секунд (по умолчанию 30): " +
                                 "потоки, системы, тик-слушатели модов, пакеты, GC. Отчёт в server-main.log")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(s.ChatCommands.Parsers.OptionalInt("seconds", 30))
                .HandleWith(a => Start(GameMath.Clamp((int)a[0], 5, 300)));
        }

        private TextCommandResult Start(int seconds)
        {
            // Overlapping runs are refused because the accumulators and the applied list are
            // shared.
            if (on) return TextCommandResult.Error("Профилирование уже идёт.");
            listeners.Clear(); systems.Clear(); packets.Clear();
            // The chained assignment sets Calls to 0, then Ticks to that 0.
            foreach (var a in new[] { eventTick, processMain, serverTick }) a.Ticks = a.Calls = 0;

            Patch(AccessTools.Method(typeof(GameTickListener), nameof(GameTickListener.OnTriggered)), nameof(ListenerPrefix), nameof(ListenerPostfix));
            // Block listeners get their own postfix because their handler may be in Handler or
            // HandlerBare.
            Patch(AccessTools.Method(typeof(GameTickListenerBlock), nameof(GameTickListenerBlock.OnTriggered)), nameof(ListenerPrefix), nameof(BlockListenerPostfix));
            Patch(AccessTools.Method(typeof(CoreServerEventManager), nameof(CoreServerEventManager.TriggerGameTick)), nameof(TimePrefix), nameof(EventTickPostfix));
            // Private methods are looked up by name; if a lookup returns null, Patch returns
            // without patching.
            Patch(AccessTools.Method(typeof(ServerMain), "ProcessMain"), nameof(TimePrefix), nameof(ProcessMainPostfix));
            Patch(AccessTools.Method(typeof(ServerMain), "Process"), nameof(TimePrefix), nameof(ServerTickPostfix));
            Patch(AccessTools.Method(typeof(ServerMain), "HandleClientPacket_mainthread"), nameof(TimePrefix), nameof(PacketPostfix));

            // OnServerTick систем сервера, переопределённые в наследниках ServerSystem
            var systemList = (AccessTools.Field(typeof(ServerMain), "Systems").GetValue(sapi.World) as ServerSystem[]) ?? Array.Empty<ServerSystem>();
            // Methods inherited unchanged from ServerSystem are skipped, and Distinct keeps one
            // patch per method when several systems share a type.
            foreach (var m in systemList.Select(x => x.GetType().GetMethod("OnServerTick", new[] { typeof(float) }))
                                        .Where(m => m != null && m.DeclaringType != typeof(ServerSystem)).Distinct())
                Patch(m, nameof(TimePrefix), nameof(SystemPostfix));

            // Snapshots are taken after patching and just before on is set, so thread and GC
            // deltas cover the same window as the patches.
            var t0 = ReadThreads();
            int mainTid = Gettid();
            // Gen 0 to 2 collection counts, total allocated bytes and cumulative GC pause at the
            // start.
            var gc0 = (collections: Enumerable.Range(0, 3).Select(GC.CollectionCount).ToArray(), alloc: GC.GetTotalAllocatedBytes(false), pause: GC.GetTotalPauseDuration());
            var cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
            var wall = Stopwatch.StartNew();
            on = true;

            // Runs once after seconds * 1000 ms. on is cleared before unpatching, so postfixes
            // that still run record nothing.
            sapi.Event.RegisterCallback(_ =>
            {
                on = false;
                foreach (var (m, p) in applied) harmony.Unpatch(m, p);
                applied.Clear();
                // The patches are already removed before the report, so a failing report only logs
                // a warning.
                try { Report(wall.Elapsed.TotalSeconds, t0, ReadThreads(), mainTid, gc0, cpu0); }
                catch (Exception e) { sapi.Logger.Warning("[CpuProfile] report failed: {0}", e); }
            }, seconds * 1000);

            return TextCommandResult.Success($"Профилирование {seconds} с запущено. Отчёт будет в server-main.log ([CpuProfile]).");
        }

        private void Patch(MethodBase original, string prefix, string postfix)
        {
            if (original == null) return;
            var pre = AccessTools.Method(typeof(CpuProfileModule), prefix);
            var post = AccessTools.Method(typeof(CpuProfileModule), postfix);
            harmony.Patch(original, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post));
            applied.Add((original, pre)); applied.Add((original, post));
        }

        /// <summary>
        /// 0 means "not recording"; the postfixes skip a 0 start, so calls that began before on was
        /// set are not counted.
        /// </summary>
        private static void TimePrefix(out long __state) => __state = on ? Stopwatch.GetTimestamp() : 0;
        private static void ListenerPrefix(out long __state) => __state = on ? Stopwatch.GetTimestamp() : 0;

        private static void Add(Acc a, long start)
        {
            a.Ticks += Stopwatch.GetTimestamp() - start;
            a.Calls++;
        }

        private static void Add<TKey>(Dictionary<TKey, Acc> map, TKey key, long start)
        {
            // Entries are created on first use, so only keys actually seen appear in the report.
            if (!map.TryGetValue(key, out var a)) map[key] = a = new Acc();
            Add(a, start);
        }

        private static void ListenerPostfix(GameTickListener __instance, long __state)
        {
            if (on && __state != 0 && __instance.Handler != null)
                Add(listeners, __instance.Handler.Method, __state);
        }

        private static void BlockListenerPostfix(GameTickListenerBlock __instance, long __state)
        {
            if (!on || __state == 0) return;
            // Prefers Handler and falls back to HandlerBare; with neither set, the call is
            // dropped.
            var m = __instance.Handler?.Method ?? __instance.HandlerBare?.Method;
            if (m != null) Add(listeners, m, __state);
        }

        /// <summary>
        /// Declared as object because one postfix serves many system types; the time is keyed by
        /// the runtime type.
        /// </summary>
        private static void SystemPostfix(object __instance, long __state)
        {
            if (on && __state != 0) Add(systems, __instance.GetType(), __state);
        }

        private static void EventTickPostfix(long __state) { if (on && __state != 0) Add(eventTick, __state); }
        private static void ProcessMainPostfix(long __state) { if (on && __state != 0) Add(processMain, __state); }
        private static void ServerTickPostfix(long __state) { if (on && __state != 0) Add(serverTick, __state); }

        private static void PacketPostfix(ReceivedClientPacket cpk, long __state)
        {
            if (!on || __state == 0) return;
            var p = packetOf(cpk);
            Add(packets, p?.Id ?? -1, __state);
        }

        // --- потоки ------------------------------------------------------------------

        // Идентификатор потока ядра (только Linux) — чтобы отметить главный поток
        // в отчёте; сами потоки читаются из /proc/self/task (имя, суммарное CPU).
        private static int Gettid()
        {
            // Returns -1 off Linux or if the native call throws, so no thread is marked as main.
            try { return OperatingSystem.IsLinux() ? NativeGettid() : -1; }
            catch (Exception) { return -1; }
        }

        private static Dictionary<int, (string Comm, long Jiffies)> ReadThreads()
        {
            var d = new Dictionary<int, (string, long)>();
            // Outside Linux the result is empty and the thread section of the report is omitted.
            if (!OperatingSystem.IsLinux() || !Directory.Exists("/proc/self/task")) return d;
            foreach (var dir in Directory.EnumerateDirectories("/proc/self/task"))
            {
                try
                {
                    if (!int.TryParse(Path.GetFileName(dir), out var tid)) continue;
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // The name is taken between the first '(' and the last ')' because a thread
                    // name can itself contain parentheses or spaces.
                    var comm = stat[(stat.IndexOf('(') + 1)..stat.LastIndexOf(')')];
                    // Fields after ") " start at the state field, so f[11] and f[12] are the user
                    // and system CPU clock ticks.
                    var f = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                    d[tid] = (comm, long.Parse(f[11]) + long.Parse(f[12]));
                }
                catch (Exception) { /* поток ушёл во время перебора */ }
            }
            return d;
        }

        private void Report(double secs, Dictionary<int, (string Comm, long Jiffies)> t0, Dictionary<int, (string Comm, long Jiffies)> t1,
            int mainTid, (int[] collections, long alloc, TimeSpan pause) gc0, TimeSpan cpu0)
        {
            // CPU seconds over wall seconds: 15 CPU s in 30 s gives "50.0%", so one fully busy
            // core is 100%.
            string Pc(double cpuSeconds) => $"{cpuSeconds / secs * 100:0.0}%";
            static double ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

            var sb = new StringBuilder();
            double procCpu = (Process.GetCurrentProcess().TotalProcessorTime - cpu0).TotalSeconds;
            sb.Append($"[CpuProfile] {secs:0} s, process CPU {Pc(procCpu)} (100% = one core, {Environment.ProcessorCount} cores), " +
                      $"players online {sapi.World.AllOnlinePlayers.Length}");

            // 1) Потоки
            var dt = t1
                .Select(kv => (Tid: kv.Key, kv.Value.Comm, Cpu: (kv.Value.Jiffies - (t0.TryGetValue(kv.Key, out var p) ? p.Jiffies : 0)) / 100.0))
                .Where(x => x.Cpu > 0)
                .OrderByDescending(x => x.Cpu)
                .ToList();
            // A thread absent from t0 counts all its ticks, and a thread gone before t1 is
            // missing. Ticks are divided by 100 to get seconds.
            if (dt.Count > 0)
            {
                sb.Append("\n  Threads by name (sum, count):");
                // Same-named threads are summed and counted, and the 15 heaviest names are shown.
                foreach (var g in dt.GroupBy(x => x.Comm).Select(g => (Name: g.Key, Cpu: g.Sum(x => x.Cpu), Count: g.Count())).OrderByDescending(g => g.Cpu).Take(15))
                    sb.Append($"\n    {Pc(g.Cpu),7}  {g.Name} x{g.Count}");
                sb.Append("\n  Top threads:");
                // mainTid of -1 never matches, so no line is marked off Linux.
                foreach (var x in dt.Take(10)) sb.Append($"\n    {Pc(x.Cpu),7}  tid {x.Tid} {x.Comm}{(x.Tid == mainTid ? "  <- main server thread" : "")}");
            }

            // 2) GC
            var colNow = Enumerable.Range(0, 3).Select(GC.CollectionCount).ToArray();
            // The heap size reported comes from the most recent GC's info.
            var memInfo = GC.GetGCMemoryInfo();
            // Bytes allocated over the run divided by 1048576 and by secs: 600 MiB in 30 s gives
            // 20.0 MB/s.
            sb.Append($"\n  GC: allocated {(GC.GetTotalAllocatedBytes(false) - gc0.alloc) / 1048576.0 / secs:0.0} MB/s, " +
                      $"collections gen0 {colNow[0] - gc0.collections[0]} gen1 {colNow[1] - gc0.collections[1]} gen2 {colNow[2] - gc0.collections[2]}, " +
                      $"pause {(GC.GetTotalPauseDuration() - gc0.pause).TotalMilliseconds:0} ms, heap {memInfo.HeapSizeBytes / 1048576.0:0} MB, " +
                      $"server GC {GCSettings.IsServerGC}");

            // 3) Главный тик сервера
            sb.Append($"\n  Main thread: server ticks {serverTick.Calls}, busy {Pc(ms(serverTick.Ticks) / 1000.0)} of wall time");
            // Event tick time not attributed to any listener is reported as delayed callbacks and
            // other work.
            sb.Append($"\n    event tick total {ms(eventTick.Ticks):0} ms, listeners {ms(listeners.Values.Sum(a => a.Ticks)):0} ms, delayed callbacks and the rest {ms(eventTick.Ticks - listeners.Values.Sum(a => a.Ticks)):0} ms");
            sb.Append($"\n    ProcessMain (packets, main thread tasks) {ms(processMain.Ticks):0} ms");

            // 4) Системы
            sb.Append("\n  Server systems (ms, calls):");
            foreach (var kv in systems.OrderByDescending(kv => kv.Value.Ticks).Take(15))
                sb.Append($"\n    {ms(kv.Value.Ticks),8:0}  {kv.Key.FullName} x{kv.Value.Calls}");

            // 5) Обработчики игровых тиков (большей частью — моды)
            sb.Append("\n  Tick listeners (ms, calls):");
            // DeclaringType can be null, in which case only ".Name" is printed.
            foreach (var kv in listeners.OrderByDescending(kv => kv.Value.Ticks).Take(25))
                sb.Append($"\n    {ms(kv.Value.Ticks),8:0}  {kv.Key.DeclaringType?.FullName}.{kv.Key.Name} x{kv.Value.Calls}");

            // 6) Пакеты клиентов
            sb.Append("\n  Client packets (ms, calls):");
            foreach (var kv in packets.OrderByDescending(kv => kv.Value.Ticks).Take(10))
                sb.Append($"\n    {ms(kv.Value.Ticks),8:0}  id {kv.Key} x{kv.Value.Calls}");

            // The report is built as one string so it lands as a single log entry.
            sapi.Logger.Notification(sb.ToString());
        }

        /// <summary>
        /// Removes patches if a run is still active; after the callback has run, applied is already
        /// empty.
        /// </summary>
        public void Dispose(HarmonyLib.Harmony harmony)
        {
            on = false;
            foreach (var (m, p) in applied) harmony.Unpatch(m, p);
            applied.Clear();
        }
    }
}
