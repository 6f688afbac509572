/*
 * Checks that the backup and restore progress providers keep progress reported while a send is
 * waiting on the server, and send it with the next send. WaitingServer stands in for
 * IServerService: each call records its request and returns a task that stays pending until the
 * test completes Release. The test reports, starts a send, reports again while that send is
 * blocked, releases it, then sends again. It expects the two requests to carry exactly the two
 * reported values, in that order.
 */
using System.Reflection;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The progress providers' sends, with progress reported while a send waits on the server.
/// </summary>
public class ProgressTests
{
    /// <summary>
    /// A server whose progress calls record their request and wait until released.
    /// </summary>
    public class WaitingServer : DispatchProxy
    {
        public List<object> Sent { get; } = [];
        /// <summary>
        /// Continuations run asynchronously, so SetResult does not run the provider's remaining
        /// send code inline on the test thread.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Every call gets the same Release task, so once it is completed, later calls such as the
        /// final sends finish at once.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Sent.Add(args![0]!);
            return Release.Task;
        }
    }

    [Fact]
    public async Task ProgressReportedDuringASend_GoesOutWithTheNext()
    {
        var context = new TaskProcessingContext(new AppLogger(), new ErrorHandler());
        // DispatchProxy.Create returns a generated type that derives from WaitingServer, so the
        // test reaches Sent and Release by casting through object.
        var backupServer = DispatchProxy.Create<IServerService, WaitingServer>();
        var restoreServer = DispatchProxy.Create<IServerService, WaitingServer>();
        using var backup = new BackupProgressProvider(backupServer, context, new ConfigurationProvider());
        using var restore = new RestoreProgressProvider(context, new ConfigurationProvider(), restoreServer);

        backup.ReportProgress(new BackupProgressValue { FailedFiles = 1 });
        restore.ReportProgress(new RestoreProgressValue { ProcessedFiles = 1 });
        // The sends are started but not awaited: both stay blocked on Release while the next
        // reports arrive.
        var sends = new[] { backup.SendProgressAsync(CancellationToken.None), restore.SendProgressAsync(CancellationToken.None) };
        backup.ReportProgress(new BackupProgressValue { FailedFiles = 2 });
        restore.ReportProgress(new RestoreProgressValue { ProcessedFiles = 2 });
        ((WaitingServer)(object)backupServer).Release.SetResult();
        ((WaitingServer)(object)restoreServer).Release.SetResult();
        await Task.WhenAll(sends);
        await backup.SendProgressAsync(CancellationToken.None);
        await restore.SendProgressAsync(CancellationToken.None);

        // Expected deltas are 1 then 2: the second request carries exactly the value reported
        // while the first request was pending.
        Assert.Equal([1L, 2L], ((WaitingServer)(object)backupServer).Sent.Select(r => ((BackupTaskProgressRequest)r).FailedFilesDelta!.Value));
        Assert.Equal([1L, 2L], ((WaitingServer)(object)restoreServer).Sent.Select(r => ((RestoreTaskProgressRequest)r).SuccessfulFilesDelta!.Value));
    }
}
