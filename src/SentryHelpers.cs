using Sentry;
using Sentry.Extensibility;
using Sentry.Infrastructure;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Profile;
using Windows.System.UserProfile;
using Windows.UI.Core;

namespace ArcInstaller
{
    /// <summary>
    /// Sets up Sentry and the anonymised user identity that is attached to every event.
    /// </summary>
    static class SentryHelpers
    {
        /// <summary>
        /// A timestamp down to milliseconds gives each run its own diagnostic log file.
        /// </summary>
        private static string TimeString = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");

        private static string LogFile = Path.Combine(Path.GetTempPath(), $"arc-install-{TimeString}.txt");


        /// <summary>
        /// Get the platform device/package identifier
        /// </summary>
        /// <seealso cref="AdvertisingManager.AdvertisingId"/>
        private static string GetSystemId()
        {
            SystemIdentificationInfo info = SystemIdentification.GetSystemIdForPublisher();

            string systemId;

            // With no id source, every such device contributes the same "Unknown" to the user
            // hash.
            if (info.Source == SystemIdentificationSource.None)
            {
                systemId = "Unknown";
            }
            else
            {
                var reader = DataReader.FromBuffer(info.Id);
                byte[] bytes = new byte[info.Id.Length];
                reader.ReadBytes(bytes);

                // The bytes become dash-separated hex, e.g. {0x0A, 0xFF} becomes "0A-FF".
                systemId = BitConverter.ToString(bytes);
            }

            return systemId;
        }

        private static async Task<string> GetUserId(User user)
        {
            return (await user.GetPropertyAsync(KnownUserProperties.PrincipalName)).ToString();
        }

        private static async Task<User> GetCurrentUser()
        {
            var users = await User.FindAllAsync();
            // Returns the first user found, or null when there are none.
            return users.FirstOrDefault();
        }

        /// <summary>
        /// Get a hash of the string
        /// </summary>
        private static byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = SHA1.Create())
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Convert a hash to a string
        /// </summary>
        private static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// Initialize "the" instance of Sentry for the installer, which should occur before any errors
        /// </summary>
        internal static void InitSentry()
        {
            // No Sentry is set up under a debugger, so debugging sessions send no events.
            if (Debugger.IsAttached)
            {
                return;
            }

            SentrySdk.Init(options =>
            {
                options.Dsn = InstallerData.sentryDsn;
                options.AutoSessionTracking = true;
                options.IsGlobalModeEnabled = false;
                options.Debug = true;
                options.TracesSampleRate = 0.1; // Collect 10% of all transactions, to avoid soaing
                options.DiagnosticLogger = new FileDiagnosticLogger(LogFile, false);
                options.Environment = InstallerData.environment;
                options.DefaultTags.Add("Platform", DeviceHelpers.IsArm64() ? "arm64" : "x64");

                // This runs for every event before it is sent. It attaches the user, then groups
                // events by exception type, adding the HResult only for app installer errors.
                options.SetBeforeSend(@event =>
                {
                    EventException.SetUser(@event);

                    if (@event.Exception is Exception ex)
                    {
                        // Do some grouping magic since the stack traces are super non-descriptive
                        if (@event.Tags.ContainsKey("AppInstallerError"))
                        {
                            @event.SetFingerprint(ex.GetType().FullName ?? "", ex.HResult.ToHex() ?? "");
                        }
                        else
                        {
                            @event.SetFingerprint(ex.GetType().FullName ?? "");
                        }

                        // Copy the exception info into the message field
                        @event.SetTag("Message", ex.Message);

                        return @event;
                    }

                    return @event;
                });
            });
        }

        /// <summary>
        /// Captures an exception and records it within Sentry.
        /// This is shared between the installer UI and unattend modes
        /// </summary>
        internal static async Task CaptureInstallerError(Exception exception, bool userReported = true, bool isSilentInstall = false)
        {
            SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag("ProblemReported", $"{userReported}");
                // BeforeSend reads the AppInstallerError tag set here to add the HResult to the
                // fingerprint.
                if (exception.Data.Contains("AppInstallerError"))
                {
                    scope.SetTag("AppInstallerError", $"{exception.Data["AppInstallerError"]}");
                }
                // The AppxSvc status is recorded with every installer error.
                scope.SetTag("IsSilentInstall", $"{isSilentInstall}");

                scope.AddServiceStatus("AppxSvc");
            });

            // Flushing makes sure the event is sent before the caller continues or the process
            // exits.
            await SentrySdk.FlushAsync();
        }


        /// <summary>
        /// Get the current local user and decide if it's work or personal account
        /// </summary>
        internal static readonly Task<(UserType? Type, string userId)> GetUserTask = Task.Run(async () =>
        {
            // This task starts once, when the class is first used, and every event waits on the
            // same result. With no user found, the user type is unknown and only the system id is
            // hashed.
            var user = await GetCurrentUser();
            var userId = user is null ? "" : await GetUserId(user);
            var systemId = GetSystemId();

            // The principal name and system id are hashed together, so neither is sent as it is.
            return (user?.Type, GetHashString(userId + systemId));
        });

        /// <summary>
        /// Uppercase hex with no padding, e.g. 255 gives "0xFF" and -1 gives "0xFFFFFFFF".
        /// </summary>
        public static string ToHex(this int value)
        {
            return $"0x{value:X}";
        }
    }
}
