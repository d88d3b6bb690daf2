/*
 * Builds rounded, consistently styled ContentDialogs and shows them one at a time. Create attaches
 * Opened and Closed handlers that keep the shared static openDialog pointing at whichever dialog
 * is on screen. ShowAsync and CloseOpenDialog read that field to hide the current dialog, either
 * before another is shown or on demand. Dialogs should go through Create before ShowAsync, because
 * only then do the handlers keep openDialog current.
 */
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace ArcInstaller
{
    internal class ContentDialogs
    {
        /// <summary>
        /// Shared by every dialog: it is set on open, cleared on close, and null when nothing is
        /// showing.
        /// </summary>
        static ContentDialog openDialog;

        internal static Style PrimaryContentDialogButtonStyle()
        {
            // Inherits AccentButtonStyle from the application resources and only overrides the
            // corner radius, setting it to 4.
            Style buttonStyle = new()
            {
                BasedOn = (Style)Application.Current.Resources["AccentButtonStyle"],
                TargetType = typeof(Button)
            };

            buttonStyle.Setters.Add(
            new Setter(
                Control.CornerRadiusProperty,
                ButtonCornerRadius)
            );

            return buttonStyle;
        }

        internal static Style SecondaryContentDialogButtonStyle()
        {
            // Has no BasedOn, so it starts from the default button style and adds the 4-pixel
            // corners and a light gray background.
            Style secondaryButtonStyle = new()
            {
                TargetType = typeof(Button)
            };

            secondaryButtonStyle.Setters.Add(
            new Setter(
                Control.CornerRadiusProperty,
                ButtonCornerRadius)
            );

            secondaryButtonStyle.Setters.Add(
            new Setter(
                Control.BackgroundProperty,
                SecondaryColor)
            );

            return secondaryButtonStyle;
        }

        /// <summary>
        /// The flags pick which buttons get styles. The default Primary | Secondary (value 3)
        /// styles both, while Buttons.Primary alone leaves the secondary button with the default
        /// style. No button text is set here.
        /// </summary>
        internal static ContentDialog Create(XamlRoot root, Buttons buttons = Buttons.Primary | Buttons.Secondary)
        {
            ContentDialog dialog = new()
            {
                XamlRoot = root,
                CornerRadius = ContentDialogCornerRadius
            };

            if (buttons.HasFlag(Buttons.Primary))
            {
                dialog.IsPrimaryButtonEnabled = true;
                dialog.PrimaryButtonStyle = PrimaryContentDialogButtonStyle();
            }

            if (buttons.HasFlag(Buttons.Secondary))
            {
                dialog.SecondaryButtonStyle = SecondaryContentDialogButtonStyle();
            }

            // Without these handlers openDialog would not follow the dialog, and ShowAsync could
            // not hide it.
            dialog.Opened += Dialog_Opened;
            dialog.Closed += Dialog_Closed;

            return dialog;
        }

        private static void Dialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            openDialog = null;
        }

        private static void Dialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            openDialog = sender;
        }

        internal static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
        {
            // Another dialog is already showing, so it is hidden first. The new one is then shown
            // from a low-priority dispatcher callback, so the show runs after work already queued
            // on that dispatcher.
            if (openDialog is not null)
            {
                openDialog.Hide();

                // Carries the result of the dispatched show back to this caller, and passes any
                // exception from ShowAsync through instead of losing it inside the callback.
                TaskCompletionSource<ContentDialogResult> taskCompletionSource = new();

                await dialog.Dispatcher.RunAsync(CoreDispatcherPriority.Low, async () =>
                {
                    try
                    {
                        taskCompletionSource.SetResult(await dialog.ShowAsync());
                    }
                    catch (System.Exception e)
                    {
                        taskCompletionSource.SetException(e);
                    }
                });

                return await taskCompletionSource.Task;
            }
            else
            {
                // Recorded here as well as in Dialog_Opened, so a second ShowAsync that arrives
                // before Opened fires still sees this dialog.
                openDialog = dialog;

                return await dialog.ShowAsync();
            }
        }

        internal static void CloseOpenDialog()
        {
            openDialog?.Hide();
        }

        private static Windows.UI.Xaml.CornerRadius ButtonCornerRadius = new(4);
        private static Windows.UI.Xaml.CornerRadius ContentDialogCornerRadius = new(10);
        internal static Windows.UI.Color SecondaryColor = Windows.UI.Colors.LightGray;

        /// <summary>
        /// A flags enum, so both buttons can be combined; the values 1 and 2 don't overlap.
        /// </summary>
        [System.Flags]
        internal enum Buttons
        {
            Primary = 1,
            Secondary = 2,
        }
    }
}
