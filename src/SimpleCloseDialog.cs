using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ArcInstaller
{
    /// <summary>
    /// A dialog with a title, some content and one button that closes it.
    /// </summary>
    internal class SimpleCloseDialog
    {
        internal static ContentDialog Create(XamlRoot root, string title, object content)
        {
            var dialog = ContentDialogs.Create(root, ContentDialogs.Buttons.Primary);
            dialog.Title = new TextBlock() { Text = title };
            dialog.Content = content;
            dialog.PrimaryButtonText = "Close";
            return dialog;
        }
    }
}
