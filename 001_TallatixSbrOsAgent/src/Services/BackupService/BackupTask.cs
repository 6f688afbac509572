/*
 * Wraps a next-task response as a backup task and reads every setting from it on each access, not
 * at construction. Missing required values throw only when read, while optional ones fall back to
 * defaults.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

internal class BackupTask : AgentTask
{
    private readonly NextTaskResponse _nextTaskResponse;
    public string RootGuid => _nextTaskResponse.RootGuid ?? throw new InvalidOperationException("Missing root guid");
    public NextTaskResponseBackupPolicyDTO BackupPolicy => _nextTaskResponse.BackupPolicy ?? throw new InvalidOperationException("Missing backup policy");
    public bool ForceFullBackup => _nextTaskResponse.TaskOptions?.ForceFullBackup ?? false;
    public VssFallbackOption VssFallbackOption => _nextTaskResponse.BackupPolicy?.VssFallbackOption ?? default;
    public bool ChecksumComparison => _nextTaskResponse.BackupPolicy?.ChecksumComparison ?? true;
    /// <summary>
    /// Only the first rule's RuleModifiedAt is used, read as Unix milliseconds. A missing rule
    /// list, empty list or unset value throws.
    /// </summary>
    public DateTimeOffset RuleModificationDate => DateTimeOffset.FromUnixTimeMilliseconds(BackupPolicy.Rules?.FirstOrDefault()?.RuleModifiedAt ?? throw new InvalidOperationException("RuleModifiedAt is not set"));
    /// <summary>
    /// Stays null when the response carries no database timestamp.
    /// </summary>
    public DateTimeOffset? DatabaseTimestamp => _nextTaskResponse.AgentDbTimestamp != null ? DateTimeOffset.FromUnixTimeMilliseconds(_nextTaskResponse.AgentDbTimestamp!.Value): null;

    public BackupTask(NextTaskResponse nextTaskResponse)
        : base(nextTaskResponse)
    {
        _nextTaskResponse = nextTaskResponse;
    }
}
