/*
 * Groups package deployment operations and pending downloads so they can be cancelled, checked and
 * awaited as one unit. Each added operation is registered on one shared cancellation source, so a
 * single Cancel call reaches all of them. Downloads remove themselves from the list once they
 * report completion. Status merges every status into one value. WaitForCompletion awaits the
 * operations one after another and yields each result, or throws the result's extended error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace ArcInstaller;

class InstallOperationGroup
{
    CancellationTokenSource CancellationSource { get; set; } = new CancellationTokenSource();
    List<IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>> operations = [];
    List<DownloadedPackage> downloads = [];

    internal InstallOperationGroup()
    {
    }

    internal void AddDownloadPackage(DownloadedPackage download)
    {
        downloads.Add(download);
        download.DownloadCompleted += (sender, args) =>
        {
            // Finished downloads leave the list, so Status weighs only the downloads still
            // outstanding.
            downloads.Remove(sender);
        };
    }

    internal void AddOperation(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation)
    {
        operations.Add(operation);
        // If the source has already been cancelled, Register runs the callback at once, so an
        // operation added after Cancel is cancelled immediately.
        CancellationSource.Token.Register(() => operation.Cancel());
    }

    /// <summary>
    /// Error beats Started, and Started beats Canceled. For example, {Completed, Started, Canceled}
    /// gives Started. An empty group, or one where everything completed, gives Completed.
    /// </summary>
    internal AsyncStatus Status => operations.Select(op => op.Status).Concat(downloads.Select(d => d.Status)) switch
    {
        var ops when ops.Any(status => status == AsyncStatus.Error) => AsyncStatus.Error,
        var ops when ops.Any(status => status == AsyncStatus.Started) => AsyncStatus.Started,
        var ops when ops.Any(status => status == AsyncStatus.Canceled) => AsyncStatus.Canceled,
        _ => AsyncStatus.Completed,
    };

    internal void Cancel()
    {
        CancellationSource.Cancel();
    }

    internal async IAsyncEnumerable<DeploymentResult> WaitForCompletion(Action<DeploymentProgress> progress)
    {
        // Operations are awaited in the order they were added. Iteration stops at the first one
        // that throws.
        foreach (var operation in operations)
        {
            var deploymentResult = await Task.Run(() =>
            {
                // Task.Run moves the wait off the caller's thread, and the progress callback is
                // passed straight through.
                var result = operation.WaitForCompletion(progress);
                if (result.ExtendedErrorCode != null)
                {
                    // The data flag marks the exception as coming from a deployment result, so
                    // catching code can recognise it.
                    result.ExtendedErrorCode.Data.Add("AppInstallerError", true);
                    throw result.ExtendedErrorCode;
                }
                return result;
            });
            yield return deploymentResult;
        }
    }

    internal CancellationToken CancellationToken => CancellationSource.Token;
}
