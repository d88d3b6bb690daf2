/*
 * Tags a Sentry scope with a named Windows service's current status, or records a breadcrumb when
 * the query fails.
 */
using Sentry;
using System;

namespace ArcInstaller;

static class ScopeExtension
{
    internal static void AddServiceStatus(this Scope scope, string serviceName)
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(serviceName);

            scope.SetTag($"{serviceName} Status", $"{controller.Status}");
        }
        catch (Exception ex)
        {
            // Any failure is recorded here instead of propagating out of the scope callback.
            scope.AddBreadcrumb($"Query for service {serviceName} failed: {ex.Message}", level: BreadcrumbLevel.Info);
        }
    }
}
