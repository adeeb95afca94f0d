using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Static façade сверху над <see cref="QuestLogger"/>. Безопасный форматтер: не падает на
    /// кавычках / JSON / {placeholders} в пользовательских строках — заменяется на полноразмерный
    /// фасад поверх ``string.Format``.
    /// </summary>
    public static class QuestLog
    {
        /// <summary>Log category names used by the callers that name them through constants.</summary>
        public static class Category
        {
            public const string EncounterCombat = "encounter/combat";
        }

        /// <summary>
        /// Calls with no extra arguments bind to this overload, so braces in the message are never
        /// parsed.
        /// </summary>
        public static void Important(string category, string message)
        {
            // When no logger instance exists, the message is discarded.
            var logger = QuestLogger.Instance;
            logger?.Important(category, message, null);
        }

        public static void Important(string category, string message, params object[] args)
        {
            var (msg, ex) = SafeFormat(message, args);
            QuestLogger.Instance?.Important(category, msg, ex);
        }

        public static void Error(string category, string message)
        {
            var logger = QuestLogger.Instance;
            logger?.Error(category, message, null);
        }

        public static void Error(string category, string message, params object[] args)
        {
            var (msg, ex) = SafeFormat(message, args);
            QuestLogger.Instance?.Error(category, msg, ex);
        }

        public static void Warning(string category, string message)
        {
            var logger = QuestLogger.Instance;
            logger?.Warning(category, message, null);
        }

        public static void Warning(string category, string message, params object[] args)
        {
            var (msg, ex) = SafeFormat(message, args);
            QuestLogger.Instance?.Warning(category, msg, ex);
        }

        /// <summary>
        /// Замена пустых ``catch {}``: ПОЙМАЛИ, ЗАПИСАЛИ в лог с категорией и контекстом,
        /// и больше НЕ падаем. Если api-лиер свой (<paramref name="api"/> передан),
        /// пишем туда вместо дефолтного QuestLog.
        /// </summary>
        public static void Swallow(Exception ex, string category, string context, ICoreAPI? api = null)
        {
            // The context is joined into the format string, so "{0}" always refers to ex. On the
            // QuestLog path that index counts as used, so the exception text goes into the message
            // and no exception is passed on separately. A brace in the context makes string.Format
            // fail, and the " | args: " fallback applies.
            string fmt = context + " Swallowed exception: {0}";
            if (api != null) api.Logger.Warning(fmt, ex);
            else Warning(category, fmt, ex);
        }

        public static void Info(string category, string message)
        {
            QuestLogger.Instance?.Info(category, message);
        }

        public static void Info(string category, string message, params object[] args)
        {
            // Info and Debug use only the text, so an exception found among args is dropped.
            string msg = SafeFormat(message, args).Message;
            QuestLogger.Instance?.Info(category, msg);
        }

        public static void Debug(string category, string message)
        {
            QuestLogger.Instance?.Debug(category, message);
        }

        public static void Debug(string category, string message, params object[] args)
        {
            string msg = SafeFormat(message, args).Message;
            QuestLogger.Instance?.Debug(category, msg);
        }

        public static void Structured(string category, string eventType, params (string key, string value)[] fields)
        {
            QuestLogger.Instance?.Structured(category, eventType, fields);
        }

        /// <summary>
        /// Безопасное string.Format с фолбэком на конкатенацию.
        /// Алгоритм:
        ///   1) Если в сообщении нет "{" — возвращаем как есть и ищем первое
        ///      попавшееся Exception в args (чтобы выбрать правильный Log* overload).
        ///   2) Парсим placeholder'ы из сообщения: {0}, {1}, ... (число после { до } или :).
        ///   3) Пытаемся string.Format — если FormatException, заменяем на сообщение + плейн args.
        /// </summary>
        static readonly Regex PlaceholderRegex = new(@"\{(\d+)(?:[^}]*)\}", RegexOptions.Compiled);

        static (string Message, Exception? ex) SafeFormat(string message, object[]? args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrEmpty(message)) return (message, null);
            // With no placeholders the text is kept as is, but the first exception among args is
            // still passed on.
            if (!message.Contains('{')) return (message, ExtractFirstException(args));

            var usedIndices = new HashSet<int>();
            foreach (Match m in PlaceholderRegex.Matches(message))
            {
                // A digit run too long for int fails TryParse, and that placeholder is not
                // counted.
                if (int.TryParse(m.Groups[1].Value, out int idx)) usedIndices.Add(idx);
            }

            // Извлекаем первый Exception из неиспользуемых placeholder'ами аргументов —
            // остальные path-аргументы вшиваем в строку "extra: ..." чтобы ничего не потерялось.
            Exception? foundEx = null;
            var extraArgs = new List<object?>();
            for (int i = 0; i < args.Length; i++)
            {
                if (usedIndices.Contains(i)) continue;
                // Only the first exception that no placeholder uses is passed on separately. Later
                // exceptions and other unused args become "extra" text.
                if (foundEx == null && args[i] is Exception e) foundEx = e;
                else extraArgs.Add(args[i]);
            }

            string formatted;
            try
            {
                // A placeholder index past the end of args also throws FormatException. Example:
                // "a {1}" with args ["x"] gives "a {1} | args: x".
                formatted = string.Format(message, args);
            }
            catch (FormatException)
            {
                var sb = string.Join(", ", args.Select(a => a?.ToString() ?? "null"));
                formatted = message + " | args: " + sb;
            }

            if (foundEx != null)
            {
                // Unused args are appended only when an exception was found. Otherwise they do not
                // appear in the output.
                if (extraArgs.Count > 0)
                    formatted += " | extra: " + string.Join(", ", extraArgs);
                return (formatted, foundEx);
            }

            return (formatted, null);
        }

        static Exception? ExtractFirstException(object[] args)
        {
            foreach (var a in args)
                if (a is Exception e) return e;
            return null;
        }
    }
}
