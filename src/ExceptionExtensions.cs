using Sentry;
using System;

namespace ArcInstaller
{
    static class ExceptionExtensions
    {
        /// <summary>
        /// Indicates if the current exception is caused by the lack of Arm64 support given a 404
        /// </summary>
        internal static bool IsArm64NotFound(this Exception ex)
        {
            // A not-found HResult counts as missing Arm64 support only when running on Arm64.
            return ex.HResult == HResults.NOT_FOUND && DeviceHelpers.IsArm64();
        }
    }
}
