/*
 * Static helpers that compute layout and target lists for the bounty-posting dialog from a
 * BountyOpenPostGuiPacket. PrepareComposeData validates the packet first and throws on any error.
 * It then combines the reward-slot grid, the default kind, the unfiltered target list, posting
 * permission and default expiry into one ComposeDataResult. The grid has at most four columns of
 * 56-unit slots with 8-unit spacing, centered in the 420-wide dialog. Search filtering is a
 * separate path used after the dialog is composed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Text;
using Packet = VsQuest.Systems.ProceduralBounty.BountyOpenPostGuiPacket;

namespace zenvonix.Modules.Bounty
{
    /// <summary>
    /// Контракт данных для диалога создания контракта наград.
    /// Все зависимости от внешних API инкапсулированы здесь.
    /// </summary>
    public static class BountyPostGuiData
    {
        // ========== Константы ==========
        public const double DlgW = 420;
        /// <summary>
        /// Pad and DescH are layout constants for callers.
        /// </summary>
        public const double Pad = 20;
        public const double DescH = 80;
        /// <summary>
        /// Caps both the plain and the searched target lists.
        /// </summary>
        public const int MaxSearchResults = 40;
        public const int MinGlobalSearchLength = 2;

        /// <summary>
        /// In SlotBounds, x already includes GridX, while y is measured from the grid's own top
        /// edge.
        /// </summary>
        public class ComposeDataResult
        {
            public int RewardSlots, SlotCols, SlotRows;
            public double GridWidth, GridHeight, GridX;
            public string SelectedKind;
            public string[] TargetValues, TargetNames;
            public (double x, double y, double w, double h)[] SlotBounds;
            public bool CanPost;
            public double ExpireDaysDefault;
        }

        // ========== Публичный API ==========

        public static int GetSafeRewardSlotCount(Packet packet)
        {
            // A null packet gives 0 slots, but a non-null packet always gets at least 1, even if
            // RewardSlotCount is 0 or negative.
            if (packet == null) return 0;
            return Math.Max(1, packet.RewardSlotCount);
        }

        public static (int cols, int rows) ComputeSlotGrid(int rewardSlots)
        {
            // This is ceiling division with at most four columns. For example, 6 slots give 4
            // columns and 2 rows, and 3 slots give 3 columns and 1 row.
            int s = Math.Max(1, rewardSlots);
            int cols = Math.Min(4, s);
            int rows = (s + cols - 1) / cols;
            return (cols, rows);
        }

        public static (double w, double h) ComputeGridSize(int rewardSlots, double slotSize, double slotSpacing)
        {
            var (cols, rows) = ComputeSlotGrid(rewardSlots);
            // Spacing only falls between slots. For example, 6 slots of 56 with spacing 8 give a
            // width of 4·56+3·8 = 248 and a height of 2·56+8 = 120.
            double w = cols * slotSize + (cols - 1) * slotSpacing;
            double h = rows * slotSize + (rows - 1) * slotSpacing;
            return (w, h);
        }

        /// <summary>Вычисляет X-смещение grid по центру диалога.</summary>
        public static double ComputeGridX(int rewardSlots, double slotSize, double slotSpacing)
        {
            var (w, _) = ComputeGridSize(rewardSlots, slotSize, slotSpacing);
            // With a width of 248, the grid starts at (420−248)/2 = 86.
            return (DlgW - w) / 2;
        }

        public static (int col, int row) GetSlotPosition(int slotIndex, int rewardSlots)
        {
            var (cols, _) = ComputeSlotGrid(rewardSlots);
            // Slots fill row by row. For example, slot 5 of 6 lands at column 1, row 1.
            int safeCols = Math.Max(1, cols);
            return (slotIndex % safeCols, slotIndex / safeCols);
        }

        public static string GetSelectedKind(Packet packet)
        {
            // The first allowed kind is preselected, with "gather_item" when the packet or its
            // list is missing or empty.
            return packet?.AllowedKinds?.FirstOrDefault() ?? "gather_item";
        }

        public static double GetExpireDaysDefault(Packet packet)
        {
            // A null packet or a non-positive default falls back to one day.
            return packet?.ExpireDaysDefault > 0 ? packet.ExpireDaysDefault : 1d;
        }

        public static bool GetCanPost(Packet packet)
        {
            // Posting needs no remaining cooldown and either no cap (MaxActivePosts ≤ 0) or fewer
            // active posts than the cap.
            return packet != null
                && packet.PostCooldownRemainingHours <= 0
                && (packet.MaxActivePosts <= 0 || packet.ActivePosts < packet.MaxActivePosts);
        }

        public static List<string> BuildTargetCodes(Packet packet, string kind)
        {
            // An unknown kind or a missing list gives an empty list; "kill_player" draws from
            // player names rather than codes.
            var list = kind switch
            {
                "kill_entity" => packet?.KillTargets ?? new List<string>(),
                "kill_player" => packet?.PlayerNames ?? new List<string>(),
                "gather_item" => packet?.GatherTargets ?? new List<string>(),
                "break_block" => packet?.BlockTargets ?? new List<string>(),
                _ => new List<string>()
            };
            // Duplicates that differ only in case are dropped, keeping the first occurrence.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Получает отфильтрованные цели <b>без</b> учета строки поиска.</summary>
        public static (string[] values, string[] names) GetFilteredTargetsWithoutSearch(Packet packet, string kind)
        {
            var allCodes = BuildTargetCodes(packet, kind);
            if (allCodes.Count == 0)
                return (Array.Empty<string>(), Array.Empty<string>());

            // Keeps the first 40 codes in packet order. Display names fall back to the raw code
            // when Pretty gives null.
            int count = Math.Min(MaxSearchResults, allCodes.Count);
            var values = new string[count];
            var names = new string[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = allCodes[i];
                names[i] = Pretty.TargetCode(allCodes[i]) ?? allCodes[i];
            }
            return (values, names);
        }

        /// <summary>
        /// Получает список целей для выбранного kind.
        ///
        /// Поведение строки поиска:
        /// - Пусто → вернуть первые MaxSearchResults из списка kind (unified view)
        /// - Найдено совпадение → вернуть совпадения
        /// - Не найдено совпадений, но строка поиска непустая → вернуть строку поиска как кастомный код
        /// </summary>
        public static (string[] values, string[] names) GetFilteredTargetsWithSearch(Packet packet, string kind, string search)
        {
            // Пусто → возвращаем первые N (unified view)
            if (string.IsNullOrWhiteSpace(search))
                return GetFilteredTargetsWithoutSearch(packet, kind);

            // The search path scans the full list, stops once 40 matches are found and skips the
            // 40-entry truncation used above.
            var allCodes = BuildTargetCodes(packet, kind);
            var matches = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < allCodes.Count && matches.Count < MaxSearchResults; i++)
            {
                var code    = allCodes[i] ?? "";
                if (string.IsNullOrWhiteSpace(code)) continue;
                // The match is a case-insensitive substring test, so "bone" matches
                // "skeleton-bone".
                if (code.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (seen.Add(code)) matches.Add(code);
            }

            // When nothing matches, the search text itself becomes the single result, exactly as
            // typed and untrimmed. For example, searching "mycustom" with no hits returns
            // ["mycustom"].
            if (matches.Count == 0 && !string.IsNullOrWhiteSpace(search) && !seen.Contains(search))
            {
                // Кастомный код: не найден по совпадению — но искомый код использовать можно.
                matches.Add(search);
            }

            if (matches.Count == 0) return (Array.Empty<string>(), Array.Empty<string>());

            var values = matches.ToArray();
            var names = matches.Select(c => Pretty.TargetCode(c) ?? c).ToArray();
            return (values, names);
        }

        /// <summary>Валидирует входной пакет на наличие критических ошибок.</summary>
        public static List<string> ValidatePacket(Packet packet)
        {
            // Every problem is collected rather than stopping at the first. The only exception is
            // a null packet, which returns at once.
            var errors = new List<string>();
            if (packet == null) { errors.Add("Packet is null"); return errors; }
            if (packet.AllowedKinds == null || packet.AllowedKinds.Count == 0)
                errors.Add("AllowedKinds is null or empty");
            if (packet.RewardSlotCount < 0)
                errors.Add($"RewardSlotCount is negative: {packet.RewardSlotCount}");
            if (packet.GatherTargets == null) errors.Add("GatherTargets is null");
            if (packet.BlockTargets == null) errors.Add("BlockTargets is null");
            if (packet.KillTargets == null) errors.Add("KillTargets is null");
            if (packet.PlayerNames == null) errors.Add("PlayerNames is null");
            if (packet.ExpireDaysMin < 0)
                errors.Add($"ExpireDaysMin is negative: {packet.ExpireDaysMin}");
            // An inverted expiry range is reported even when both bounds are otherwise valid.
            if (packet.ExpireDaysMax < packet.ExpireDaysMin)
                errors.Add($"ExpireDaysMax ({packet.ExpireDaysMax}) < ExpireDaysMin ({packet.ExpireDaysMin})");
            if (string.IsNullOrWhiteSpace(packet.InventoryId))
                errors.Add("InventoryId is null or empty");

            return errors;
        }

        /// <summary>
        /// Подготавливает все данные для ComposeDialog в одном месте.
        /// Инкапсулирует bounds computation, kind validation, и target fetching.
        ///
        /// ВАЖНО: targetValues/targetNames возвращаются <b>без</b> учета строки поиска.
        /// </summary>
        public static ComposeDataResult PrepareComposeData(Packet packet)
        {
            // Any validation error aborts composition with an InvalidOperationException listing
            // all the messages joined by "; ".
            var errors = ValidatePacket(packet);
            if (errors.Count > 0)
                throw new InvalidOperationException("Invalid packet: " + string.Join("; ", errors));

            int rewardSlots = GetSafeRewardSlotCount(packet);
            var (cols, rows) = ComputeSlotGrid(rewardSlots);
            // The literals 56 and 8 must match slotSize and slotSpacing below, or the bounds would
            // drift from the reported grid size.
            var (gridW, gridH) = ComputeGridSize(rewardSlots, 56, 8);
            double gridX = ComputeGridX(rewardSlots, 56, 8);
            string selectedKind = GetSelectedKind(packet);

            // Targets are deliberately unfiltered here; search results come later from
            // GetFilteredTargetsWithSearch.
            var (targetValues, targetNames) = GetFilteredTargetsWithoutSearch(packet, selectedKind);

            // computing slot bounds for all reward slots
            var slotBounds = new (double x, double y, double w, double h)[rewardSlots];
            double slotSize = 56, slotSpacing = 8;
            // With a y origin of 0, slot y values are relative to the grid's top, while x values
            // are absolute within the dialog.
            double slotY = 0;
            for (int i = 0; i < rewardSlots; i++)
            {
                var (col, row) = GetSlotPosition(i, rewardSlots);
                // For slot 5 of 6: x = 86 + 1·64 = 150 and y = 0 + 1·64 = 64, each slot being
                // 56×56.
                slotBounds[i] = (gridX + col * (slotSize + slotSpacing), slotY + row * (slotSize + slotSpacing), slotSize, slotSize);
            }

            return new ComposeDataResult
            {
                RewardSlots = rewardSlots,
                SlotCols = cols,
                SlotRows = rows,
                GridWidth = gridW,
                GridHeight = gridH,
                GridX = gridX,
                SelectedKind = selectedKind,
                TargetValues = targetValues,
                TargetNames = targetNames,
                SlotBounds = slotBounds,
                CanPost = GetCanPost(packet),
                ExpireDaysDefault = GetExpireDaysDefault(packet)
            };
        }
    }
}
