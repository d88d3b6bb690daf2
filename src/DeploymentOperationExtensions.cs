using System;
using System.Threading;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace ArcInstaller
{
    internal static class DeploymentOperationExtensions
    {
        /// <summary>
        /// Hands each progress report on and blocks until the operation ends. The results of a failed
        /// deployment carry its ExtendedErrorCode.
        /// </summary>
        internal static DeploymentResult WaitForCompletion(this IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation, Action<DeploymentProgress> progress)
        {
            using var completed = new ManualResetEventSlim();
            operation.Progress = (_, args) => progress(args);
            operation.Completed = (_, _) => completed.Set();
            completed.Wait();
            return operation.GetResults();
        }
    }
}
