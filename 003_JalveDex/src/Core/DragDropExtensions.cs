/*
 * Extension methods that convert a MAUI element to its native view through the given context and
 * pass that view to DragDropHelper, which registers or removes a drop handler.
 */
using JalveDex.Platforms.MacCatalyst;
using Microsoft.Maui.Platform;

namespace JalveDex.Core;

public static class DragDropExtensions
{
    public static void RegisterDrop(this IElement element, IMauiContext mauiContext, Func<List<string>, Task> content)
    {
        // A null context throws before any conversion is attempted.
        ArgumentNullException.ThrowIfNull(mauiContext, nameof(mauiContext));

        var view = element.ToPlatform(mauiContext);

        DragDropHelper.RegisterDrop(view, content);
    }

    public static void UnRegisterDrop(this IElement element, IMauiContext mauiContext)
    {
        ArgumentNullException.ThrowIfNull(mauiContext, nameof(mauiContext));

        var view = element.ToPlatform(mauiContext);

        DragDropHelper.UnRegisterDrop(view);
    }
}
