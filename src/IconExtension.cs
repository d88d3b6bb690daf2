using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ArcInstaller
{
    internal static class IconExtension
    {
        /// <summary>
        /// Converts a GDI icon into an image source usable by WPF
        /// </summary>
        public static ImageSource ToImageSource(this Icon icon)
        {
            // Int32Rect.Empty takes the whole icon at default size, so the icon's handle must
            // still be valid here.
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
