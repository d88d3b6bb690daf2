// Stand-in for the Windows Runtime projection (Windows.Management.Deployment and
// Windows.ApplicationModel), for the test build only. Its PackageManager does the work on this
// machine: it reads each package from its file or http URI with progress, checks that it is an
// MSIX (a zip holding AppxManifest.xml), unpacks it and registers the identity from the manifest
// for the current user. A failure completes the operation with AsyncStatus.Error and an
// ExtendedErrorCode carrying an HResult; Cancel cancels it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Management.Deployment
{
    public enum DeploymentProgressState
    {
        Queued = 0,
        Processing = 1,
    }

    public struct DeploymentProgress
    {
        public DeploymentProgressState state;
        public uint percentage;
    }

    [Flags]
    public enum DeploymentOptions : uint
    {
        None = 0,
        ForceApplicationShutdown = 1,
    }

    public sealed class DeploymentResult
    {
        public bool IsRegistered { get; init; }
        public Exception ExtendedErrorCode { get; init; }
    }

    public sealed class PackageVolume
    {
    }

    public class PackageManager
    {
        private const int ERROR_INSTALL_OPEN_PACKAGE_FAILED = unchecked((int)0x80073CF0);
        private const int HTTP_E_STATUS_BASE = unchecked((int)0x80190000);

        private static readonly HttpClient Client = new();
        private readonly PackageVolume defaultVolume = new();
        private readonly ConcurrentDictionary<string, Package> registered = new();

        public PackageVolume GetDefaultPackageVolume() => defaultVolume;

        /// <summary>
        /// The user SID is ignored here, and only packages added through this instance are found;
        /// Windows searches every package installed for that user.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName) =>
            registered.Values.Where(package => package.Id.FamilyName == packageFamilyName).ToList();

        public Package FindPackageForUser(string userSecurityId, string packageFullName) =>
            registered.GetValueOrDefault(packageFullName);

        /// <summary>
        /// The options and target volume are ignored here; Windows honours ForceApplicationShutdown
        /// by closing the package's running apps.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions, PackageVolume targetVolume)
        {
            var uris = (dependencyPackageUris ?? []).Append(packageUri).ToList();
            return new DeploymentOperation((report, token) =>
            {
                report(DeploymentProgressState.Queued, 0);
                var packages = new List<Package>();
                for (var i = 0; i < uris.Count; i++)
                {
                    var index = i;
                    var bytes = Read(uris[i], token, fraction => report(DeploymentProgressState.Processing, (uint)((index + fraction) * 100 / uris.Count)));
                    packages.Add(Unpack(bytes));
                }
                packages.ForEach(package => registered[package.Id.FullName] = package);
                return new DeploymentResult { IsRegistered = true };
            });
        }

        private static byte[] Read(Uri uri, CancellationToken token, Action<double> progress)
        {
            using var source = OpenPackage(uri, token, out var length);
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                buffer.Write(chunk, 0, read);
                progress(length > 0 ? (double)buffer.Length / length : 0);
            }
            return buffer.ToArray();
        }

        private static Stream OpenPackage(Uri uri, CancellationToken token, out long length)
        {
            if (uri.IsFile)
            {
                var file = File.OpenRead(uri.LocalPath);
                length = file.Length;
                return file;
            }

            var response = Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new COMException($"{uri} answered {(int)response.StatusCode}", HTTP_E_STATUS_BASE + (int)response.StatusCode);
            }
            length = response.Content.Headers.ContentLength ?? 0;
            return response.Content.ReadAsStream(token);
        }

        /// <summary>
        /// Reads the identity from the package's manifest and unpacks it where it is installed.
        /// </summary>
        private static Package Unpack(byte[] bytes)
        {
            try
            {
                using var archive = new ZipArchive(new MemoryStream(bytes));
                using var manifestStream = archive.GetEntry("AppxManifest.xml")?.Open() ?? throw new InvalidDataException("The package has no AppxManifest.xml");
                var manifest = XDocument.Load(manifestStream).Root;
                // No signature is checked here; Windows refuses a package not signed by a trusted
                // certificate.
                var identity = manifest.Elements().First(e => e.Name.LocalName == "Identity");
                var id = new PackageId(
                    (string)identity.Attribute("Name"),
                    (string)identity.Attribute("Publisher"),
                    (string)identity.Attribute("Version"),
                    (string)identity.Attribute("ProcessorArchitecture") ?? "neutral");
                // Files go under the temp folder here, not the protected WindowsApps folder
                // Windows installs into.
                var installedPath = Path.Combine(Path.GetTempPath(), "WindowsApps", id.FullName);
                archive.ExtractToDirectory(installedPath, overwriteFiles: true);
                var executables = manifest.Descendants().Where(e => e.Name.LocalName == "Application")
                    .Select(e => (string)e.Attribute("Executable")).ToList();
                return new Package(id, installedPath, executables);
            }
            catch (Exception e) when (e is InvalidDataException or InvalidOperationException or global::System.Xml.XmlException)
            {
                throw new COMException($"The package could not be opened: {e.Message}", ERROR_INSTALL_OPEN_PACKAGE_FAILED);
            }
        }
    }

    /// <summary>
    /// A deployment that runs on the thread pool from the moment it is made.
    /// </summary>
    internal sealed class DeploymentOperation : IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>
    {
        private readonly CancellationTokenSource cancellation = new();
        private readonly object gate = new();
        private AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> completed;
        private DeploymentResult result;

        internal DeploymentOperation(Func<Action<DeploymentProgressState, uint>, CancellationToken, DeploymentResult> deploy)
        {
            Task.Run(() =>
            {
                try
                {
                    result = deploy((state, percentage) => Progress?.Invoke(this, new DeploymentProgress { state = state, percentage = percentage }), cancellation.Token);
                    Finish(AsyncStatus.Completed);
                }
                catch (OperationCanceledException)
                {
                    Finish(AsyncStatus.Canceled);
                }
                catch (Exception e)
                {
                    result = new DeploymentResult { IsRegistered = false, ExtendedErrorCode = e };
                    Finish(AsyncStatus.Error);
                }
            });
        }

        public AsyncStatus Status { get; private set; }

        public AsyncOperationProgressHandler<DeploymentResult, DeploymentProgress> Progress { get; set; }

        public AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> Completed
        {
            get => completed;
            set
            {
                lock (gate)
                {
                    completed = value;
                    if (Status == AsyncStatus.Started)
                    {
                        return;
                    }
                }
                value?.Invoke(this, Status);
            }
        }

        public void Cancel() => cancellation.Cancel();

        public DeploymentResult GetResults() => Status switch
        {
            AsyncStatus.Started => throw new InvalidOperationException("The deployment has not finished"),
            AsyncStatus.Canceled => throw new OperationCanceledException("The deployment was canceled"),
            _ => result,
        };

        private void Finish(AsyncStatus status)
        {
            AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> handler;
            lock (gate)
            {
                Status = status;
                handler = completed;
            }
            handler?.Invoke(this, status);
        }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        internal PackageId(string name, string publisher, string version, string architecture)
        {
            // Windows derives the publisher id as the installer computes it, so the two share that code.
            var publisherId = ArcInstaller.AppInstaller.Package.PublisherId(publisher);
            Name = name;
            FamilyName = $"{name}_{publisherId}";
            FullName = $"{name}_{version}_{architecture}__{publisherId}";
        }

        public string Name { get; }
        public string FamilyName { get; }
        public string FullName { get; }
    }

    public sealed class Package
    {
        private readonly List<string> executables;

        internal Package(PackageId id, string installedPath, List<string> executables)
        {
            Id = id;
            InstalledPath = installedPath;
            this.executables = executables;
        }

        public PackageId Id { get; }
        public string InstalledPath { get; }

        public IReadOnlyList<AppListEntry> GetAppListEntries() =>
            executables.Select(executable => new AppListEntry(Path.Combine(InstalledPath, executable))).ToList();
    }

    public sealed class AppListEntry
    {
        private readonly string executable;

        internal AppListEntry(string executable) => this.executable = executable;

        /// <summary>
        /// Starts the application's executable; false when it cannot run on this machine.
        /// </summary>
        public IAsyncOperation<bool> LaunchAsync()
        {
            try
            {
                // The executable is started directly here; Windows activates the app through its
                // package identity.
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false })?.Dispose();
                return new CompletedOperation<bool>(true);
            }
            catch (Exception)
            {
                return new CompletedOperation<bool>(false);
            }
        }
    }
}
