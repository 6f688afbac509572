/*
 * Handles deleted objects under include and exclude rules, either by a general scan or from a
 * caller-supplied async stream of paths.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors
{
    interface IDeletedObjectsProcessor
    {
        Task ProcessDeletedObjectsAsync(List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken);
        /// <summary>
        /// The paths arrive as an async stream, so a large set can be handled without loading it
        /// all first.
        /// </summary>
        Task ProcessDeletedObjectsByPathAsync(IAsyncEnumerable<string> paths, List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken);
    }
}
