/*
 * Keeps a process-wide, ordered list of combat quest modules behind a single lock. Registration
 * ignores null and anything already present, so the order reflects first registration. GetFirst
 * and both Find methods return the earliest match in that order, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Systems.Interfaces;

namespace VsQuest.Systems.Combat
{
    public static class CombatModuleRegistry
    {
        public static void Register(ICombatQuestModule module)
        {
            if (module == null) return;
            lock (_lock)
            {
                if (!_modules.Contains(module))
                    _modules.Add(module);
            }
        }

        public static void Unregister(ICombatQuestModule module)
        {
            if (module == null) return;
            lock (_lock)
            {
                _modules.Remove(module);
            }
        }

        public static IReadOnlyList<ICombatQuestModule> GetAll()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can iterate without holding the lock while other
                // threads register or unregister.
                return _modules.ToArray();
            }
        }

        public static ICombatQuestModule GetFirst()
        {
            lock (_lock)
            {
                return _modules.Count > 0 ? _modules[0] : null;
            }
        }

        public static ICombatQuestModule FindByTargetId(string targetId)
        {
            lock (_lock)
            {
                foreach (var m in _modules)
                {
                    // Each module decides whether it owns the id, and that check runs while the
                    // lock is held.
                    if (m.IsModuleTargetId(targetId)) return m;
                }
            }
            return null;
        }

        public static ICombatQuestModule FindById(string moduleId)
        {
            // A blank id matches nothing; otherwise the match ignores case.
            if (string.IsNullOrWhiteSpace(moduleId)) return null;
            lock (_lock)
            {
                foreach (var m in _modules)
                {
                    if (string.Equals(m.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase))
                        return m;
                }
            }
            return null;
        }

        private static readonly List<ICombatQuestModule> _modules = new();
        private static readonly object _lock = new();
    }
}
