/*
 * Wires dropped items from a UIKit view to the given callback, and undoes it. If the view's only
 * subview is a UICollectionView, the callback goes on its drop delegate; otherwise a
 * UIDropInteraction is added to the view. UnRegisterDrop makes the same test to choose what to
 * remove.
 */
using LanreviaLogHandler;
using UIKit;

namespace JalveDex.Platforms.MacCatalyst
{
    public static class DragDropHelper
    {
        public static void RegisterDrop(UIView view,
            Func<List<String>, Task> content)
        {
            // A view with zero or several subviews always takes the interaction path.
            if (view.Subviews.Length == 1)
            {
                var collectionView = view.Subviews[0] as UICollectionView;
                if (collectionView is not null)
                {
                    collectionView.DropDelegate = new CollectionViewDropDelegate
                    {
                        Content = content
                    };
                    return;
                }
            }

            try
            {
                UIDropInteraction dropInteraction = new UIDropInteraction(new DropInteractionDelegate
                {
                    Content = content
                });
                view.AddInteraction(dropInteraction);
            }
            catch (Exception ex)
            {
                // On failure the view gets no drop support and the caller is not told.
                LogHandler.LogError(ex);
            }
        }

        public static void UnRegisterDrop(UIView view)
        {
            if (view.Subviews.Length == 1)
            {
                if (view.Subviews[0] is UICollectionView collectionView)
                {
                    collectionView.DropDelegate = null;
                    return;
                }
            }
            // Removes every drop interaction on the view, including ones not added here.
            foreach (var interaction in view.Interactions.OfType<UIDropInteraction>())
            {
                view.RemoveInteraction(interaction);
            }
        }
    }
}
