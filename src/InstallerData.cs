namespace ArcInstaller
{
    /// <summary>
    /// The settings of one build of the installer: its release channel, where its releases are
    /// published and the identity of the package it installs. The values are placeholders; fields
    /// rather than constants, so a test can point releasePathBase at a local server.
    /// </summary>
    internal static class InstallerData
    {
        internal static string channel = "dev";

        internal static string releasePathBase = "https://releases.invalid/windows";

        internal static string slug = "placeholder";

        /// <summary>
        /// "{Publisher}.{Arc + channel}": DesktopShortcut names the shortcut after the second part.
        /// </summary>
        internal static string identity = "Placeholder.ArcDev";

        /// <summary>
        /// The publisher id that Windows derives from the publisher "CN=Placeholder".
        /// </summary>
        internal static string publisherId = "z6hp1xv7e9dtm";

        internal static string environment = "development";

        /// <summary>
        /// An empty DSN leaves Sentry disabled.
        /// </summary>
        internal static string sentryDsn = "";
    }
}
