/*
 * Gives a view's offset from an ancestor by adding the X and Y of the view and of each parent up
 * to, but not including, the ancestor.
 */
namespace JalveDex.Utilities
{
    public static class ViewExtensions
    {
        public static Point GetRelativePosition(this VisualElement view, VisualElement to)
        {
            var x = view.X;
            var y = view.Y;
            var parent = view.Parent as VisualElement;

            while (parent != null && parent != to)
            {
                x += parent.X;
                y += parent.Y;
                parent = parent.Parent as VisualElement;
            }

            return new Point(x, y);
        }
    }
}
