/*
 * Provides one shared LaunchDarkly client per process, created lazily under a lock with an
 * anonymous context and the mobile key for the installer's channel. Shutdown disposes it, so the
 * next Get builds a new one.
 */
using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Client;
using System;

namespace ArcInstaller
{
    internal class LaunchDarklyClient
    {
        internal static LdClient Get()
        {
            static Configuration MakeConfig() =>
                Configuration.Builder(MobileKeys.Get(), ConfigurationBuilder.AutoEnvAttributes.Enabled)
                .GenerateAnonymousKeys(true)
                .Build();

            static LdClient CreateClient()
            {
                // Disposes any client the SDK already holds as its instance before initializing a
                // replacement.
                if (LdClient.Instance is not null)
                    LdClient.Instance.Dispose();

                // Init waits up to the five-second Timeout for flags before returning the client.
                return LdClient.Init(MakeConfig(), MakeContext(), Timeout);
            }

            static Context MakeContext() =>
                Context.Builder("random-anonymous-id") // will be replaced by an auto-generated key
                .Anonymous(true)
                .Build();

            lock (_singletonLock)
            {
                // Only the first caller inside the lock creates the client; later callers get the
                // same instance.
                if (_singleton is null)
                {
                    _singleton = CreateClient();
                }
            }
            return _singleton;
        }

        /// <summary>
        /// Expects Get to have created a client first, and does not take the lock.
        /// </summary>
        internal static void Shutdown()
        {
            _singleton.Dispose();
            _singleton = null;
        }

        static Object _singletonLock = new Object();
        static LdClient _singleton = null;
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        internal static class MobileKeys
        {
            const string Canary = "mob-canary-key-placeholder";
            const string Release = "mob-release-key-placeholder";
            const string RC = "mob-rc-key-placeholder";

            /// <summary>
            /// "prod" and "rc" pick their own keys; any other channel uses the canary key.
            /// </summary>
            internal static string Get() => InstallerData.channel switch
            {
                "prod" => Release,
                "rc" => RC,
                _ => Canary,
            };
        }
    }
}
