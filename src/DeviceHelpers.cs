/*
 * Answers two questions about the machine: whether Windows is at least a given Windows 10 build,
 * and whether the native CPU is ARM64. Problems are reported to Sentry.
 */
using Microsoft.Win32.SafeHandles;
using Sentry;
using System;
using System.Diagnostics;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;

namespace ArcInstaller
{
    internal class DeviceHelpers
    {
        /// <summary>
        /// A settable delegate, so replacing it changes the version that every check below sees.
        /// </summary>
        internal static Func<Version> GetCurrentOSVersion = () =>
        {
            return Environment.OSVersion.Version;
        };

        internal const int Windows11BuildNumber = 22000;
        internal const int Windows10_19H1BuildNumber = 18362;
        internal static bool IsCurrentOSAtLeastWindows10Build(int buildNumber)
        {
            // Compares against 10.0.build.0. On 10.0.22621, IsWindows11OrGreater is true; on
            // 10.0.19045 it is false.
            return GetCurrentOSVersion() >= new Version(10, 0, buildNumber, 0);
        }

        internal static bool IsWindows11OrGreater()
        {
            return IsCurrentOSAtLeastWindows10Build(Windows11BuildNumber);
        }

        internal static unsafe bool IsArm64()
        {
            try
            {
                IMAGE_FILE_MACHINE processMachine = IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_UNKNOWN;
                IMAGE_FILE_MACHINE nativeMachine = IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_UNKNOWN;

                // ownsHandle is false, so disposing this wrapper leaves the process handle open.
                using var currentProcess = new SafeProcessHandle(Process.GetCurrentProcess().Handle, false);
                if (PInvoke.IsWow64Process2(currentProcess, out processMachine, &nativeMachine))
                {
                    // Checks the native machine rather than the process's, so an x64 process
                    // emulated on ARM64 still reports true.
                    return nativeMachine == IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_ARM64;
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            // Reached when the call returns false or throws; a successful call returns earlier.
            SentrySdk.AddBreadcrumb(@"IsWow64Process2 failed, assuming x64");

            return false;
        }
    }
}
