using Sentry;
using System;
using System.Linq;
using System.Threading.Tasks;
using static ArcInstaller.Installer;

namespace ArcInstaller;

/// <summary>
/// The install without UI: the flow of InstallerView, with progress written to the console and
/// every failure thrown as an exception whose HResult becomes the exit code.
/// </summary>
internal class SilentInstaller
{
    private readonly SilentInstallerOptions options;

    internal SilentInstaller(SilentInstallerOptions options)
    {
        this.options = options;
    }

    /// <summary>
    /// The OS and in-use checks run before anything is downloaded. Any failure is reported to
    /// Sentry and rethrown unchanged, so its HResult reaches the exit code. The flag client is shut
    /// down on every path.
    /// </summary>
    internal async Task Install()
    {
        try
        {
            if (!DeviceHelpers.IsCurrentOSAtLeastWindows10Build(Installer.MinWindowsBuildNumber))
            {
                throw HResultException.UnsupportedOperatingSystem;
            }

            var arcPackage = Installer.GetArcPackage();
            if (arcPackage is not null && Installer.IsArcRunning(arcPackage))
            {
                throw HResultException.ApplicationInUse;
            }

            // A fake install downloads nothing but still runs FinishInstall, which then acts on
            // whatever Arc package is already registered, if any.
            await (options.PerformFakeInstall ? DoFakeInstall() : DoInstall());
            Console.WriteLine("Install complete");
            await FinishInstall();
        }
        catch (Exception ex)
        {
            // false, true tag the event ProblemReported=False and IsSilentInstall=True, as
            // SentryTests checks.
            await SentryHelpers.CaptureInstallerError(ex, false, true);
            throw;
        }
        finally
        {
            LaunchDarklyClient.Shutdown();
        }
    }

    private static void WriteProgress(InstallStatus status) => Console.WriteLine($"{status.State}: {status.Percent:0}%");

    private static async Task DoFakeInstall()
    {
        // Ten steps of 10% one second apart, as in the UI's fake install.
        for (uint i = 10; i <= 100; i += 10)
        {
            await Task.Delay(1000);
            WriteProgress(new InstallStatus { Percent = i, State = i > DownloadThreshold ? ProgressState.Installing : ProgressState.Downloading });
        }
    }

    private static async Task DoInstall()
    {
        var appInstaller = await AppInstaller.Downloader.DownloadAndDeserialize(Installer.BuildAppInstallerUrl());
        if (!await Installer.InstallArc(appInstaller, WriteProgress))
        {
            throw HResultException.UnableToRegisterPackage;
        }
    }

    private async Task FinishInstall()
    {
        var package = Installer.GetArcPackage();
        // A missing package after a successful install is only a warning: the shortcut and launch
        // are skipped and the install still succeeds.
        if (package is null)
        {
            SentrySdk.CaptureMessage("Arc installed but couldn't find package", SentryLevel.Warning);
            return;
        }

        if (options.CreateDesktopShortcut)
        {
            DesktopShortcut.Create(package);
        }

        // Only the first app list entry is launched. A failed launch leaves a breadcrumb and does
        // not fail the install.
        if (options.LaunchInstalledApplication && package.GetAppListEntries().FirstOrDefault() is { } entry && !await entry.LaunchAsync())
        {
            SentrySdk.AddBreadcrumb("Arc did not launch");
        }
    }
}
