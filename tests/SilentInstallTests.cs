/*
 * Runs SilentInstaller end to end against the local release server and a real PackageManager, in
 * three tests: the default download path, manual downloads into TEMP, and failures. Results are
 * checked through registrations, the request count per package, and the progress lines written to
 * the console, which the base class captures.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LaunchDarkly.Sdk.Client;
using Xunit;

namespace ArcInstaller.Tests;

public class SilentInstallTests : InstallTestBase
{
    /// <summary>
    /// Options for a real install that creates a desktop shortcut and does not launch the app.
    /// </summary>
    private static SilentInstaller Silent() => new(new SilentInstallerOptions(
        PerformFakeInstall: false, CreateDesktopShortcut: true, LaunchInstalledApplication: false));

    [Fact]
    public async Task LegacyPathRegistersTheMainPackageAndTheMissingDependency()
    {
        Publish(("Arc", Msix("Arc")), ("Runtime", Msix("Runtime")), ("Framework", Msix("Framework")));
        // Framework is already registered, so only Arc and Runtime need installing; Register
        // itself makes Framework's single request.
        Register("Framework");
        // Progress reached before the installer attaches its handler is not reported.
        Server.ChunkDelay = TimeSpan.FromMilliseconds(10);

        await Silent().Install();

        Assert.True(IsRegistered("Arc"));
        Assert.True(IsRegistered("Runtime"));
        Assert.Equal(1, RequestsFor("Framework"));
        var lines = Console.ToString().Split(Environment.NewLine);
        // At least one download percent above 0 must have been printed.
        Assert.Contains(lines, line => line.StartsWith("Downloading: ") && line != "Downloading: 0%");
        Assert.Contains("Installing: 100%", lines);
    }

    [Fact]
    public async Task ManualDownloadsGoToTempAndInstallFromThere()
    {
        OfflineFlagStore.Flags[FeatureFlags.Get(FeatureFlags.Keys.DownloadPackagesManually)] = true;
        Publish(("Arc", Msix("Arc")), ("Runtime", Msix("Runtime")), ("Framework", Msix("Framework")));
        Register("Framework");
        var downloaded = new System.Collections.Generic.List<string>();
        // The watcher sees names like "temp\Arc.1.0.0.0.msix", since the backslash is part of the
        // file name; the check below keeps only the part after the last backslash.
        using var watcher = new System.IO.FileSystemWatcher(Temp, "*.msix") { EnableRaisingEvents = true };
        watcher.Created += (_, e) => { lock (downloaded) downloaded.Add(e.Name!); };

        await Silent().Install();

        Assert.True(IsRegistered("Arc"));
        Assert.True(IsRegistered("Runtime"));
        Assert.Equal(1, RequestsFor("Arc"));
        Assert.Equal(1, RequestsFor("Runtime"));
        // Framework is not downloaded again: its one request is the one from Register.
        Assert.Equal(1, RequestsFor("Framework"));
        lock (downloaded) Assert.Equal(["Arc.1.0.0.0.msix", "Runtime.1.0.0.0.msix"], downloaded.Select(n => n[(n.LastIndexOf('\\') + 1)..]).Order());
        Assert.StartsWith("Downloading", Console.ToString());
    }

    [Fact]
    public async Task FailuresCarryTheirHResult()
    {
        // Build 17763 is below the default minimum of 18362, so Install throws with HRESULT
        // 0x80BC0002.
        DeviceHelpers.GetCurrentOSVersion = () => new Version(10, 0, 17763, 0);
        var unsupported = await Assert.ThrowsAsync<HResultException>(() => Silent().Install());
        Assert.Equal(unchecked((int)0x80BC0002), unsupported.HResult);

        DeviceHelpers.GetCurrentOSVersion = () => new Version(10, 0, 22631, 0);
        // A package that is not a zip fails deployment. The error carries the App Installer tag
        // and HRESULT 0x80073CF0, and nothing is registered.
        Publish(("Arc", System.Text.Encoding.UTF8.GetBytes("not a zip")));
        var broken = await Assert.ThrowsAnyAsync<Exception>(() => Silent().Install());
        Assert.Equal(true, broken.Data["AppInstallerError"]);
        Assert.Equal(unchecked((int)0x80073CF0), broken.HResult);
        Assert.False(IsRegistered("Arc"));
    }
}
