/*
 * Applies a change in include or exclude rules to a backup task over the given backup paths.
 */
using Tallatix.Sbr.OsAgent.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors
{
    interface IRuleChangedProcessor
    {
        Task ProcessRuleChangeAsync(BackupTask backupTask, List<RulePair> includeRules, List<RulePair> excludeRules, List<string> pathsToBackup, CancellationToken cancellationToken);
    }
}
