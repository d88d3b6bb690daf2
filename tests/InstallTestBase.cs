using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LaunchDarkly.Sdk.Client;
using Windows.Management.Deployment;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArcInstaller.Tests;

/// <summary>
/// A release server on 127.0.0.1 with a free port: serves the bytes put at each path, optionally a
/// chunk at a time with a pause, and counts the requests for each path.
/// </summary>
public sealed class ReleaseServer : IDisposable
{
    private readonly HttpListener listener = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentDictionary<string, int> Requests { get; } = new();
    public ConcurrentQueue<string> Posted { get; } = new();
    public TimeSpan ChunkDelay { get; set; } = TimeSpan.Zero;
    public string BaseUrl { get; }

    public ReleaseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                var path = context.Request.Url!.AbsolutePath;
                Requests.AddOrUpdate(path, 1, (_, n) => n + 1);
                try
                {
                    if (context.Request.HttpMethod == "POST")
                    {
                        var body = context.Request.Headers["Content-Encoding"] == "gzip"
                            ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                            : context.Request.InputStream;
                        Posted.Enqueue(await new StreamReader(body).ReadToEndAsync());
                        return;
                    }
                    if (!Files.TryGetValue(path, out var bytes))
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }
                    context.Response.ContentLength64 = bytes.Length;
                    for (var offset = 0; offset < bytes.Length; offset += 16 * 1024)
                    {
                        await context.Response.OutputStream.WriteAsync(bytes.AsMemory(offset, Math.Min(16 * 1024, bytes.Length - offset)));
                        await context.Response.OutputStream.FlushAsync();
                        await Task.Delay(ChunkDelay);
                    }
                }
                catch { }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>
/// Points the installer at a local release server, on a supported Windows version, with a fresh
/// PackageManager, flag store and TEMP folder for each test.
/// </summary>
public abstract class InstallTestBase : IDisposable
{
    protected const string Publisher = "CN=Test Publisher";
    protected readonly ReleaseServer Server = new();
    protected readonly string Temp = Directory.CreateTempSubdirectory("arc-test").FullName;
    protected readonly StringWriter Console = new();
    private readonly TextWriter originalOut = System.Console.Out;

    protected InstallTestBase()
    {
        InstallerData.releasePathBase = Server.BaseUrl;
        InstallerData.channel = "dev";
        DeviceHelpers.GetCurrentOSVersion = () => new Version(10, 0, 22631, 0);
        // DownloadedPackage joins TEMP and the file name with a backslash, which is part of a file
        // name here: the downloads land in Temp as "temp\{name}.{version}.msix".
        Environment.SetEnvironmentVariable("TEMP", Path.Combine(Temp, "temp"));
        Installer.manager = new PackageManager();
        OfflineFlagStore.Flags.Clear();
        System.Console.SetOut(Console);
    }

    protected string ManifestPath => $"/{InstallerData.channel}/{InstallerData.slug}/Arc.appinstaller";

    /// <summary>
    /// An MSIX: a zip holding an AppxManifest.xml with the package's identity, and a payload that
    /// makes it span several reads.
    /// </summary>
    protected static byte[] Msix(string name, string version = "1.0.0.0", int payloadBytes = 200_000)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
            {
                writer.Write($"""
                    <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">
                      <Identity Name="{name}" Publisher="{Publisher}" Version="{version}" ProcessorArchitecture="x64" />
                      <Applications><Application Id="App" Executable="{name}.exe" /></Applications>
                    </Package>
                    """);
            }
            var payload = new byte[payloadBytes];
            new Random(payloadBytes).NextBytes(payload);
            using var entry = zip.CreateEntry("payload.bin", CompressionLevel.NoCompression).Open();
            entry.Write(payload);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Serves each package at /packages/{name}.msix and an .appinstaller naming the first as the
    /// main package and the rest as dependencies.
    /// </summary>
    protected void Publish(params (string Name, byte[] Bytes)[] packages)
    {
        var xml = new StringBuilder("""<AppInstaller xmlns="http://schemas.microsoft.com/appx/appinstaller/2018" Version="1.0.0.0">""");
        for (var i = 0; i < packages.Length; i++)
        {
            Server.Files[$"/packages/{packages[i].Name}.msix"] = packages[i].Bytes;
            var element = $"""<{(i == 0 ? "MainPackage" : "Package")} Name="{packages[i].Name}" Publisher="{Publisher}" Version="1.0.0.0" ProcessorArchitecture="x64" Uri="{Server.BaseUrl}/packages/{packages[i].Name}.msix" />""";
            xml.Append(i == 1 ? "<Dependencies>" : "").Append(element);
        }
        xml.Append(packages.Length > 1 ? "</Dependencies>" : "").Append("</AppInstaller>");
        Server.Files[ManifestPath] = Encoding.UTF8.GetBytes(xml.ToString());
    }

    /// <summary>
    /// Registers a published package straight through the PackageManager, as an earlier install would.
    /// </summary>
    protected void Register(string name) =>
        Assert.True(Installer.manager.AddPackageAsync(new Uri($"{Server.BaseUrl}/packages/{name}.msix"), null, default, null).WaitForCompletion(_ => { }).IsRegistered);

    protected static bool IsRegistered(string name) =>
        Installer.manager.FindPackagesForUser(string.Empty, $"{name}_{AppInstaller.Package.PublisherId(Publisher)}").GetEnumerator().MoveNext();

    protected int RequestsFor(string name) => Server.Requests.GetValueOrDefault($"/packages/{name}.msix");

    public virtual void Dispose()
    {
        System.Console.SetOut(originalOut);
        Server.Dispose();
        Directory.Delete(Temp, recursive: true);
    }
}
