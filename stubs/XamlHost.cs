// Stand-in for Microsoft.Toolkit.Wpf.UI.XamlHost (not served): WindowsXamlHost<T> hosts a UWP XAML
// element of type T in a WPF window through a DesktopWindowXamlSource, and XamlApplication sets up
// UWP XAML hosting on the UI thread. Only the members that the installer uses.
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Windows.UI.Xaml.Hosting;
using WinRT;

namespace Microsoft.Toolkit.Wpf.UI.XamlHost
{
    public class WindowsXamlHost<T> : HwndHost where T : global::Windows.UI.Xaml.UIElement, new()
    {
        private DesktopWindowXamlSource source;

        public T Child { get; } = new T();

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            source = new DesktopWindowXamlSource();
            var native = source.As<IDesktopWindowXamlSourceNative>();
            native.AttachToWindow(hwndParent.Handle);
            source.Content = Child;
            return new HandleRef(this, native.WindowHandle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => source.Dispose();
    }

    [ComImport]
    [Guid("3cbcf1bf-2f76-4e9c-96ab-e84b37972554")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDesktopWindowXamlSourceNative
    {
        void AttachToWindow(IntPtr parentWnd);

        IntPtr WindowHandle { get; }
    }
}

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    /// <summary>
    /// The UWP XAML application of the process (Windows.UI.Xaml.Application.Current), which hosting
    /// needs from Windows 10 version 1903 on.
    /// </summary>
    public sealed class XamlApplication : global::Windows.UI.Xaml.Application, IDisposable
    {
        private readonly WindowsXamlManager manager = WindowsXamlManager.InitializeForCurrentThread();

        public static bool IsSupported => Environment.OSVersion.Version >= new Version(10, 0, 18362);

        public void Dispose() => manager.Dispose();
    }
}
