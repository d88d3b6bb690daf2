using SourceChord.FluentWPF;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Interop;

namespace ArcInstaller
{
    /// <summary>
    /// The style template for the WPF window
    /// </summary>
    public partial class MainWindow : AcrylicWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Icon = LogoHelper.IconForChannel(InstallerData.channel).ToImageSource();
            Closing += MainWindow_Closing;
            InstallerHost.Child.Loaded += Child_Loaded;

            // The window handle, and with it the hosted content, is made without showing the
            // window: Child_Loaded shows it.
            new WindowInteropHelper(this).EnsureHandle();
        }

        /// <summary>
        /// A part that the template lacks is skipped.
        /// </summary>
        private void UpdateTemplateChild<T>(string name, Action<T> update) where T : FrameworkElement
        {
            if (GetTemplateChild(name) is T child)
            {
                update(child);
            }
        }

        /// <summary>
        /// This is shorthand for template parts that only need FrameworkElement members.
        /// </summary>
        private void UpdateTemplateChild(string name, Action<FrameworkElement> update) =>
            UpdateTemplateChild<FrameworkElement>(name, update);

        /// <summary>
        /// Called after the template is bound, so we can customize the design of the WPF window
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var chrome = WindowChrome.GetWindowChrome(this);
            // The caption height is 32 to match the heights of the close and minimize buttons set
            // below.
            chrome.CaptionHeight = 32;

            UpdateTemplateChild("btnCloseButton", child => child.Height = 32);
            UpdateTemplateChild("btnMinimizeButton", child => child.Height = 32);
            // Maximize is hidden, so only the close and minimize buttons remain.
            UpdateTemplateChild("btnMaximizeButton", child => child.Visibility = Visibility.Collapsed);

            UpdateTemplateChild<Grid>("captionGrid", child => child.Background = new SolidColorBrush(Colors.LightGray));
        }

        /// <summary>
        /// Show the application only when the content is loaded to avoid a 'flash' appearance
        /// </summary>
        private void Child_Loaded(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            Show();
        }

        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancel must be set before the await, because the handler returns at the await. The
            // window closes only through Shutdown, and only when the installer view agrees to
            // cancel.
            e.Cancel = true;

            if (await InstallerHost.Child.RequestCancelInstall())
            {
                Application.Current.Shutdown();
            }
        }
    }
}
