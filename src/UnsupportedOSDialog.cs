using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ArcInstaller
{
    /// <summary>
    /// Says which Windows the install needs, when this one is older.
    /// </summary>
    internal class UnsupportedOSDialog
    {
        internal static ContentDialog Create(XamlRoot root)
        {
            // With Windows 10 installs off, MinWindowsVersionString is "11", so the text reads
            // "Arc needs Windows 11."
            var required = Installer.IsWindows10InstallEnabled()
                ? $"Windows {Installer.MinWindowsVersionString} or later, or Windows 11"
                : $"Windows {Installer.MinWindowsVersionString}";

            return SimpleCloseDialog.Create(root, "This version of Windows isn't supported", new TextBlock()
            {
                Text = $"Arc needs {required}. Please update Windows and run the installer again.",
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }
}
