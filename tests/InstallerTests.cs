/*
 * Runs the installer's pieces against the local release server from InstallTestBase: channel URLs,
 * the minimum-Windows flag, how InstallOperationGroup combines and cancels its operations,
 * resuming from the .arcinstall log in the temp folder, cancelling a manual download, detecting a
 * running app, family names and manifest parsing. Tests that install use a real PackageManager and
 * then look up what got registered. Setting DownloadPackagesManually makes the installer fetch
 * each MSIX into TEMP itself. The base class resets the channel and clears OfflineFlagStore before
 * each test, so flags set here last for one test only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LaunchDarkly.Sdk.Client;
using Windows.Foundation;
using Windows.Management.Deployment;
using Xunit;
using static ArcInstaller.Installer;

namespace ArcInstaller.Tests;

public class InstallerTests : InstallTestBase
{
    private static readonly string LogFile = Path.Combine(Path.GetTempPath(), ".arcinstall");

    /// <summary>
    /// Builds the path a manual download lands at, the TEMP value plus a backslash plus
    /// name.version.msix, all one file name under Temp; for example, Arc gives the file
    /// "temp\Arc.1.0.0.0.msix" in Temp.
    /// </summary>
    private string DownloadPath(string name) => Path.Combine(Temp, "temp") + @"\" + name + ".1.0.0.0.msix";

    /// <summary>
    /// Fetches and parses the .appinstaller that Publish serves, through the URL built for the
    /// current channel.
    /// </summary>
    private static Task<AppInstaller.AppInstaller> Manifest() => AppInstaller.Downloader.DownloadAndDeserialize(BuildAppInstallerUrl());

    [Fact]
    public void AppInstallerUrlFollowsTheChannel()
    {
        // The channel is shared static state, so it goes back to dev even if an assertion fails;
        // otherwise later tests would request the wrong manifest.
        try
        {
            // For prod, the manifest sits at the root of the base URL, with no channel or slug.
            InstallerData.channel = "prod";
            Assert.Equal($"{Server.BaseUrl}/Arc.appinstaller", BuildAppInstallerUrl());
            InstallerData.channel = "beta";
            Assert.Equal($"{Server.BaseUrl}/beta/{InstallerData.slug}/Arc.appinstaller", BuildAppInstallerUrl());
            InstallerData.channel = "pullrequest";
            // The pullrequest channel gets no URL: building it throws.
            Assert.ThrowsAny<Exception>(BuildAppInstallerUrl);
        }
        finally
        {
            InstallerData.channel = "dev";
        }
    }

    [Fact]
    public void MinimumWindowsBuildComesFromTheFlag()
    {
        // With no flag value stored, the minimum is build 18362 and Windows 10 installs are
        // allowed.
        Assert.Equal("10.0.18362.0", MinWindowsVersionString);
        Assert.True(IsWindows10InstallEnabled());

        // A minimum of build 22000 is shown as "11" and turns Windows 10 installs off.
        OfflineFlagStore.Flags[FeatureFlags.Get(FeatureFlags.Keys.MinimumWindowsInstallVersion)] = 22000;
        Assert.Equal("11", MinWindowsVersionString);
        Assert.False(IsWindows10InstallEnabled());
    }

    /// <summary>
    /// A fake deployment operation whose status is fixed at construction and changes only on
    /// Cancel. It never raises Progress or Completed, and its result is null.
    /// </summary>
    private sealed class Operation(AsyncStatus status) : IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>
    {
        public AsyncStatus Status { get; private set; } = status;
        public AsyncOperationProgressHandler<DeploymentResult, DeploymentProgress> Progress { get; set; }
        public AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> Completed { get; set; }
        public void Cancel() => Status = AsyncStatus.Canceled;
        public DeploymentResult GetResults() => null;
    }

    [Fact]
    public void OperationGroupStatusPrecedenceAndCancel()
    {
        static AsyncStatus StatusOf(params AsyncStatus[] statuses)
        {
            var group = new InstallOperationGroup();
            foreach (var status in statuses) group.AddOperation(new Operation(status));
            return group.Status;
        }

        // The precedence checked here: an empty group counts as Completed, any Error wins, then
        // Started, then Canceled beats Completed.
        Assert.Equal(AsyncStatus.Completed, StatusOf());
        Assert.Equal(AsyncStatus.Error, StatusOf(AsyncStatus.Canceled, AsyncStatus.Started, AsyncStatus.Error));
        Assert.Equal(AsyncStatus.Started, StatusOf(AsyncStatus.Completed, AsyncStatus.Canceled, AsyncStatus.Started));
        Assert.Equal(AsyncStatus.Canceled, StatusOf(AsyncStatus.Completed, AsyncStatus.Canceled));

        // Cancel reaches operations already in the group and ones added afterwards, and it also
        // trips the group's token.
        var cancelGroup = new InstallOperationGroup();
        var before = new Operation(AsyncStatus.Started);
        var after = new Operation(AsyncStatus.Started);
        cancelGroup.AddOperation(before);
        cancelGroup.Cancel();
        cancelGroup.AddOperation(after);
        Assert.Equal(AsyncStatus.Canceled, before.Status);
        Assert.Equal(AsyncStatus.Canceled, after.Status);
        Assert.True(cancelGroup.CancellationToken.IsCancellationRequested);
    }

    [Fact]
    public async Task InterruptedInstallResumesFromTheLoggedPercent()
    {
        Publish(("Arc", Msix("Arc")));
        // A bare number in the log marks an earlier run that stopped at that percent.
        File.WriteAllText(LogFile, "42");
        var reports = new List<(InstallStatus Status, string Log)>();

        // Each report is stored with the log's content at that moment, or null once the file is
        // gone.
        Assert.True(await InstallArc(await Manifest(), status => reports.Add((status, File.Exists(LogFile) ? File.ReadAllText(LogFile) : null))));

        Assert.Equal(ProgressState.PreviouslyTerminated, reports[0].Status.State);
        Assert.Equal(42, reports[0].Status.Percent);
        // The legacy path logs each percent before reporting it, for the next run to pick up.
        Assert.All(reports.Skip(1), report => Assert.Equal($"{report.Status.Percent}", report.Log));
        // A finished install removes the log.
        Assert.False(File.Exists(LogFile));
    }

    [Fact]
    public async Task ManualDownloadsReuseOnlyLoggedFiles()
    {
        OfflineFlagStore.Flags[FeatureFlags.Get(FeatureFlags.Keys.DownloadPackagesManually)] = true;
        Publish(("Arc", Msix("Arc")), ("Runtime", Msix("Runtime")));
        // Both files already sit where downloads land, but only Arc's path is logged; the Runtime
        // copy is a different, 10-byte-payload package.
        File.WriteAllBytes(DownloadPath("Arc"), Msix("Arc"));
        File.WriteAllBytes(DownloadPath("Runtime"), Msix("Runtime", payloadBytes: 10));
        File.WriteAllText(LogFile, DownloadPath("Arc"));
        var reports = new List<InstallStatus>();

        Assert.True(await InstallArc(await Manifest(), reports.Add));

        // The log holds a path, not a percent: the run is reported as interrupted at 0.
        Assert.Equal(ProgressState.PreviouslyTerminated, reports[0].State);
        Assert.Equal(0, reports[0].Percent);
        // The downloaded bytes add up over the packages.
        Assert.Equal(100, reports.Last(report => report.State == ProgressState.Downloading).Percent);
        // The logged Arc file is installed without any request, while Runtime, not logged, is
        // fetched once.
        Assert.Equal(0, RequestsFor("Arc"));
        Assert.Equal(1, RequestsFor("Runtime"));
        Assert.True(IsRegistered("Arc"));
        Assert.True(IsRegistered("Runtime"));
    }

    [Fact]
    public async Task CancelDuringManualDownloadInstallsNothing()
    {
        OfflineFlagStore.Flags[FeatureFlags.Get(FeatureFlags.Keys.DownloadPackagesManually)] = true;
        // A 400,000-byte payload sent in 16 KB chunks with 50 ms pauses takes about 25 chunks, or
        // 1.25 s, leaving time to cancel mid-download.
        Publish(("Arc", Msix("Arc", payloadBytes: 400_000)));
        Server.ChunkDelay = TimeSpan.FromMilliseconds(50);
        Task cancel = null;

        // Only the first Downloading report starts Installer.Cancel on another task; ??= stops
        // later reports from starting it again, and the cancelled install returns false.
        Assert.False(await InstallArc(await Manifest(), status => cancel ??= status.State == ProgressState.Downloading ? Task.Run(Installer.Cancel) : null));
        // Waits for Cancel to finish before checking the results.
        await cancel;

        Assert.False(IsRegistered("Arc"));
        // The partial download is deleted as well.
        Assert.False(File.Exists(DownloadPath("Arc")));
    }

    [Fact]
    public void AppRunningFromItsInstallFolderIsInUse()
    {
        Publish(("Arc", Msix("Arc")));
        Register("Arc");
        // Packages are looked up by family name, which is the name plus the publisher id.
        var arc = Installer.manager.FindPackagesForUser(string.Empty, $"Arc_{AppInstaller.Package.PublisherId(Publisher)}").First();
        // A process named Arc whose executable is "{InstalledPath}\Arc.exe" (one file name here),
        // started through a link named Arc.
        File.Copy("/bin/sleep", $"{arc.InstalledPath}\\Arc.exe", overwrite: true);
        File.CreateSymbolicLink(Path.Combine(Temp, "Arc"), $"{arc.InstalledPath}\\Arc.exe");
        // The argument 30 makes sleep run long enough for the check, and finally kills it even if
        // the assertion fails.
        using var process = Process.Start(Path.Combine(Temp, "Arc"), "30");
        try
        {
            Assert.True(IsArcRunning(arc));
        }
        finally
        {
            process.Kill();
        }
    }

    [Fact]
    public void FamilyNameUsesWindowsPublisherId()
    {
        // The expected suffix is the one Windows gives this publisher, so PackageFamilyName must
        // derive the publisher id exactly as Windows does.
        var terminal = new AppInstaller.Package
        {
            Name = "Microsoft.WindowsTerminal",
            Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US",
        };
        Assert.Equal("Microsoft.WindowsTerminal_8wekyb3d8bbwe", terminal.PackageFamilyName());
    }

    [Fact]
    public async Task ManifestListsMainPackageAndDependencies()
    {
        Publish(("Arc", Msix("Arc")), ("Runtime", Msix("Runtime")), ("Framework", Msix("Framework")));

        var manifest = await Manifest();

        Assert.Equal("Arc", manifest.MainPackage.Name);
        Assert.Equal(Publisher, manifest.MainPackage.Publisher);
        Assert.Equal("1.0.0.0", manifest.MainPackage.Version);
        Assert.Equal(new Uri($"{Server.BaseUrl}/packages/Arc.msix"), manifest.MainPackage.Uri);
        // Dependencies keep the order in which Publish wrote them.
        Assert.Equal(["Runtime", "Framework"], manifest.Dependencies.Select(p => p.Name));

        // The server answers 404 for an unpublished path, which surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => AppInstaller.Downloader.DownloadAndDeserialize($"{Server.BaseUrl}/missing.appinstaller"));
    }
}
