// Stand-in for the LaunchDarkly client SDK (LaunchDarkly.ClientSdk), which the package registry
// here does not serve: only the members that LaunchDarklyClient.cs and FeatureFlags.cs call. No
// LaunchDarkly service is reachable, so, as the SDK does offline, a variation answers from the
// in-memory flag store, else with the caller's default. Nothing fills the store but a test. With
// no service to evaluate flags for a context, the context and configuration carry nothing.
using System;
using System.Collections.Concurrent;

namespace LaunchDarkly.Sdk
{
    public sealed class Context
    {
        public static ContextBuilder Builder(string key) => new();

        public sealed class ContextBuilder
        {
            public ContextBuilder Anonymous(bool anonymous) => this;

            public Context Build() => new();
        }
    }
}

namespace LaunchDarkly.Sdk.Client
{
    public sealed class Configuration
    {
        public static ConfigurationBuilder Builder(string mobileKey, ConfigurationBuilder.AutoEnvAttributes autoEnvAttributes) => new();
    }

    public sealed class ConfigurationBuilder
    {
        public enum AutoEnvAttributes { Enabled, Disabled }

        public ConfigurationBuilder GenerateAnonymousKeys(bool generateAnonymousKeys) => this;

        public Configuration Build() => new();
    }

    /// <summary>
    /// The flag values this process knows, by flag key.
    /// </summary>
    public static class OfflineFlagStore
    {
        public static readonly ConcurrentDictionary<string, object> Flags = new();
    }

    public sealed class LdClient : IDisposable
    {
        public static LdClient Instance { get; private set; }

        /// <summary>
        /// With no service to wait for, the client is ready at once.
        /// </summary>
        public static LdClient Init(Configuration config, Context context, TimeSpan maxWaitTime) => Instance = new LdClient();

        public int IntVariation(string key, int defaultValue = 0) => Variation(key, defaultValue);

        public bool BoolVariation(string key, bool defaultValue = false) => Variation(key, defaultValue);

        private static T Variation<T>(string key, T defaultValue) =>
            OfflineFlagStore.Flags.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;

        public void Dispose()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
