/*
 * WPF helpers: a depth-first search for the first ScrollViewer below an element, and conversion of
 * image bytes to a BitmapImage.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LantaDor
{
    public static class UIHelper
    {
        /// <summary>
        /// Walks the children in order, going into each one before the next, and stops at the first
        /// match. The element itself is not tested, and null is returned when nothing matches.
        /// </summary>
        public static ScrollViewer GetScrollViewer(UIElement element)
        {
            if (element == null) return null;

            ScrollViewer result = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element) && result == null; i++)
            {
                if (VisualTreeHelper.GetChild(element, i) is ScrollViewer)
                {
                    result = (VisualTreeHelper.GetChild(element, i) as ScrollViewer);
                }
                else
                {
                    result = GetScrollViewer(VisualTreeHelper.GetChild(element, i) as UIElement);
                }
            }
            return result;
        }

        public static BitmapImage ToImage(byte[] array)
        {
            using (var ms = new System.IO.MemoryStream(array))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                return image;
            }
        }
    }
}
