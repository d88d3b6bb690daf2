/*
 * Builds the error dialog shown after a failed install. It is a content dialog with the shared
 * style and two buttons, retry and report. On Arm64, a not-found error makes the body a sign-up
 * link; any other error shows a message chosen by its HRESULT. When the body text loads, focus
 * moves forward within the dialog's content.
 */
using Sentry;
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;

namespace ArcInstaller
{
    internal class ReportExceptionDialog
    {
        /// <summary>
        /// Creates a <see cref="ContentDialog"/> instance for a given exception, using <see cref="ContentDialogs"/> to ensure custom <see cref="Style"/>s are applied
        /// </summary>
        internal static ContentDialog Create(XamlRoot root, Exception ex)
        {
            var dialog = ContentDialogs.Create(root, ContentDialogs.Buttons.Primary | ContentDialogs.Buttons.Secondary);

            // Each switch here has only a discard arm, so the title and button texts are the same
            // for every HResult.
            dialog.Title = new TextBlock()
            {
                Text = ex.HResult switch
                {
                    _ => "Error encountered during install",
                }
            };
            dialog.PrimaryButtonText = ex.HResult switch
            {
                _ => "Try Again"
            };
            dialog.SecondaryButtonText = ex.HResult switch
            {
                _ => "Report Problem"
            };

            var textBlock = new TextBlock()
            {
                // Match margins of dialog title
                Margin = new Thickness(10),

                TextWrapping = TextWrapping.Wrap,
            };

            // This check runs before the message table, so on Arm64 a NOT_FOUND error shows the
            // sign-up link rather than the download-trouble message.
            if (ex.IsArm64NotFound())
            {
                textBlock.Inlines.Add(new Run()
                {
                    Text = """We're working hard on Arm64 support. Sign up for updates """
                });

                var hyperlink = new Hyperlink()
                {
                    NavigateUri = new Uri("https://signup.example/Arc-Windows-ARM"),
                };
                hyperlink.Inlines.Add(new Run()
                {
                    Text = "here"
                });

                textBlock.Inlines.Add(hyperlink);
            }
            else
            {
                textBlock.Text = MessageForException(ex);
            }

            dialog.Content = textBlock;

            // Focus is moved only once the text block is loaded, because its XamlRoot supplies the
            // search root.
            textBlock.Loaded += Content_Loaded;

            return dialog;
        }

        private static void Content_Loaded(object sender, RoutedEventArgs e)
        {
            // We should move *focus* to this button always
            Windows.UI.Xaml.Input.FocusManager.TryMoveFocus(Windows.UI.Xaml.Input.FocusNavigationDirection.Next, new Windows.UI.Xaml.Input.FindNextElementOptions()
            {
                SearchRoot = ((TextBlock)sender).XamlRoot.Content
            });
        }

        /// <summary>
        /// The arms use guards because the HResults fields are static readonly rather than
        /// constants, so they cannot be case patterns. Any other code falls back to the exception's
        /// own message.
        /// </summary>
        private static string MessageForException(Exception ex) =>
            ex.HResult switch
            {
                _ when ex.HResult == HResults.NO_INTERNET => "Uh-oh! We can't reach the internet. Can you check your connection and try again?",
                _ when ex.HResult == HResults.NOT_FOUND => """Oops! We’re having trouble downloading Arc. Please try again in a few minutes, we appreciate your patience!""",
                _ when ex.HResult == HResults.NO_SPACE => """Yikes! It looks like you’re out of storage. Can you make some space for Arc?""",

                _ => ex.Message
            };
    }
}
