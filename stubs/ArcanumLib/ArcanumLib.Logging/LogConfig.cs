// Stand-in of the maker's type ArcanumLib.Logging.LogConfig: which categories a categorized logger writes.
using System.Collections.Generic;

namespace ArcanumLib.Logging
{
    public class LogConfig
    {
        /// <summary>"normal" writes everything except debug lines; "debug" writes all; "off" writes only errors.</summary>
        public string Mode { get; set; } = "normal";
        public Dictionary<string, bool> Categories { get; set; } = new Dictionary<string, bool>();
    }
}
