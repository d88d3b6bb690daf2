using Microsoft.Toolkit.Wpf.UI.Controls;
using Sentry;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using System.Xml.XPath;
using Windows.Win32;
using Windows.Win32.System.Console;
using Windows.Win32.UI.WindowsAndMessaging;

namespace ArcInstaller
{
    /// <summary>
    /// The original executable only relaunches a temporary copy of itself. The copy runs the UI or
    /// silent install.
    /// </summary>
    public static class Program
    {
        private const string AppRelaunchPrefix = "ArcInstall_";

        /// <summary>
        /// Asks if we're running under "the alternative" current executable
        /// </summary>
        private static bool IsRelaunched => Environment.ProcessPath.Contains(AppRelaunchPrefix);

        /// <summary>
        /// Check if we should do an auto-relaunch
        /// </summary>
        private static bool ShouldCopy =>
                // No point at it for debugger purposes
                !Debugger.IsAttached ||
                // Allows forcing the copy, even when a debugger is attached
                Environment.GetCommandLineArgs().Contains("--copy-to-new-location");


        /// <summary>
        /// Copy this executable to a new location, and launch it from there, and delete the current executable from its directory
        /// 
        /// This is required because our installation model is deleting the old version
        /// </summary>
        public static int CopyAndRelaunchProgram()
        {
            try
            {
                var currentExecutable = Environment.ProcessPath;

                // copy it to a temporary location
                var fileName = Path.GetFileName(currentExecutable);

                var temp = Path.GetTempPath();
                // The folder name carries the prefix, so the copy sees itself as relaunched and
                // does not copy again. The GUID gives each run its own folder.
                var subDirectory = Path.Combine(temp, $"{AppRelaunchPrefix}{Guid.NewGuid()}");
                Directory.CreateDirectory(subDirectory);

                Console.WriteLine("Current executable: " + currentExecutable);
                Console.WriteLine("Temporary directory: " + subDirectory);

                string newExecutable = Path.Combine(subDirectory, fileName);
                File.Copy(currentExecutable, newExecutable, overwrite: true);
                Console.WriteLine("Executable copied successfully. Launching from temporary location...");

                // Launch the new executable with the same arguments
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = newExecutable,
                    WorkingDirectory = subDirectory,
                    UseShellExecute = false,
                    Arguments = GetCommandLineArguments()
                });

                // This waits at most 15 minutes (900,000 ms). If the copy is still running, the
                // temporary folder is left in place and 0 is returned.
                if (process.WaitForExit((int)TimeSpan.FromMinutes(15).TotalMilliseconds))
                {
                    Console.WriteLine("Relaunch process has finished");

                    // Once done, we recursively delete this directory and remove it (long tail)
                    Directory.Delete(subDirectory, recursive: true);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                ReportExceptionToSentry(ex);
                // The exception is rethrown after reporting, so the failure still ends the
                // process.
                throw;
            }

            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReportExceptionToSentry(Exception ex)
        {
            SentryHelpers.InitSentry();
            SentrySdk.CaptureException(ex);
        }

        private static string GetCommandLineArguments()
        {
            string[] args = Environment.GetCommandLineArgs();

            // args[0] is the executable path and is dropped. For example, [exe, --silent,
            // --console] gives "--silent --console".
            if (args.Length > 1)
            {
                return string.Join(" ", args, 1, args.Length - 1);
            }
            else
            {
                return string.Empty;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunInstall()
        {
            // JIT-stress the runtime, in order to trigger https://github.com/dotnet/runtime/issues/103657 early on during execution
            _ = System.Numerics.Vector<int>.Zero;

            // Sentry is initialized before either mode, so errors in both are reported.
            SentryHelpers.InitSentry();

            // With --silent there is no UI, and the failure's HResult becomes the exit code.
            if (!Environment.GetCommandLineArgs().Contains("--silent"))
            {
                // we need to make sure this is disposed BEFORE we uninitialize the apartment, otherwise we crash
                using (XamlApplication xamlApplication = XamlApplication.IsSupported ? new XamlApplication() : null)
                {
                    var app = new App();

                    return app.Run();
                }
            }
            else
            {
                try
                {
                    // Wait() wraps failures in an AggregateException, so the original HResult is
                    // read from InnerException.
                    PerformSilentInstallation().Wait();
                    return 0;
                }
                catch (Exception ex)
                {
                    return ex.InnerException.HResult;
                }
            }
        }

        /// <summary>
        /// WPF and the hosted XAML content need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            // --console attaches to the parent's console, or creates a new one, so the Console
            // output is visible.
            if (Environment.GetCommandLineArgs().Contains("--console"))
            {

                if (!PInvoke.AttachConsole(PInvoke.ATTACH_PARENT_PROCESS))
                {
                    _ = PInvoke.AllocConsole();
                }
            }

            // The original process returns the exit code of the relaunched copy.
            if (!IsRelaunched && ShouldCopy)
            {
                return CopyAndRelaunchProgram();
            }

            var exitCode = RunInstall();
            // Sentry's exit handler writes to its diagnostic log after that log is closed, which
            // aborts the process and loses the exit code; closing Sentry first (it flushes too)
            // avoids it.
            SentrySdk.Close();
            return exitCode;
        }

        private static async Task PerformSilentInstallation()
        {
            // Silent installs always use en-US, which also becomes the default UI culture for new
            // threads.
            CultureInfo.CurrentCulture = new CultureInfo("en-US", false);
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture;

            // Only the exact value "true" enables a fake install.
            bool fakeInstall = Environment.GetEnvironmentVariable("DO_FAKE_ARC_INSTALL") == "true";
            bool desktopShortcut = true; // Always create desktop shortcut for silent installs
            bool launch = false; // For silent installs, never launch instance

            var options = new SilentInstallerOptions(
                PerformFakeInstall: fakeInstall,
                CreateDesktopShortcut: desktopShortcut,
                LaunchInstalledApplication: launch);

            var installer = new SilentInstaller(options);

            await installer.Install();
        }
    }
}
