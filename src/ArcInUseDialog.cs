using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ArcInstaller
{
    /// <summary>
    /// Shown when the installed Arc is running, since it cannot be updated while in use.
    /// </summary>
    internal class ArcInUseDialog
    {
        internal static ContentDialog Create(XamlRoot root)
        {
            return SimpleCloseDialog.Create(root, "Arc is running", new TextBlock()
            {
                Text = "Please close Arc, then run the installer again to update it.",
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }
}
