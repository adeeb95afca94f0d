// Stand-in of the maker's type ArcanumLib.Logging.ICategorizedLogger: a logger whose lines carry a category path.
using System;

namespace ArcanumLib.Logging
{
    public interface ICategorizedLogger
    {
        void Info(string category, string message);
        void Debug(string category, string message);
        void Warning(string category, string message, Exception ex = null);
        void Error(string category, string message, Exception ex = null);
        void Important(string category, string message, Exception ex = null);
        void Structured(string category, string eventType, params (string Key, string Value)[] fields);
        void FlushAll();
        void ApplyConfig(LogConfig config);
    }
}
