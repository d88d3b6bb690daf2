// Stand-in for SourceChord.FluentWPF.AcrylicWindow (the FluentWPF package is not served): a plain
// window without the acrylic backdrop, carrying the WindowChrome that MainWindow adjusts.
using System.Windows;
using System.Windows.Shell;

namespace SourceChord.FluentWPF
{
    public class AcrylicWindow : Window
    {
        public AcrylicWindow()
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome());
        }
    }
}
