/*
 * Installs the Arc app package and any missing dependencies through the Windows PackageManager,
 * and reports progress through a callback. InstallArc starts a new operation group and replays any
 * state left in a temp log by an earlier run. A remote flag then picks one of two paths: download
 * each package and install them in turn, or pass the remote URIs to a single AddPackageAsync call.
 * Both paths register their work in the shared static group, which Cancel and WaitForCompletion
 * act on. Helpers also find the installed Arc package, check whether it is running, and build the
 * .appinstaller URL.
 */
using ArcInstaller.AppInstaller;
using Sentry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Networking.BackgroundTransfer;

namespace ArcInstaller
{
    /// <summary>
    /// Every member is static, so all callers share one PackageManager, one operation group and one
    /// log file; a second InstallArc call replaces the group the first one is using.
    /// </summary>
    class Installer
    {
        internal static PackageManager manager = new PackageManager();

        /// <summary>
        /// Static, so Cancel acts on the group of the install under way. Each InstallArc starts a
        /// new group, so a retry does not wait again on the operations of a failed attempt.
        /// </summary>
        private static InstallOperationGroup installOperation = new InstallOperationGroup();
        /// <summary>
        /// Holds a single percent on the legacy path, or appended download paths on the manual
        /// path. It outlives a run only if the process stops before InstallArc's finally block
        /// deletes it.
        /// </summary>
        private static string LogFile = Path.Combine(Path.GetTempPath(), ".arcinstall");

        /// <summary>
        /// Used only on the legacy path, where one deployment percent covers both phases: below
        /// this value the state is Downloading, and at or above it the state is Installing.
        /// </summary>
        internal const uint DownloadThreshold = 80;

        internal static bool IsWindows10InstallEnabled()
        {
            // True when the remote minimum build is below the Windows 11 build, which means
            // Windows 10 machines may install.
            return MinWindowsBuildNumber < DeviceHelpers.Windows11BuildNumber;
        }

        internal static int MinWindowsBuildNumber
        {
            get
            {
                // This build is used both as the flag's default and as the result when getting the
                // client or the flag throws; in that case the failure goes to Sentry with a tag.
                int DefaultBuildNumber = DeviceHelpers.Windows10_19H1BuildNumber;
                try
                {
                    var client = LaunchDarklyClient.Get();
                    return client.GetMinimumInstallVersion(DefaultBuildNumber);
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e, scope => {
                        scope.SetTag("LDCientFailed", "true");
                    });
                    return DefaultBuildNumber;
                }
            }
        }

        internal static string MinWindowsVersionString
        {
            get
            {
                // Each read queries the flag again. For example, a minimum of 19041 gives
                // "10.0.19041.0", and any build at or above the Windows 11 build gives just "11".
                var MinBuildNumber = MinWindowsBuildNumber;
                if(MinBuildNumber < DeviceHelpers.Windows11BuildNumber)
                {
                    return $"10.0.{MinBuildNumber}.0";
                } else
                {
                    return "11";
                }
            }
        }

        private static string GetAppInstallerFile()
        {
            // ARM64 devices get their own manifest file name; all others use the default one.
            if (DeviceHelpers.IsArm64())
            {
                SentrySdk.AddBreadcrumb("Installing Arc on ARM64");
                return "Arc.arm64.appinstaller";
            }

            return "Arc.appinstaller";
        }

        public static bool IsArcRunning(Windows.ApplicationModel.Package arcPackage)
        {
            try
            {
                var processes = Process.GetProcessesByName("Arc");

                // An exception while reading any one process's module ends the scan with false,
                // and the remaining processes are not checked.
                foreach (var p in processes)
                {
                    try
                    {
                        // A match requires the process to run the executable in this package's
                        // install folder.
                        if (p.MainModule?.FileName == $"{arcPackage.InstalledPath}\\Arc.exe")
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        SentrySdk.AddBreadcrumb("Exception thrown accessing existing Arc process", null, null, new Dictionary<string, string> { { "exception", e.Message } });
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                SentrySdk.AddBreadcrumb("Exception thrown getting existing Arc process", null, null, new Dictionary<string, string> { { "exception", e.Message } });
            }

            return false;
        }

        internal static string BuildAppInstallerUrl()
        {
            var appInstallerFile = GetAppInstallerFile();

            // For example, channel c with slug s gives base/c/s/file, while prod uses base/file
            // with no channel segment.
            if (InstallerData.channel == "prod")
            {
                return $"{InstallerData.releasePathBase}/{appInstallerFile}";
            }
            else if (InstallerData.channel == "pullrequest")
            {
                throw new Exception("Installer doesn't support PullRequest channel yet");
            }

            return $"{InstallerData.releasePathBase}/{InstallerData.channel}/{InstallerData.slug}/{appInstallerFile}";
        }

        internal static Windows.ApplicationModel.Package GetArcPackage()
        {
            try
            {
                var windowsIdentity = WindowsIdentity.GetCurrent();
                // Looks up packages by the current user's SID and the family name
                // identity_publisherId. Returns the first match, or null when there is none or the
                // lookup throws.
                var packages = manager.FindPackagesForUser(windowsIdentity.User.Value, $"{InstallerData.identity}_{InstallerData.publisherId}");
                return packages.FirstOrDefault();
            }
            catch (Exception e)
            {
                SentrySdk.AddBreadcrumb("Failed to retrieve Arc package", null, null, new Dictionary<string, string> { { "exception", e.Message } });
                return null;
            }
        }

        internal static void Cancel()
        {
            // Nothing happens once the group has completed. Otherwise the group polls up to 5
            // times at 300 ms, so the caller blocks for at most about 1.5 s, and it returns even
            // if Canceled never appears.
            if (installOperation.Status != AsyncStatus.Completed)
            {
                installOperation.Cancel();

                var remainingChecks = 5;
                while (installOperation.Status != AsyncStatus.Canceled && remainingChecks > 0)
                {
                    Thread.Sleep(300);
                    remainingChecks--;
                }
            }
        }

        private static void UpdateProgressFromLogFile(Action<InstallStatus> progress)
        {
            try
            {
                // A log present here means an earlier run stopped before InstallArc's finally
                // block. Only a log written by the legacy path parses as a number; appended paths
                // fail to parse and leave Percent at 0. Every IO error is swallowed.
                if (File.Exists(LogFile))
                {
                    var status = new InstallStatus { State = ProgressState.PreviouslyTerminated };
                    uint percent;
                    if(uint.TryParse(File.ReadAllText(LogFile), out percent))
                    {
                        status.Percent = percent;
                    }
                    progress.Invoke(status);
                }
            }
            catch { }
        }

        private static void WriteProgressPercentToLog(uint percent)
        {
            try
            {
                // Overwrites the file, so only the latest percent is kept.
                File.WriteAllText(LogFile, percent.ToString());
            }
            catch { }
        }

        private static void WriteDownloadToLogFile(DownloadedPackage downloadedPackage)
        {
            try
            {
                // Paths build up in the file, and WasPreviousDownloadIncomplete searches it for a
                // path as a substring.
                File.AppendAllText(LogFile, downloadedPackage.Path);
            }
            catch { }
        }

        private static void DeleteLogFile()
        {
            try
            {
                File.Delete(LogFile);
            }
            catch { }
        }

        private static bool IsPackageInstalled(Package package)
        {
            // A package of the same family counts as installed whatever its version.
            return manager.FindPackagesForUser(string.Empty, package.PackageFamilyName()).Any();
        }

        private static bool WasPreviousDownloadIncomplete(DownloadedPackage package)
        {
            try
            {
                // A file at the download path that the log does not list was never recorded as a
                // completed download, so it is treated as partial. If the log cannot be read, for
                // example because it does not exist, this returns false and the file is kept.
                return File.Exists(package.Path) && !File.ReadAllText(LogFile).Contains(package.Path);
            }
            catch
            {
                return false;
            }
        }

        private static async IAsyncEnumerable<DownloadedPackage> DownloadPackagesAsync(IEnumerable<Package> packages, Action<InstallStatus> progress)
        {
            var totalBytes = 0d;
            var totalBytesDownloaded = 0d;

            foreach (var package in packages)
            {
                var downloadedPackage = new DownloadedPackage(package);

                installOperation.AddDownloadPackage(downloadedPackage);

                // totalBytes grows only as each package starts, so the percent is relative to the
                // bytes known so far and can fall. With two 100 MB packages, the end of the first
                // reports 100%, and the start of the second reports 100/200 = 50%.
                downloadedPackage.DownloadStarting += (DownloadedPackage sender, DownloadStartingArgs args) =>
                {
                    totalBytes += args.TotalBytes;
                };

                // Removes the leftover partial file so nothing stale sits at the target path
                // before the download.
                if (WasPreviousDownloadIncomplete(downloadedPackage))
                {
                    File.Delete(downloadedPackage.Path);
                }

                // Packages download one after another, so the earlier ones' bytes are final here.
                var bytesOfEarlierPackages = totalBytesDownloaded;
                downloadedPackage.Downloading += (DownloadedPackage sender, DownloadingPackageArgs args) =>
                {
                    totalBytesDownloaded = bytesOfEarlierPackages + args.TotalBytesDownloaded;
                    var status = new InstallStatus { Percent = (totalBytesDownloaded / totalBytes) * 100, State = ProgressState.Downloading };
                    progress.Invoke(status);
                };

                // The group's token lets Cancel stop the download that is in progress.
                await downloadedPackage.DownloadAsync(installOperation.CancellationToken);

                // Yields after each download. InstallPackagesAsync starts that package's
                // deployment before it asks for the next one, so installs can run while later
                // packages download.
                yield return downloadedPackage;
            }
        }

        internal static async Task<bool> InstallPackagesAsync(IAsyncEnumerable<DownloadedPackage> downloadedPackages, Action<InstallStatus> progress)
        {
            int downloads = 0;
            await foreach (var package in downloadedPackages)
            {
                downloads++;

                var packageUri = new Uri(package.Path);
                // Only a completed download is logged and queued. The first one that did not
                // complete ends the loop, so later packages are never downloaded.
                if (package.Status == AsyncStatus.Completed)
                {
                    WriteDownloadToLogFile(package);
                    // Deployment starts here but is awaited later through WaitForCompletion.
                    installOperation.AddOperation(manager.AddPackageAsync(packageUri, null, DeploymentOptions.ForceApplicationShutdown, manager.GetDefaultPackageVolume()));
                }
                else
                {
                    break;
                }
            }

            // Installs are awaited one after another, so progress adds the ones already done.
            var installed = 0;
            Action<DeploymentProgress> installProgress = (DeploymentProgress args) =>
            {
                // downloads also counts a package that stopped the loop. For example, 60% of the
                // second of 3 downloads reports 53%.
                var totalPercent = (installed * 100d + args.percentage) / downloads;
                ProgressState state = args.state == DeploymentProgressState.Queued ? ProgressState.Queued : ProgressState.Installing;
                progress.Invoke(new InstallStatus { Percent = totalPercent, State = state });
            };

            await foreach (var result in installOperation.WaitForCompletion(installProgress))
            {
                // Returns false at the first deployment that is not registered, and the rest are
                // not awaited.
                if (!result.IsRegistered)
                {
                    return false;
                }
                installed++;
            }
            // A download that did not complete (canceled) leaves the group short of Completed.
            return installOperation.Status == AsyncStatus.Completed;
        }

        private static async Task<bool> InstallArcLegacy(AppInstaller.AppInstaller appInstaller, Action<InstallStatus> progress)
        {
            // Already installed dependencies are dropped, so only missing ones are passed by URI.
            // The query is lazy, so IsPackageInstalled runs when the sequence is enumerated.
            var dependencies = appInstaller.Dependencies.Select(e => IsPackageInstalled(e) ? null : e.Uri).Where(item => item != null);

            installOperation.AddOperation(manager.AddPackageAsync(appInstaller.MainPackage.Uri, dependencies, DeploymentOptions.ForceApplicationShutdown, manager.GetDefaultPackageVolume()));

            Action<DeploymentProgress> installProgress = (DeploymentProgress args) =>
            {
                // Writing each tick to the log lets a later run report the last percent through
                // UpdateProgressFromLogFile.
                WriteProgressPercentToLog(args.percentage);
                // For example, 45% reports Downloading and 80% reports Installing; a Queued state
                // takes precedence over both.
                var state = args.state == DeploymentProgressState.Queued ? ProgressState.Queued : args.percentage < DownloadThreshold ? ProgressState.Downloading : ProgressState.Installing;
                progress.Invoke(new InstallStatus { Percent = args.percentage, State = state });
            };

            await foreach (var result in installOperation.WaitForCompletion(installProgress))
            {
                if (!result.IsRegistered)
                {
                    return false;
                }
            }

            // True once every result in the group is registered; the group's status is not checked
            // here.
            return true;
        }

        internal static async Task<bool> InstallArc(AppInstaller.AppInstaller appInstaller, Action<InstallStatus> progress)
        {
            installOperation = new InstallOperationGroup();
            // If an earlier run left a log, a PreviouslyTerminated status is reported before this
            // run begins.
            UpdateProgressFromLogFile(progress);

            try
            {
                var client = LaunchDarklyClient.Get();
                // The flag defaults to false, so the legacy path is used unless the flag is on. If
                // LaunchDarklyClient.Get throws, the exception reaches the caller after the
                // finally block.
                if (client.GetDownloadPackagesManually(false))
                {
                    // The main package comes first, followed by each dependency not yet installed.
                    var packages = new List<Package> { appInstaller.MainPackage };

                    foreach (var package in appInstaller.Dependencies)
                    {
                        if (!IsPackageInstalled(package))
                        {
                            packages.Add(package);
                        }
                    }

                    return await InstallPackagesAsync(DownloadPackagesAsync(packages, progress), progress);
                }
                else
                {
                    return await InstallArcLegacy(appInstaller, progress);
                }
            }
            finally
            {
                // Runs on success, failure, cancellation or exception, so a later run finds a log
                // only if this process stopped before reaching this point. GC.Collect(2) then
                // forces a full collection.
                DeleteLogFile();
                GC.Collect(2);
            }
        }

        internal enum ProgressState
        {
            Downloading,
            Installing,
            PreviouslyTerminated,
            NotProgressing,
            Queued,
            Complete,
            Failed,
        };

        /// <summary>
        /// Percent is on a 0–100 scale on both paths; Started and Complete are presets for the
        /// beginning and end of an install.
        /// </summary>
        internal struct InstallStatus
        {
            internal double Percent;
            internal ProgressState State;
            internal Exception Exception;

            internal static InstallStatus Started = new InstallStatus { Percent = 0, State = ProgressState.Downloading };
            internal static InstallStatus Complete = new InstallStatus { Percent = 100, State = ProgressState.Complete };
        }
    }
}
