// Stand-in of the maker's library type ArcanumLib.Gui.Icons.CustomIconRegistry: vector icon renderers by code
// (case-insensitive). Classes marked [IconKey] in the loaded assemblies are found by reflection and registered under
// each of their keys (an explicit Register wins over them); TryDraw draws the icon centred at (cx, cy) in a square of
// the given size, in the given colour (the default colour means the context's current one).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace ArcanumLib.Gui.Icons
{
    public static class CustomIconRegistry
    {
        private static readonly Dictionary<string, ICustomIconRenderer> renderers = new Dictionary<string, ICustomIconRenderer>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        private static volatile bool pending = true;

        static CustomIconRegistry()
        {
            AppDomain.CurrentDomain.AssemblyLoad += (s, e) => pending = true;
        }

        public static void Register(string code, ICustomIconRenderer renderer)
        {
            if (string.IsNullOrWhiteSpace(code) || renderer == null) return;
            lock (renderers) renderers[code] = renderer;
        }

        public static bool TryGet(string code, out ICustomIconRenderer renderer)
        {
            renderer = null;
            if (string.IsNullOrWhiteSpace(code)) return false;
            ScanLoadedAssemblies();
            lock (renderers) return renderers.TryGetValue(code, out renderer);
        }

        public static bool TryDraw(string code, Context ctx, double cx, double cy, double size, RGBA color)
        {
            if (ctx == null || !TryGet(code, out var renderer)) return false;
            if (color.R == 0 && color.G == 0 && color.B == 0 && color.A == 0) color = VectorIconBase.CurrentColor(ctx);
            ctx.Save();
            color.Apply(ctx);
            if (renderer is VectorIconBase vector) vector.DrawColored(ctx, cx, cy, size, color);
            else renderer.Draw(ctx, cx, cy, size / 2);
            ctx.Restore();
            return true;
        }

        /// <summary>Registers the [IconKey] classes of the assemblies loaded since the last scan that reference this library.</summary>
        private static void ScanLoadedAssemblies()
        {
            if (!pending) return;
            lock (scanned)
            {
                if (!pending) return;
                pending = false;
                var own = typeof(CustomIconRegistry).Assembly;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.IsDynamic || !scanned.Add(asm)) continue;
                    if (asm != own && !asm.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name)) continue;
                    RegisterIconClasses(asm);
                }
            }
        }

        private static void RegisterIconClasses(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                var attr = type.GetCustomAttribute<IconKeyAttribute>();
                if (attr == null || type.IsAbstract || !typeof(ICustomIconRenderer).IsAssignableFrom(type)) continue;
                ICustomIconRenderer icon;
                try { icon = (ICustomIconRenderer)Activator.CreateInstance(type, nonPublic: true); }
                catch (Exception) { continue; }
                lock (renderers)
                {
                    foreach (var key in attr.Keys)
                        if (!string.IsNullOrWhiteSpace(key)) renderers.TryAdd(key, icon);
                }
            }
        }
    }
}
