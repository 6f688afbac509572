/*
 * Removes database records for directories and files that newer backup rules no longer cover. The
 * work runs only when the task's rule modification date is later than the date stored in the
 * database, and nothing happens when no date is stored. Directories come first: rejected
 * directories are collected so that only top-most paths remain, and each is deleted recursively.
 * Files are then checked one by one and deleted individually, and every deletion adds one to a
 * total and a processed counter.
 */
using System.Collections.Concurrent;
using Serilog;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors;

internal class RuleChangedProcessor : IRuleChangedProcessor
{
    private readonly ITaskProcessingContext _taskContext;
    private readonly IFilterBackup _filterBackup;
    private readonly IBackupProgressProvider _progressProvider;

    /// <summary>
    /// Holds directory paths in Unix form and drops any path lying under one it already holds, so
    /// nested directories are left to their ancestor's recursive delete.
    /// </summary>
    private class TopPathResolver
    {
        public HashSet<string> Items { get; } = new();

        public void Remove(string path)
        {
            Items.Remove(path);
        }

        public void Add(string path)
        {
            // Ancestry is a case-insensitive prefix test ending at a separator, checked only
            // against items already added. With '/a' held, '/a/b' is skipped while '/ab' is added.
            if (Items.Any(parent => path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase)) == false)
            {
                Items.Add(path);
            }
        }
    }

    public RuleChangedProcessor(ITaskProcessingContext taskContext, IFilterBackup filterBackup, IBackupProgressProvider progressProvider)
    {
        _taskContext = taskContext;
        _filterBackup = filterBackup;
        _progressProvider = progressProvider;
    }

    public async Task ProcessRuleChangeAsync(BackupTask backupTask, List<RulePair> includeRules, List<RulePair> excludeRules, List<string> pathsToBackup, CancellationToken cancellationToken)
    {
        // A false result skips both the directory and the file pass.
        if (!await ShouldBeProcessedAsync(backupTask, cancellationToken))
            return;

        await ProcessDirectories(includeRules, excludeRules, pathsToBackup, cancellationToken);
        await ProcessFiles(includeRules, excludeRules, cancellationToken);
    }

    private async Task ProcessDirectories(List<RulePair> includeRules, List<RulePair> excludeRules, List<string> pathsToBackup, CancellationToken cancellationToken)
    {
        var topPathResolver = new TopPathResolver();

        await foreach (var backupDirectory in _taskContext.Database.GetAllDirectoriesAsync(cancellationToken))
        {
            // Paths are put in Unix form so that the '/' tests work the same on every platform. On
            // Windows the drive root 'C:/' becomes 'C:'.
            var backupDirectoryPath = NormalizeEndings(backupDirectory.Path.ToUnixPath());

            // A directory is queued only when the policy rejects it and it is neither a backup
            // path nor an ancestor of one. A recursive delete of an ancestor would also remove the
            // records under an included path.
            if (_filterBackup.ShouldDirectoryProcessMatchByPolicy(includeRules, excludeRules, backupDirectoryPath) == false
                && IsRootFolderOfAnyInclude(pathsToBackup, backupDirectoryPath) == false)
            {
                topPathResolver.Add(backupDirectoryPath);
            }
        }

        // On Windows the Unix-form paths are converted back before the delete call; elsewhere they
        // pass through unchanged.
        foreach (var backupDirectoryPath in topPathResolver.Items.Select(s => OperatingSystem.IsWindows() ? s.ToWindowsPath() : s))
        {
            _taskContext.Logger.Debug(nameof(RuleChangedProcessor), nameof(ProcessRuleChangeAsync), "Directory to delete '{BackupDirectoryPath}'", backupDirectoryPath);

            // The total is raised before the delete and the processed count after it, so a delete
            // that throws leaves the total one ahead.
            _progressProvider.ReportProgress(new BackupProgressValue { TotalDirectories = 1 });

            await _taskContext.Database.DeleteDirectoryRecursiveAsync(backupDirectoryPath, cancellationToken);

            _progressProvider.ReportProgress(new BackupProgressValue { ProcessedDirectories = 1 });
        }
    }

    private async Task ProcessFiles(List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken)
    {
        await foreach (var backupFile in _taskContext.Database.GetAllFilesAsync(cancellationToken))
        {
            // The policy sees the name joined with the platform separator, not a Unix-normalized
            // path.
            var fullName = Path.Combine(backupFile.Path, backupFile.Filename);
            if (_filterBackup.ShouldFileProcessedMatchByPolicy(includeRules, excludeRules, fullName) == false)
            {
                _taskContext.Logger.Debug(nameof(RuleChangedProcessor), nameof(ProcessRuleChangeAsync), "File to delete '{BackupDirectoryPath}'", fullName);

                _progressProvider.ReportProgress(new BackupProgressValue { TotalFiles = 1 });

                await _taskContext.Database.DeleteFileAsync(backupFile.Path, backupFile.Filename, cancellationToken);

                _progressProvider.ReportProgress(new BackupProgressValue { ProcessedFiles = 1 });
            }
        }
    }

    private async Task<bool> ShouldBeProcessedAsync(BackupTask backupTask, CancellationToken cancellationToken)
    {
        var lastDateTime = await _taskContext.Database.GetPropertyValueAsync<DateTimeOffset>(PropertyKey.BackupRuleModifiedAt, cancellationToken);
        // A stored date that is not strictly older than the task's skips the run. For example,
        // with 10:00 stored, a task date of 10:00 skips and 11:00 proceeds.
        if (lastDateTime == null || backupTask.RuleModificationDate <= lastDateTime)
        {
            _taskContext.Logger.Debug(nameof(RuleChangedProcessor), nameof(ProcessRuleChangeAsync), "Rule is not changed");
            return false;
        }

        return true;
    }

    /// <summary>
    /// On Windows, a drive root such as "C:/" (the path is in Unix form here) of length 3 loses its
    /// trailing separator. Other paths are returned unchanged.
    /// </summary>
    private static string NormalizeEndings(string path)
    {
        var result = path;

        if (OperatingSystem.IsWindows() && result.Length == 3 && result.EndsWith('/'))
            result = result.TrimEnd('/');
        
        return result;
    }

    private static bool IsRootFolderOfAnyInclude(List<string> pathsToBackup, string backupDirectoryPath)
    {
        // A case-sensitive prefix test up to a separator, so "/data" matches a root of "/data/x"
        // but not of "/database".
        return pathsToBackup.Any(w => w == backupDirectoryPath || w.StartsWith(backupDirectoryPath.TrimEnd('/') + "/"));
    }
}
