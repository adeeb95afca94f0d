/*
 * Finds every concrete IModule type in this assembly by reflection, creates each one with its
 * parameterless constructor, and initializes it with the shared Harmony instance. Only modules
 * whose construction and Initialize both succeed are kept. UnloadAll disposes those kept modules
 * in load order and then empties the list.
 */
using zenvonix.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;

namespace zenvonix.Core
{
    public class ModuleLoader
    {
        private readonly List<IModule> loadedModules = new List<IModule>();

        public void LoadAll(Harmony harmony, ICoreAPI api)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The query is deferred, so the type filter runs once for Count and again for the
            // foreach.
            var moduleTypes = assembly.GetTypes()
                .Where(t => typeof(IModule).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

            api.Logger.Notification($"[ModuleLoader] Found {moduleTypes.Count()} module(s)");

            foreach (var type in moduleTypes)
            {
                try
                {
                    // A type without a parameterless constructor, or one whose Initialize throws,
                    // is logged and never added. Such a module is therefore never disposed.
                    var module = (IModule)Activator.CreateInstance(type);
                    module.Initialize(harmony, api);
                    loadedModules.Add(module);
                    api.Logger.Notification($"[ModuleLoader] Loaded module: {module.Name}");
                }
                catch (Exception e)
                {
                    api.Logger.Error($"[ModuleLoader] Failed to load module {type.Name}: {e.Message}");
                    api.Logger.Error($"[ModuleLoader] Stack: {e.StackTrace}");
                }
            }
        }

        public void UnloadAll(Harmony harmony)
        {
            foreach (var module in loadedModules)
            {
                try { module.Dispose(harmony); }
                catch { /* ignore cleanup errors */ }
            }
            // Clearing stops a second UnloadAll from disposing the same instances again.
            loadedModules.Clear();
        }
    }
}
