/*
 * Accumulates restore progress for periodic reporting, keeping both running counts and deltas not
 * yet sent. UpdateProgress adds processed counts to both the running counts, which drive Percent,
 * and the deltas, which go into the request. Failures go only to the deltas. Totals are not
 * summed; each is raised to the largest value any report carries.
 */
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.Progress.Models;

public class RestoreProgressValue : IProgressValue<RestoreProgressValue>
{
    public long FailedDirectoriesDelta { get; private set; }
    public long FailedFilesDelta { get; private set; }


    public long ProcessedDirectoriesDelta { get; private set; }

    public long ProcessedFilesDelta { get; private set; }
    public long SuccessfulSizeDelta { get; private set; }

    /// <summary>
    /// Filled only on incoming reports. The accumulating instance moves them into the failure
    /// deltas.
    /// </summary>
    public long FailedDirectories { get; init; }

    public long FailedFiles { get; init; }

    public long TotalDirectories { get; set; }

    public long TotalFiles { get; set; }

    public long ProcessedDirectories { get; set; }

    public long ProcessedFiles { get; set; }

    public long ProcessedSize { get; set; }

    /// <summary>
    /// Processed deltas are sent as the request's successful counts, so the server receives only
    /// what changed since the last completed send, not running totals.
    /// </summary>
    public RestoreTaskProgressRequest ToProgressRequest()
    {
        return new RestoreTaskProgressRequest()
        {
            FailedDirectoriesDelta = this.FailedDirectoriesDelta,
            FailedFilesDelta = this.FailedFilesDelta,
            SuccessfulDirectoriesDelta = this.ProcessedDirectoriesDelta,
            SuccessfulFilesDelta = this.ProcessedFilesDelta,
            SuccessfulSizeDelta = this.SuccessfulSizeDelta
        };
    }

    public int Percent
    {
        get
        {
            // Directories and files count equally. Example: 10 directories and 90 files, with 30
            // and 20 of them processed, gives 50 * 100 / 100 = 50 percent.
            var total = TotalDirectories + TotalFiles;
            var processed = ProcessedDirectories + ProcessedFiles;
            if (total == 0)
                return 0;
            return (int)(processed * 100 / total);
        }
    }

    public void ClearDelta()
    {
        FailedDirectoriesDelta = 0;
        FailedFilesDelta = 0;
        ProcessedDirectoriesDelta = 0;
        ProcessedFilesDelta = 0;
        SuccessfulSizeDelta = 0;
    }

    /// <summary>
    /// Takes off only the deltas that the request sent; those added since it was built stay.
    /// </summary>
    public void ClearDelta(RestoreTaskProgressRequest sent)
    {
        FailedDirectoriesDelta -= sent.FailedDirectoriesDelta.GetValueOrDefault();
        FailedFilesDelta -= sent.FailedFilesDelta.GetValueOrDefault();
        ProcessedDirectoriesDelta -= sent.SuccessfulDirectoriesDelta.GetValueOrDefault();
        ProcessedFilesDelta -= sent.SuccessfulFilesDelta.GetValueOrDefault();
        SuccessfulSizeDelta -= sent.SuccessfulSizeDelta.GetValueOrDefault();
    }

    public void UpdateProgress(RestoreProgressValue progress)
    {
        FailedDirectoriesDelta += progress.FailedDirectories;
        FailedFilesDelta += progress.FailedFiles;

        // Keeping the larger value means a report carrying a smaller or zero total never lowers
        // the totals already known.
        if (TotalDirectories < progress.TotalDirectories) //should be just one thread doing every time
            this.TotalDirectories = progress.TotalDirectories;
        if (TotalFiles < progress.TotalFiles)
            this.TotalFiles = progress.TotalFiles;

        ProcessedDirectoriesDelta += progress.ProcessedDirectories;
        ProcessedFilesDelta += progress.ProcessedFiles;
        SuccessfulSizeDelta += progress.ProcessedSize;

        // Running counts are kept separate from the deltas because ClearDelta empties only the
        // deltas, while Percent needs the full counts.
        ProcessedDirectories += progress.ProcessedDirectories;
        ProcessedFiles += progress.ProcessedFiles;
        ProcessedSize += progress.ProcessedSize;
    }
}
