// Stand-in for the LaunchDarkly client SDK (LaunchDarkly.ClientSdk), which the package registry
// here does not serve: only the members that LaunchDarklyClient.cs and FeatureFlags.cs call. No
// LaunchDarkly service is reachable, so, as the SDK does offline, a variation answers from the
// in-memory flag store, else with the caller's default. Nothing fills the store but a test.
using System;
using System.Collections.Concurrent;

namespace LaunchDarkly.Sdk
{
    public sealed class Context
    {
        public string Key { get; private init; }
        public bool Anonymous { get; private init; }

        public static ContextBuilder Builder(string key) => new(key);

        public sealed class ContextBuilder
        {
            private readonly string key;
            private bool anonymous;

            internal ContextBuilder(string key) => this.key = key;

            public ContextBuilder Anonymous(bool anonymous)
            {
                this.anonymous = anonymous;
                return this;
            }

            public Context Build() => new() { Key = key, Anonymous = anonymous };
        }
    }
}

namespace LaunchDarkly.Sdk.Client
{
    public sealed class Configuration
    {
        public string MobileKey { get; private init; }
        public bool GenerateAnonymousKeys { get; private init; }

        public static ConfigurationBuilder Builder(string mobileKey, ConfigurationBuilder.AutoEnvAttributes autoEnvAttributes) =>
            new(mobileKey);

        internal static Configuration Create(string mobileKey, bool generateAnonymousKeys) =>
            new() { MobileKey = mobileKey, GenerateAnonymousKeys = generateAnonymousKeys };
    }

    public sealed class ConfigurationBuilder
    {
        public enum AutoEnvAttributes { Enabled, Disabled }

        private readonly string mobileKey;
        private bool generateAnonymousKeys;

        internal ConfigurationBuilder(string mobileKey) => this.mobileKey = mobileKey;

        public ConfigurationBuilder GenerateAnonymousKeys(bool generateAnonymousKeys)
        {
            this.generateAnonymousKeys = generateAnonymousKeys;
            return this;
        }

        public Configuration Build() => Configuration.Create(mobileKey, generateAnonymousKeys);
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

        public Context Context { get; }

        private LdClient(Context context) => Context = context;

        /// <summary>
        /// With no service to wait for, the client is ready at once. An anonymous context gets a
        /// generated key when the configuration asks for one.
        /// </summary>
        public static LdClient Init(Configuration config, Context context, TimeSpan maxWaitTime)
        {
            if (config.GenerateAnonymousKeys && context.Anonymous)
            {
                context = Context.Builder(Guid.NewGuid().ToString()).Anonymous(true).Build();
            }
            return Instance = new LdClient(context);
        }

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
