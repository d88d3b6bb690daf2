using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ArcInstaller
{
    /// <summary>
    /// Asks, when the window is closed during the install, whether to stop it.
    /// </summary>
    internal class RequestCancelDialog
    {
        /// <summary>
        /// The primary button keeps installing, and the secondary one cancels the install.
        /// </summary>
        internal static ContentDialog Create(XamlRoot root)
        {
            var dialog = ContentDialogs.Create(root, ContentDialogs.Buttons.Primary | ContentDialogs.Buttons.Secondary);
            dialog.Title = new TextBlock() { Text = "Cancel the install?" };
            dialog.Content = new TextBlock()
            {
                Text = "Arc is not installed yet. If you close the installer now, the install stops.",
                TextWrapping = TextWrapping.Wrap,
            };
            dialog.PrimaryButtonText = "Keep Installing";
            dialog.SecondaryButtonText = "Cancel Install";
            return dialog;
        }
    }
}
