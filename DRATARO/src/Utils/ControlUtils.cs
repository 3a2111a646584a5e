/*
 * Finds elements of the app's own windows and resources: a named child in the visual tree, and a
 * bitmap from a pack URI.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DRATARO.Utils
{
    public static class ControlUtils
    {
        // The first element of type T with that name below parent, depth first; null if none.
        public static T GetChildObject<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && element.Name == name) return element;
                T found = GetChildObject<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    public static class BitMapTool
    {
        // A resource built into the app, such as Resources/tier1.png.
        public static System.Drawing.Bitmap UriToBitmap(Uri uri)
        {
            using (var stream = Application.GetResourceStream(uri).Stream)
            using (var image = new System.Drawing.Bitmap(stream))
            {
                return new System.Drawing.Bitmap(image);
            }
        }
    }
}
