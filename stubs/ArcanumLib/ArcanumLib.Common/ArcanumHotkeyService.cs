// Stand-in of the maker's library type ArcanumLib.Common.ArcanumHotkeyService: registers a mod's hotkeys from key strings like 'L' or 'shift+[' and calls the given action on press.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Common
{
    public class ArcanumHotkeyService
    {
        const string CacheKey = "arcanumlib-hotkeys";
        readonly ICoreClientAPI capi;
        readonly HashSet<string> codes = new HashSet<string>();
        ArcanumHotkeyService(ICoreClientAPI capi) { this.capi = capi; }

        public static ArcanumHotkeyService For(ICoreClientAPI capi)
        {
            if (Get(capi) is { } s) return s;
            s = new ArcanumHotkeyService(capi);
            capi.ObjectCache[CacheKey] = s;
            return s;
        }
        public static ArcanumHotkeyService Get(ICoreClientAPI capi) => capi.ObjectCache.TryGetValue(CacheKey, out var o) ? o as ArcanumHotkeyService : null;

        public IReadOnlyCollection<string> Codes => codes;

        public ArcanumHotkeyService Register(string code, string keys, string description, Action onPress, HotkeyType type = HotkeyType.GUIOrOtherControls)
        {
            var (key, shift, ctrl, alt) = Parse(keys);
            capi.Input.RegisterHotKey(code, description, key, type, alt, ctrl, shift);
            capi.Input.SetHotKeyHandler(code, _ => { onPress(); return true; });
            codes.Add(code);
            return this;
        }

        public void Unregister(string code)
        {
            if (!codes.Remove(code)) return;
            capi.Input.HotKeys.Remove(code);
        }

        /// <summary>"shift+[" gives BracketLeft with shift; letters and digits map to their keys, other names to GlKeys by name.</summary>
        public static (GlKeys key, bool shift, bool ctrl, bool alt) Parse(string keys)
        {
            bool shift = false, ctrl = false, alt = false;
            GlKeys key = GlKeys.Unknown;
            foreach (string raw in keys.Split('+'))
            {
                string part = raw.Trim();
                switch (part.ToLowerInvariant())
                {
                    case "shift": shift = true; continue;
                    case "ctrl": case "control": ctrl = true; continue;
                    case "alt": alt = true; continue;
                    case "[": key = GlKeys.BracketLeft; continue;
                    case "]": key = GlKeys.BracketRight; continue;
                }
                if (part.Length == 1 && char.IsLetter(part[0])) key = GlKeys.A + (char.ToUpperInvariant(part[0]) - 'A');
                else if (part.Length == 1 && char.IsDigit(part[0])) key = GlKeys.Number0 + (part[0] - '0');
                else if (Enum.TryParse(part, true, out GlKeys k)) key = k;
                else throw new ArgumentException("Unknown key '" + part + "' in '" + keys + "'");
            }
            return (key, shift, ctrl, alt);
        }
    }
}
