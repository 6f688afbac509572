using Tallatix.Sbr.OsAgent.Providers.Progress.Models;

namespace Tallatix.Sbr.OsAgent.Providers.Progress;

/// <summary>
/// Collects the progress of a backup and sends it to the server every SendProgressInterval.
/// </summary>
internal interface IBackupProgressProvider : IProgressProvider
{
    Func<string> DebugLogFunc { get; set; }

    void SetFilesystemScanned();

    void ReportProgress(BackupProgressValue progress);
}
