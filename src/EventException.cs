/*
 * Adds the user's type tag and hashed id to a Sentry event before it is sent, blocking on a shared
 * lookup task.
 */
using System;

namespace ArcInstaller;

static class EventException
{
    internal static void SetUser(this Sentry.SentryEvent sentryEvent)
    {
        // Events whose exception carries this flag skip the lookup, so a failed lookup is reported
        // only once rather than again from its own event.
        if (sentryEvent.Exception?.Data["FailedToGetUser"] is null)
        {
            try
            {
                (var userType, var userId) = SentryHelpers.GetUserTask.GetAwaiter().GetResult();

                sentryEvent.SetTag("UserType", userType.ToString());
                sentryEvent.User = new()
                {
                    Id = userId
                };
            }
            catch (Exception ex)
            {
                ex.Data["FailedToGetUser"] = true;  // Avoid an infinite loop

                Sentry.SentrySdk.CaptureException(ex);
            }
        }
    }
}
