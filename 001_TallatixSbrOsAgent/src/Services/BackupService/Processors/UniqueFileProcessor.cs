/*
 * Tracks the full names of files being processed in a lock-guarded set, so that a name passes only
 * once until it is released. The filesystem source emits a file only when marking it succeeds.
 */
using Serilog;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors;

internal class UniqueFileProcessor : IUniqueFileProcessor
{
    private readonly ITaskProcessingContext _taskContext;
    private readonly HashSet<string> _uniqueFiles = new();

    public UniqueFileProcessor(ITaskProcessingContext taskContext)
    {
        _taskContext = taskContext;
    }

    /// <summary>
    /// Returns true for a newly added name. A repeated name returns false and logs a warning until
    /// UnmarkProcessingFile removes it.
    /// </summary>
    public bool MarkProcessingFile(string fullName)
    {
        var result = true;
        lock (_uniqueFiles)
        {
            result = _uniqueFiles.Add(fullName);
        }

        if (result == false)
        {
            _taskContext.Logger.Warning(nameof(UniqueFileProcessor), nameof(MarkProcessingFile), "File '{FullName}' is currently being processed. Skip duplicate.", fullName);
        }

        return result;
    }

    public void UnmarkProcessingFile(string fullName)
    {
        lock (_uniqueFiles)
        {
            _uniqueFiles.Remove(fullName);
        }
    }
}
