/*
 * Downloads one MSIX package to the temp folder and reports progress through three events:
 * DownloadStarting with the total size, Downloading with the running byte count, and
 * DownloadCompleted. A file already at Path that opens as a zip archive is reused without network
 * access, and the same three events fire with its full length. Status records the outcome. The
 * file is deleted on failure and again when the instance is finalized, so callers must keep the
 * object alive while they use Path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace ArcInstaller
{
    internal class DownloadedPackage
    {
        internal DownloadedPackage(AppInstaller.Package package)
        {
            // Name and version make the path distinct per release, for example Arc.1.2.msix in
            // %TEMP%.
            Path = System.Environment.GetEnvironmentVariable("TEMP") + @"\" + package.Name + "." + package.Version + ".msix";
            Package = package;
        }

        internal event TypedEventHandler<DownloadedPackage, DownloadingPackageArgs> Downloading;
        internal event TypedEventHandler<DownloadedPackage, DownloadStartingArgs> DownloadStarting;
        internal event TypedEventHandler<DownloadedPackage, DownloadCompletedArgs> DownloadCompleted;

        internal async Task DownloadAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A valid cached file short-circuits the download.
                if (await FileDownloaded())
                {
                    FileInfo fileInfo = new(Path);

                    DownloadStarting?.Invoke(this, new()
                    {
                        TotalBytes = fileInfo.Length
                    });

                    Downloading?.Invoke(this, new()
                    {
                        TotalBytesDownloaded = fileInfo.Length
                    });

                    Status = AsyncStatus.Completed;
                    DownloadCompleted?.Invoke(this, new());

                    return;
                }

                using HttpResponseMessage response = await HttpClient.GetAsync(
                    Package.Uri,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                // Throws on a non-success status code, which lands in the catch and ends the
                // method with Status Error.
                response.EnsureSuccessStatusCode();

                long? responseContentLength = response.Content.Headers.ContentLength;
                // Without a Content-Length there is no total to report, so the download is
                // refused.
                if (responseContentLength == null)
                {
                    throw new InvalidOperationException("Failed to get the size of the download.");
                }

                DownloadStarting?.Invoke(this, new()
                {
                    TotalBytes = responseContentLength.GetValueOrDefault()
                });

                using Stream responseStream = await response.Content.ReadAsStreamAsync();

                cancellationToken.ThrowIfCancellationRequested();

                using FileStream fileStream = new(Path, FileMode.Create);

                // Each read returns at most 1,024,000 bytes and each read fires Downloading, so a
                // 10,240,000-byte file produces at least ten progress events.
                byte[] buffer = new byte[1024000];
                int bytesRead = 0;
                int totalBytesRead = 0;

                while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked between reads, so cancellation takes effect at chunk boundaries and
                    // the partial file is removed in the catch.
                    cancellationToken.ThrowIfCancellationRequested();

                    await fileStream.WriteAsync(buffer, 0, bytesRead);

                    totalBytesRead += bytesRead;

                    Downloading?.Invoke(this, new()
                    {
                        TotalBytesDownloaded = totalBytesRead
                    });
                }

                Status = AsyncStatus.Completed;
                DownloadCompleted?.Invoke(this, new());
            }
            catch (Exception exception)
            {
                // The HttpClient is disposed here, so this instance can't download again after a
                // failure.
                HttpClient.Dispose();
                File.Delete(Path);

                // Cancellation ends quietly with Status Canceled; every other exception sets Error
                // and is rethrown.
                Status = exception switch
                {
                    OperationCanceledException => AsyncStatus.Canceled,
                    _ => AsyncStatus.Error
                };

                if (Status == AsyncStatus.Error) throw exception;
            }
        }

        private async Task<bool> FileDownloaded()
        {
            // Validation runs on the thread pool because opening a large archive is blocking I/O.
            return File.Exists(Path) && await Task.Run(() => IsMsixValid(Path));
        }

        private static bool IsMsixValid(string path)
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                // Reading Entries forces the central directory to be parsed, so a truncated or
                // corrupt file throws here.
                _ = archive.Entries;

                return true;
            }
            catch (Exception)
            {
                // A corrupt file is removed so the next attempt downloads afresh.
                File.Delete(path);

                return false;
            }
        }

        ~DownloadedPackage()
        {
            // Runs on the finalizer thread once the object is collected, and removes the package
            // file.
            HttpClient.Dispose();

            if (File.Exists(Path)) File.Delete(Path);
        }

        private HttpClient HttpClient { get; set; } = new();
        private CancellationTokenSource CancelDownloadSource { get; set; } = new();
        private AppInstaller.Package Package { get; set; }

        internal string Path { get; private set; }
        internal AsyncStatus Status { get; private set; }
    }
}
