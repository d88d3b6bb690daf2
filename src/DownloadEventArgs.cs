namespace ArcInstaller
{
    /// <summary>
    /// Raised once the size of a package download is known.
    /// </summary>
    internal class DownloadStartingArgs
    {
        internal long TotalBytes { get; set; }
    }

    /// <summary>
    /// Raised after each read, with the bytes of this package received so far.
    /// </summary>
    internal class DownloadingPackageArgs
    {
        internal long TotalBytesDownloaded { get; set; }
    }

    internal class DownloadCompletedArgs
    {
    }
}
