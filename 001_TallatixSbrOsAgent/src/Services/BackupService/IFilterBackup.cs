/*
 * Defines policy checks for backup: an async filter that turns a file-system entry into a filtered
 * result, and synchronous path checks for directories and files.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

internal interface IFilterBackup
{
    Task<FilteredObject> FilterAsync(List<RulePair> includeRules, List<RulePair> excludeRules, FileSystemInfoFascade fileSystemInfo, CancellationToken cancellationToken);
    /// <summary>
    /// Directories and files have separate path checks, so the two kinds of path can be matched
    /// differently.
    /// </summary>
    bool ShouldDirectoryProcessMatchByPolicy(List<RulePair> includeRules, List<RulePair> excludeRules, string path);
    bool ShouldFileProcessedMatchByPolicy(List<RulePair> includeRules, List<RulePair> excludeRules, string path);
}
