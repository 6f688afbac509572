/*
 * Defines a backup data source that feeds an Akka Streams pipeline with file-system entries, each
 * paired with its global include rules, and separately processes deleted objects under include and
 * exclude rules.
 */
using Akka.Streams.Dsl;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources
{
    interface IBackupDataSource
    {
        string Description { get; }
        /// <summary>
        /// Akka.NotUsed as the materialized value means running this source produces no result
        /// beyond the elements it emits.
        /// </summary>
        Source<(FileSystemInfoFascade fileSystemInfo, List<RulePair> globalIncludeRules), Akka.NotUsed> CreateSource(IReadOnlyList<BackupService.DirectoryWithIncludes> pathsToBackup, CancellationToken cancellationToken);
        Task ProcessDeletedObjectsAsync(List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken);
    }
}
