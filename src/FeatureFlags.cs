/*
 * Maps feature-flag enum values to LaunchDarkly flag keys and adds typed LdClient extension
 * methods that read those flags with a default supplied by the caller.
 */
using LaunchDarkly.Sdk.Client;
using System;

namespace ArcInstaller
{
    internal static class FeatureFlags
    {
        internal enum Keys
        {
            MinimumWindowsInstallVersion,
            DownloadPackagesManually
        }

        private static class KeyValues
        {
            internal const string MinimumWindowsInstallVersion = "windows-install-min-version";
            internal const string DownloadPackagesManually = "download-packages-manually";
        }

        internal static string Get(Keys key)
        {
            // Any value outside the two defined members throws ArgumentException.
            return key switch
            {
                Keys.MinimumWindowsInstallVersion => KeyValues.MinimumWindowsInstallVersion,
                Keys.DownloadPackagesManually => KeyValues.DownloadPackagesManually,
                _ => throw new ArgumentException($"Unkown {nameof(key)}: {key}")
            };
        }

        /// <summary>
        /// The default is returned when the client cannot evaluate the flag, for example when it is
        /// not initialized or the flag does not exist.
        /// </summary>
        internal static int GetMinimumInstallVersion(this LdClient client, int defaultValue) =>
            client.IntVariation(Get(Keys.MinimumWindowsInstallVersion), defaultValue);

        internal static bool GetDownloadPackagesManually(this LdClient client, bool defaultValue) =>
            client.BoolVariation(Get(Keys.DownloadPackagesManually), defaultValue);
    }
}
