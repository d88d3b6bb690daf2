/*
 * Checks that installer errors sent through SentryHelpers reach a Sentry receiver with the
 * expected tags and fingerprints. The local release server acts as that receiver: its POST handler
 * queues each envelope body, gunzipped if needed. Events then picks out the line after each event
 * item header and parses it as JSON.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Sentry;
using Xunit;

namespace ArcInstaller.Tests;

public class SentryTests : InstallTestBase
{
    /// <summary>
    /// The events that reached the receiver, from the envelopes posted to it.
    /// </summary>
    private JsonElement[] Events() => Server.Posted
        .SelectMany(envelope => envelope.Split('\n').Zip(envelope.Split('\n').Skip(1)))
        .Where(pair => pair.First.Contains("\"type\":\"event\""))
        .Select(pair => JsonDocument.Parse(pair.Second).RootElement)
        .ToArray();

    [Fact]
    public async Task InstallerErrorsAreTaggedAndGrouped()
    {
        InstallerData.sentryDsn = $"http://public@{Server.BaseUrl["http://".Length..]}/1";
        try
        {
            SentryHelpers.InitSentry();
            // Tagged as an App Installer error; the arguments false and true then show up as
            // ProblemReported False and IsSilentInstall True.
            var deploymentError = new HResultException(0x80073CF0u);
            deploymentError.Data["AppInstallerError"] = true;

            await SentryHelpers.CaptureInstallerError(deploymentError, false, true);
            // With the default arguments, the event is tagged ProblemReported True and
            // IsSilentInstall False.
            await SentryHelpers.CaptureInstallerError(new InvalidOperationException("other"));

            var events = Events();
            Assert.Equal(2, events.Length);
            var tags = events[0].GetProperty("tags");
            Assert.Equal("False", tags.GetProperty("ProblemReported").GetString());
            Assert.Equal("True", tags.GetProperty("IsSilentInstall").GetString());
            Assert.Equal("True", tags.GetProperty("AppInstallerError").GetString());
            // An HResultException is grouped by its type and hex code; the other error is grouped
            // by type alone.
            Assert.Equal(["ArcInstaller.HResultException", "0x80073CF0"], events[0].GetProperty("fingerprint").EnumerateArray().Select(e => e.GetString()));

            tags = events[1].GetProperty("tags");
            Assert.Equal("True", tags.GetProperty("ProblemReported").GetString());
            Assert.Equal("False", tags.GetProperty("IsSilentInstall").GetString());
            Assert.False(tags.TryGetProperty("AppInstallerError", out _));
            Assert.Equal(["System.InvalidOperationException"], events[1].GetProperty("fingerprint").EnumerateArray().Select(e => e.GetString()));
        }
        finally
        {
            // Closes the SDK and clears the shared DSN before the base class disposes the server.
            SentrySdk.Close();
            InstallerData.sentryDsn = "";
        }
    }
}
