/*
 * Lazily lists every concrete type in the loaded assemblies that derives from GuiDialog,
 * optionally starting with GuiDialog itself; the patch classes use this list to choose their
 * target methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;

namespace zenvonix.Modules.CharacterDialogs;

internal static class DialogTypeDiscovery
{
    internal static IEnumerable<Type> GetGuiDialogDerivedTypes(bool includeBase = false)
    {
        var baseType = typeof(GuiDialog);
        // The base type is yielded here without going through the abstract filter below.
        if (includeBase)
            yield return baseType;

        Assembly[] assemblies;
        try
        {
            assemblies = AppDomain.CurrentDomain.GetAssemblies();
        }
        catch
        {
            yield break;
        }

        foreach (var asm in assemblies)
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // A partial load still gives the types that did load, with null entries for the
                // rest, and the null check below skips those entries.
                types = ex.Types;
            }
            catch
            {
                continue;
            }

            foreach (var type in types)
            {
                if (type == null || type.IsAbstract)
                    continue;

                if (!baseType.IsAssignableFrom(type))
                    continue;

                yield return type;
            }
        }
    }
}
