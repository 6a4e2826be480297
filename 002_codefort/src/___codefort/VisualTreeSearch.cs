using System.Windows;
using System.Windows.Media;

namespace ___codefort
{
    /// <summary>
    /// Visual-tree helper shared by the pages.
    /// </summary>
    public static class VisualTreeSearch
    {
        /// <summary>
        /// Walks down the visual tree from element, depth first, and returns the first child of
        /// type T, or null (also for a null element).
        /// </summary>
        public static T FindDescendant<T>(DependencyObject element) where T : DependencyObject
        {
            if (element == null)
                return null;
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int index = 0; index < count; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, index);
                T match = child as T;
                if (match != null)
                    return match;
                match = FindDescendant<T>(child);
                if (match != null)
                    return match;
            }
            return null;
        }
    }
}
