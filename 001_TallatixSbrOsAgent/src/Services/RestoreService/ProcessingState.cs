/*
 * Per-file counters shared by the restore and confirmation stages.
 */
namespace Tallatix.Sbr.OsAgent.Services.RestoreService;

internal class ProcessingState
{
    public bool LastBatchReceived { get; set; }

    public int PendingItems { get; set; }
}
