/*
 * Guards item-stack handling in two places. On the client, Harmony finalizers on
 * InventoryNetworkUtil.ItemStackFromPacket and StackConverter.FromPacket catch any exception
 * thrown while reading a stack packet. They make the call return null and log one error per
 * distinct packet description, for up to 256 descriptions. On the server, the /alstackscan command
 * and a player-join hook share ScanPlayer. ScanPlayer round-trips each slot's attribute tree
 * through binary serialization, measures its depth and node count, and reports stacks that fail or
 * exceed the report limits; the command can also clear their attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace zenvonix.Modules.StackSyncSafety
{
    /// <summary>
    /// Защита от кика «Network traffic error, received invalid packet» и просто от падений
    /// на битых / чрезмерных атрибутах предметов:
    ///   - десериализация пакета стака (InventoryNetworkUtil.ItemStackFromPacket /
    ///     StackConverter.FromPacket) глушится финалайзером: исключение → пустой стак + warning.
    ///   - команда /alstackscan сканирует инвентари игроков: глубина/размер атрибутов,
    ///     поиск «переполненных» (overstuffed) или подозрительных предметов, опция fix.
    /// </summary>
    public class StackSyncSafetyModule : IModule
    {
        /// <summary>
        /// Set in Initialize on both sides, and only used null-conditionally.
        /// </summary>
        private static ILogger logger;
        /// <summary>
        /// Holds the descriptions already logged, shared by both finalizers. WarnOnce keeps it to
        /// at most 256 entries.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        // серверные лимиты скана (узлы дерева атрибутов и глубина рекурсии)
        private const long NodeCountLimit = 100000;
        /// <summary>
        /// Hard stops for MeasureTree, separate from the report thresholds below. Returned nodes
        /// never exceed 100000 and depth never exceeds 129, which is still enough to flag the
        /// stack.
        /// </summary>
        private const int DepthLimit = 128;

        // Report thresholds and scan limits that keep the scan cheap.
        private const int ReportDepthLimit = 24;
        private const long ReportNodeLimit = 8192;
        private const long ReportByteLimit = 262144; // 256 KB
        /// <summary>
        /// Both scan limits count across all inventories of one player within one ScanPlayer call.
        /// </summary>
        private const int ScanSlotLimit = 2000;
        private const long ScanByteBudget = 8388608; // 8 MB

        public string Name => "StackSyncSafety";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            logger = api.Logger;

            // Client APIs get the finalizers. Server APIs get the command and join hook through
            // the type check below.
            if (api.Side == EnumAppSide.Client)
            {
                PatchFinalizer(harmony, typeof(InventoryNetworkUtil), nameof(InventoryNetworkUtil.ItemStackFromPacket),
                    nameof(ItemStackFromPacketFinalizer));
                PatchFinalizer(harmony, typeof(StackConverter), nameof(StackConverter.FromPacket),
                    nameof(StackConverterFinalizer));
            }

            if (api is ICoreServerAPI sapi)
            {
                RegisterCommands(sapi);
                sapi.Event.PlayerJoin += OnPlayerJoin;
            }
        }

        public void Dispose(Harmony harmony)
        {
            try
            {
                // The "zenvonix" owner id must match the id of the Harmony instance that applied
                // the finalizers, or nothing is removed.
                harmony.Unpatch(AccessTools.Method(typeof(InventoryNetworkUtil), nameof(InventoryNetworkUtil.ItemStackFromPacket)), HarmonyPatchType.Finalizer, "zenvonix");
                harmony.Unpatch(AccessTools.Method(typeof(StackConverter), nameof(StackConverter.FromPacket)), HarmonyPatchType.Finalizer, "zenvonix");
            }
            catch { }
        }

        // --- packet desync shield (why the "received invalid packet" kick happens) ---

        // Чтение пакета стака падает на битых атрибутах; иначе сервер кикает игрока
        // за «invalid packet», а клиент остаётся со старым инвентарём. Финалайзер глушит
        // исключение → стак пустой, warning с первыми 16 байтами атрибутов для поиска источника.
        private static void PatchFinalizer(Harmony harmony, Type type, string methodName, string finalizerName)
        {
            // Looks up the method by name without argument types. If none is found, a warning is
            // logged and that finalizer is not installed.
            var original = AccessTools.Method(type, methodName);
            if (original == null)
            {
                logger?.Warning($"[StackSyncSafety] {type.Name}.{methodName} not found. Patch skipped.");
                return;
            }
            harmony.Patch(original, finalizer:
                new HarmonyMethod(typeof(StackSyncSafetyModule), finalizerName));
        }

        /// <summary>
        /// Harmony runs a finalizer after the original whether or not it threw. Returning null
        /// means no exception is rethrown, and setting __result makes the caller receive null.
        /// resolver and pItemStack are bound to the original's parameters by name.
        /// </summary>
        private static Exception ItemStackFromPacketFinalizer(Exception __exception, ref ItemStack __result,
            IWorldAccessor resolver, Packet_ItemStack pItemStack)
        {
            // With no exception, the original's result is left untouched.
            if (__exception == null) { return null; }
            __result = null;
            WarnOnce(Describe(resolver, pItemStack), __exception);
            // swallow the original exception
            return null;
        }

        /// <summary>
        /// Same handling for the second entry point. Its parameter names and order follow
        /// StackConverter.FromPacket rather than the other finalizer.
        /// </summary>
        private static Exception StackConverterFinalizer(Exception __exception, ref ItemStack __result,
            Packet_ItemStack fromPacket, IWorldAccessor resolver)
        {
            if (__exception == null) { return null; }
            __result = null;
            WarnOnce(Describe(resolver, fromPacket), __exception);
            // swallow the original exception
            return null;
        }

        private static string Describe(IWorldAccessor resolver, Packet_ItemStack packet)
        {
            if (packet == null) return "null packet";
            var sb = new StringBuilder();
            // attrBytes is -1 when the packet has no attribute array, which keeps that case apart
            // from an empty array (0).
            sb.Append($"class={packet.ItemClass} id={packet.ItemId} size={packet.StackSize} attrBytes={packet.Attributes?.Length ?? -1}");
            try
            {
                // The id is tried as an item first, then as a block. A lookup that throws only
                // leaves code out of the description.
                var item = (CollectibleObject)resolver?.GetItem(packet.ItemId) ?? resolver?.GetBlock(packet.ItemId);
                if (item != null) sb.Append($" code={item.Code}");
            }
            catch { }
            var raw = packet.Attributes;
            if (raw != null && raw.Length > 0)
            {
                sb.Append(" head=");
                // At most the first 16 attribute bytes are written as two-digit hex each; for
                // example, bytes 0x0b and 0x01 become 0b01.
                int n = Math.Min(raw.Length, 16);
                for (int i = 0; i < n; i++) sb.Append(raw[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Count is checked before Add, so once 256 distinct descriptions are stored, nothing new
        /// is added or logged. A repeated description is logged only once.
        /// </summary>
        private static void WarnOnce(string item, Exception e)
        {
            // без ограничения по количеству уникальных сообщений шёл спам при многих битых стaках
            if (warned.Count < 256 && warned.Add(item))
            {
                logger?.Error($"[StackSyncSafety] Dropped corrupt itemstack from packet ({item}): {e.GetType().Name}: {e.Message}");
            }
        }

        // --- /alstackscan command + join warning ---

        private void RegisterCommands(ICoreServerAPI sapi)
        {
            // With no argument or *, all online players are scanned. A name or UID scans the
            // matching online players, and fix may come before or after the target.
            sapi.ChatCommands
                .Create("alstackscan")
                .WithDescription("Сканировать инвентари игроков на предметы с битыми/огромными атрибутами. /alstackscan [ник|*] [fix]")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(args =>
                {
                    string target = args.RawArgs?.PopWord(null);
                    bool fix = false;
                    // When fix comes first, the next word is the target, so "/alstackscan fix"
                    // scans everyone with fixing on.
                    if (target == "fix") { fix = true; target = args.RawArgs?.PopWord(null); }
                    else { string second = args.RawArgs?.PopWord(null); if (second == "fix") fix = true; }

                    var players = new List<IServerPlayer>();
                    if (string.IsNullOrEmpty(target) || target == "*")
                    {
                        foreach (var p in sapi.World.AllOnlinePlayers)
                            if (p is IServerPlayer sp) players.Add(sp);
                    }
                    else
                    {
                        foreach (var p in sapi.World.AllOnlinePlayers)
                        {
                            // Names are compared ignoring case, while a UID must match exactly.
                            // Several players can match, and only online players are searched.
                            if (p is IServerPlayer sp && (p.PlayerName.Equals(target, StringComparison.OrdinalIgnoreCase) || p.PlayerUID == target))
                            {
                                players.Add(sp);
                            }
                        }
                        if (players.Count == 0)
                            return TextCommandResult.Error("Игрок '" + target + "' не в сети. Сканировать можно только онлайн-игроков (или '*' для всех).", "");
                    }

                    var sb = new StringBuilder();
                    int found = 0;
                    foreach (var p in players)
                    {
                        found += ScanPlayer(p, fix, sb);
                    }
                    if (found == 0) sb.AppendLine("Подозрительных стаков не найдено.");
                    // found counts flagged stacks. With fix, a clear was attempted for each of
                    // them, including any whose fix line reports a failure.
                    if (fix && found > 0) sb.AppendLine($"Атрибуты очищены у {found} стак(ов). Игроку нужно перезайти / дождаться синка инвентаря.");
                    return TextCommandResult.Success(sb.ToString());
                })
                .Validate();
        }

        /// <summary>
        /// Scans without fixing and only writes to the server log. Any exception is caught and
        /// logged as a warning instead of propagating out of the join event.
        /// </summary>
        private void OnPlayerJoin(IServerPlayer player)
        {
            try
            {
                var sb = new StringBuilder();
                int found = ScanPlayer(player, false, sb);
                if (found > 0)
                {
                    logger?.Warning($"[StackSyncSafety] Player {player.PlayerName} has {found} suspicious itemstack(s):\n{sb}");
                }
            }
            catch (Exception e)
            {
                logger?.Warning("[StackSyncSafety] Join-scan failed for " + player?.PlayerName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns the number of flagged stacks and appends report lines to sb. Scanning stops at
        /// 2000 slots or 8 MB of serialized attributes. The limits are checked before each slot, so
        /// the last slot scanned can push the byte total past the budget.
        /// </summary>
        private static int ScanPlayer(IServerPlayer player, bool fix, StringBuilder sb)
        {
            int bad = 0;
            int slotScanned = 0;
            long byteBudget = 0;
            bool capped = false;
            // самые тяжёлые аттрибуты игрока — подсказка для поиска виновника
            var heaviest = new List<(long bytes, string slot, string code)>();
            foreach (var kv in player.InventoryManager.Inventories)
            {
                var inv = kv.Value;
                // Null and creative inventories are skipped and do not count toward the slot
                // limit.
                if (inv == null || inv.ClassName == "creative") continue;
                for (int s = 0; s < inv.Count; s++)
                {
                    // The break leaves only the current inventory's loop. Each later inventory
                    // hits the same check at its first slot, so no further slots are scanned.
                    if (slotScanned >= ScanSlotLimit || byteBudget >= ScanByteBudget) { capped = true; break; }
                    slotScanned++;
                    ItemSlot slot;
                    // A slot whose indexer throws counts toward the slot limit but is otherwise
                    // skipped.
                    try { slot = inv[s]; }
                    catch { continue; }
                    var stack = slot?.Itemstack;
                    if (stack?.Attributes == null) continue;
                    string slotName = $"{kv.Key}[{s}]";
                    string code = stack.Collectible?.Code?.ToString() ?? "?";

                    // Stays -1 if ToBytes throws. The stack then adds nothing to the byte budget
                    // and stays out of the heaviest list.
                    long legacySize = -1;
                    Exception serEx = null;
                    try
                    {
                        // роундтрип реальной сериализацией = то же самое, что считает клиент при синке
                        using var ms = new MemoryStream();
                        using (var bw = new BinaryWriter(ms))
                        {
                            stack.Attributes.ToBytes(bw);
                            bw.Flush();
                            legacySize = ms.Length;
                            byteBudget += legacySize;
                            // GetBuffer returns the underlying array, which can be longer than the
                            // written data, so the read-back stream is bounded by ms.Length.
                            using (var ms1 = new MemoryStream(ms.GetBuffer(), 0, (int)ms.Length, writable: false))
                            {
                                using (var binr = new BinaryReader(ms1))
                                {
                                    var tree = new TreeAttribute();
                                    // An exception from either writing or reading back ends up in
                                    // serEx and flags the stack.
                                    tree.FromBytes(binr);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        serEx = e;
                    }

                    // Measured even after a serialization error, so every report line shows depth
                    // and nodes.
                    var (depth, nodes) = MeasureTree(stack.Attributes);
                    if (legacySize >= 0) heaviest.Add((legacySize, slotName, code));
                    // Example: a stack that serializes to 300000 bytes is flagged by size alone,
                    // because 300000 > 262144.
                    bool suspicious = serEx != null || depth > ReportDepthLimit || nodes > ReportNodeLimit || legacySize > ReportByteLimit;
                    if (!suspicious) continue;

                    bad++;
                    sb.AppendLine($"  {player.PlayerName} {slotName} {code}: bytes={legacySize} depth={depth} nodes={nodes}"
                        + (serEx != null ? " ERR=" + serEx.GetType().Name + ": " + serEx.Message : ""));
                    if (fix)
                    {
                        // Replaces the whole tree with an empty one, so every attribute of the
                        // stack is lost. The slot is marked dirty so the change is synced.
                        try { stack.Attributes = new TreeAttribute(); slot.MarkDirty(); }
                        catch (Exception fe) { sb.AppendLine($"    fix failed: {fe.Message}"); }
                    }
                }
            }
            // вывести 5 самых тяжёлых, чтобы было понятно что именно смотреть
            heaviest.Sort((a, b) => b.bytes.CompareTo(a.bytes));
            // The list is sorted largest first. Printing stops after five entries or at the first
            // entry under 16384 bytes, because every later entry is smaller. Example: sizes 40000,
            // 20000 and 9000 print only the first two.
            int printed = 0;
            foreach (var h in heaviest)
            {
                if (printed++ >= 5 || h.bytes < 16384) break;
                sb.AppendLine($"  largest: {player.PlayerName} {h.slot} {h.code} attrBytes={h.bytes}");
            }
            if (capped) sb.AppendLine($"  scan truncated after {slotScanned} slot(s)/{byteBudget} attr bytes (limits {ScanSlotLimit}/{ScanByteBudget}).");
            return bad;
        }

        // Глубина и общее число узлов дерева атрибутов, с лимитами.
        private static (int depth, long nodes) MeasureTree(ITreeAttribute root)
        {
            // Iterative depth-first walk with an explicit stack, so deep nesting cannot overflow
            // the call stack. Top-level entries have depth 1.
            int depth = 0;
            long nodes = 0;
            var stack = new Stack<(IAttribute attr, int d)>();
            foreach (var e in root) stack.Push((e.Value, 1));
            // Every popped attribute counts as one node, including tree and array containers. The
            // walk ends at 100000 nodes or at the first node deeper than 128, leaving the rest
            // uncounted.
            while (stack.Count > 0 && nodes < NodeCountLimit)
            {
                var (attr, d) = stack.Pop();
                nodes++;
                if (d > depth) depth = d;
                if (d > DepthLimit) break;
                if (attr is ITreeAttribute tree)
                {
                    foreach (var e in tree) stack.Push((e.Value, d + 1));
                    continue;
                }
                if (attr is TreeArrayAttribute array)
                {
                    // Only the trees inside the array are walked, one level deeper. Null elements
                    // are skipped, and the array itself counts as one node.
                    if (array.GetValue() is ITreeAttribute[] items)
                    {
                        foreach (var item in items)
                        {
                            if (item == null) continue;
                            foreach (var e in item) stack.Push((e.Value, d + 1));
                        }
                    }
                    continue;
                }
                // вложенные стаки, например содержимое блоков-контейнеров
                if (attr?.GetValue() is ItemStack innerStack && innerStack.Attributes != null)
                {
                    // A nested stack, such as a container's contents, is walked through its own
                    // attribute tree, one level deeper.
                    foreach (var e in innerStack.Attributes) stack.Push((e.Value, d + 1));
                }
            }
            // An empty root gives (0, 0).
            return (depth, nodes);
        }
    }
}
