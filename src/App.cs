using System.Windows;

namespace ArcInstaller
{
    /// <summary>
    /// The WPF application of the UI install, run by Program. The main window shows itself once its
    /// content has loaded.
    /// </summary>
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new ArcInstaller.MainWindow();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LaunchDarklyClient.Shutdown();
            base.OnExit(e);
        }
    }
}
