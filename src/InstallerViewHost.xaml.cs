using Microsoft.Toolkit.Wpf.UI.XamlHost;
using Windows.UI.Xaml.Hosting;

namespace ArcInstaller
{
    /// <summary>
    /// A host in Win32 for <see cref="InstallerView"/>
    /// </summary>
    public class InstallerViewHost : WindowsXamlHost<InstallerView>
    {
        /// <summary>
        /// The parameterless constructor lets the XAML markup create this host by name.
        /// </summary>
        public InstallerViewHost() { }
    }
}
