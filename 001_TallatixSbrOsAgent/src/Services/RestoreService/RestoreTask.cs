/*
 * Wraps a server task response as a restore job, reading restore mode, target path and
 * original-path flag from its task options on each access.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService;

internal class RestoreTask : AgentTask
{
    private readonly NextTaskResponse _nextTaskResponse;

    public RestoreMode RestoreMode => _nextTaskResponse.TaskOptions.RestoreMode ?? RestoreMode.Full;

    public string RestorePath => _nextTaskResponse.TaskOptions.RestorePath;

    /// <summary>
    /// A missing original-path flag counts as false.
    /// </summary>
    public bool RestoreOriginalPath => _nextTaskResponse.TaskOptions.RestoreWithOriginalPath ?? false;

    public RestoreTask(NextTaskResponse nextTaskResponse) : base(nextTaskResponse)
    {
        // Rejecting null options or mode here lets the properties dereference TaskOptions
        // directly.
        ArgumentNullException.ThrowIfNull(nextTaskResponse.TaskOptions);
        ArgumentNullException.ThrowIfNull(nextTaskResponse.TaskOptions.RestoreMode);

        _nextTaskResponse = nextTaskResponse;
    }
}
