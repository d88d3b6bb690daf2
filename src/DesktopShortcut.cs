/*
 * Puts an Arc shortcut on the user's desktop. It names the shortcut from the installer identity,
 * points it at the app's executable alias in the WindowsApps folder, writes the channel's icon
 * beside the package, and saves the .lnk through a late-bound COM shell object. Any failure is
 * reported to Sentry and swallowed, so installation goes on without a shortcut.
 */
using IWshRuntimeLibrary;
using Sentry;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;

namespace ArcInstaller
{
    internal class DesktopShortcut
    {
        internal static void Create(Package package)
        {
            string localAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // The icon goes to WindowsApps\<package family name>\DesktopShortcut.ico under local
            // app data.
            string iconLocation = localAppDataPath + @"\Microsoft\WindowsApps\" + package.Id.FamilyName + @"\DesktopShortcut.ico";

            try
            {
                // Takes the second dot-separated segment, so identity "A.ArcBeta" gives "ArcBeta".
                // An identity without a dot throws here and ends in the catch.
                string shortcutName = InstallerData.identity.Split('.')[1];

                var shellType = Marshal.GetTypeFromCLSID(new System.Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                dynamic shell = Activator.CreateInstance(shellType);

                var shortcutPath = $"{shell.SpecialFolders.Item("Desktop")}\\{GetShortcutDisplayName()}.lnk";

                var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);

                shortcut.Description = "Shortcut for Arc";
                shortcut.Hotkey = "Ctrl+Shift+A";
                // A relative target, resolved against the WindowsApps working directory set below.
                shortcut.TargetPath = shortcutName + ".exe";
                shortcut.WorkingDirectory = localAppDataPath + @"\Microsoft\WindowsApps";

                using FileStream icon = new(iconLocation, FileMode.Create);
                // FileMode.Create overwrites an icon left by an earlier run.
                LogoHelper.IconForChannel(InstallerData.channel).Save(icon);

                shortcut.IconLocation = iconLocation;
                shortcut.Save();

                string GetShortcutDisplayName()
                {
                    string displayName = "Arc";
                    // Drops the leading "Arc": "ArcBeta" yields "Beta" and the name "Arc Beta",
                    // while "Arc" yields "" and the name stays "Arc". Names shorter than three
                    // characters throw and land in the catch.
                    string channelIdentifier = shortcutName.Substring(displayName.Length);
                    if (!string.IsNullOrEmpty(channelIdentifier))
                    {
                        displayName = displayName + " " + channelIdentifier;
                    }
                    return displayName;
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e, (scope) =>
                {
                    scope.AddBreadcrumb("Saving Desktop Shortcut");
                    // Records whether the icon file was written, which separates icon failures
                    // from shortcut failures.
                    scope.SetTag("Icon Exists", $"{File.Exists(iconLocation)}");
                });
            }
        }
    }
}
