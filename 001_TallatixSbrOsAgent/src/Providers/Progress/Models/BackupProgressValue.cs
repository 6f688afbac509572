/*
 * Holds the running backup totals and the failure counts not yet sent to the server.
 * UpdateProgress adds each incoming report into the totals and moves the report's failure counts
 * into the two delta fields. ToProgressRequest copies the totals and deltas into a request, and
 * ClearDelta subtracts what was sent.
 */
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.Progress.Models;

public class BackupProgressValue : IProgressValue<BackupProgressValue>
{
    private bool _isFilesystemScanned;
    public long FailedDirectoriesDelta { get; private set; }
    public long FailedFilesDelta { get; private set; }

    /// <summary>
    /// Set only on an incoming report. On the accumulating instance these stay 0, and failures are
    /// held in the delta fields instead.
    /// </summary>
    public long FailedDirectories { get; init; }

    public long FailedFiles { get; init; }

    public long TotalDirectories { get; set; }

    public long TotalFiles { get; set; }

    public long TotalSize { get; set; }

    public long DeduplicatedFiles { get; set; }

    public long ProcessedDirectories { get; set; }

    public long ProcessedFiles { get; set; }

    public int Percent
    {
        get
        {
            if (!_isFilesystemScanned)
                return 0;
            
            var total = this.TotalFiles;
            var processed = this.ProcessedFiles;
            if (total == 0)
                return 0;
            // Integer division truncates: 199 of 200 files gives 99, so 100 appears only once
            // every file is processed.
            return (int)(processed * 100 / total);
        }
    }

    public BackupTaskProgressRequest ToProgressRequest()
    {
        return new BackupTaskProgressRequest()
        {
            TotalDirectories = this.TotalDirectories,
            TotalFiles = this.TotalFiles,
            TotalSize = this.TotalSize,
            FailedDirectoriesDelta = this.FailedDirectoriesDelta,
            FailedFilesDelta = this.FailedFilesDelta
        };
    }

    public void ClearDelta()
    {
        FailedDirectoriesDelta = 0;
        FailedFilesDelta = 0;
    }

    /// <summary>
    /// Takes off only the deltas that the request sent; those added since it was built stay.
    /// </summary>
    public void ClearDelta(BackupTaskProgressRequest sent)
    {
        // GetValueOrDefault treats a null delta in the request as 0. Example: if 3 failed files
        // were sent and 2 more were reported during the send, FailedFilesDelta goes from 5 to 5 -
        // 3 = 2.
        FailedDirectoriesDelta -= sent.FailedDirectoriesDelta.GetValueOrDefault();
        FailedFilesDelta -= sent.FailedFilesDelta.GetValueOrDefault();
    }

    public void UpdateProgress(BackupProgressValue progress)
    {
        FailedDirectoriesDelta += progress.FailedDirectories;
        FailedFilesDelta += progress.FailedFiles;
        TotalDirectories += progress.TotalDirectories;
        TotalFiles += progress.TotalFiles;

        TotalSize += progress.TotalSize;
        DeduplicatedFiles += progress.DeduplicatedFiles;

        ProcessedDirectories += progress.ProcessedDirectories;
        ProcessedFiles += progress.ProcessedFiles;
    }

    public void SetFilesystemScanned()
    {
        _isFilesystemScanned = true;
    }
}
