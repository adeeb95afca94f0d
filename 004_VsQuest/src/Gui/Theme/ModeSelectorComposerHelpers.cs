using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

using VsQuest;

namespace VsQuest.Gui.Theme
{
    /// <summary>Extension methods que añaden el selector de modo al composer.</summary>
    public static class ModeSelectorComposerHelpers
    {
        /// <summary>
        /// Añade un <see cref="GuiElementModeSelector"/> interactivo al composer
        /// dado. <paramref name="key"/> es la clave bajo la que lo recuperas con
        /// <c>composer.GetInteractiveElement(key, out var el)</c>.
        /// </summary>
        public static GuiComposer AddModeSelector(
            this GuiComposer composer,
            List<ModeOption> options,
            int initialIndex,
            Action<string>? onSelect,
            ElementBounds bounds,
            string? key = null)
        {
            // Elements can only be added before Compose; once the composer is composed the call is
            // skipped and the same composer is returned, so chained calls still work.
            if (!composer.Composed)
            {
                composer.AddInteractiveElement(
                    new GuiElementModeSelector(composer.Api, bounds, options, initialIndex, onSelect),
                    key);
            }
            // Returning the composer keeps the fluent chain going whether or not an element was
            // added.
            return composer;
        }
    }
}
