/*
 * Decides whether each filesystem object should be added, updated or skipped by the backup. It
 * checks the include and exclude rules, reads the object's current attributes, and compares them
 * with the record stored in the task context's database. Directories are checked against the rules
 * before their attributes are read. Files have their attributes read first, so files that vanished
 * or are unsupported return early with their info still attached. Rule paths and object paths are
 * compared in Unix form, and directories get a trailing slash on both sides.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.FilesystemPatternMatcher;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

internal class FilterBackup : IFilterBackup
{
    private readonly FilesystemPatternMatcher _patternMatcher;
    private readonly IFilesystemProvider _filesystemProvider;
    private readonly ITaskProcessingContext _taskContext;

    public FilterBackup(FilesystemPatternMatcher patternMatcher, IFilesystemProvider filesystemProvider, ITaskProcessingContext taskContext)
    {
        _patternMatcher = patternMatcher;
        _filesystemProvider = filesystemProvider;
        _taskContext = taskContext;
    }

    public async Task<FilteredObject> FilterAsync(List<RulePair> includeRules, List<RulePair> excludeRules,
        FileSystemInfoFascade fileSystemInfo, CancellationToken cancellationToken)
    {
        // An all-bits-set value counts as unreadable attributes. It must be tested first because
        // that value also has the Directory flag set and would otherwise go down the directory
        // path.
        if (fileSystemInfo.Attributes == (FileAttributes)(-1))
            return new FilteredObject(null, null, BackupAction.None);
        if (fileSystemInfo.Attributes.HasFlag(FileAttributes.Directory))
            return await FilterDirectoryAsync(includeRules, excludeRules, fileSystemInfo, cancellationToken);
        return await FilterFileAsync(includeRules, excludeRules, fileSystemInfo, cancellationToken);
    }

    private async Task<FilteredObject> FilterDirectoryAsync(List<RulePair> includeRules, List<RulePair> excludeRules,
        FileSystemInfoFascade directoryInfo, CancellationToken cancellationToken)
    {
        if (directoryInfo.IsDirectory == false)
            throw new InvalidOperationException("directoryInfo is not DirectoryInfo");

        // Checking the rules first means an excluded directory costs no filesystem or database
        // lookup.
        if (!ShouldDirectoryProcessMatchByPolicy(includeRules, excludeRules, directoryInfo.FullName.ToUnixPath()))
            return new FilteredObject(null, null, BackupAction.None);

        FilesystemAttributes? directoryAttributes;
        try
        {
            directoryAttributes = _filesystemProvider.GetFilesystemAttributes(directoryInfo);
        }
        catch (DirectoryNotFoundException e)
        {
            // Unlike a vanished file, a directory that disappears while its attributes are read is
            // still returned as Add, with null attributes.
            return new FilteredObject(directoryInfo, null, BackupAction.Add);
        }

        // Directories are looked up by their info object, while files are looked up by full name.
        var dbBackupDirectory = await _taskContext.Database.GetDirectoryInformationAsync(directoryInfo, cancellationToken);

        if (dbBackupDirectory == null) // Add new
            return new FilteredObject(directoryInfo, directoryAttributes, BackupAction.Add);

        var dbFilesystemAttributes = dbBackupDirectory.AttributesMetadata
            .ToFilesystemAttributes();
        // Update is returned when either the stored modification time differs at millisecond or
        // second precision, or the stored attributes differ from the current ones.
        if (!dbBackupDirectory.LastModificationUtc.EqualsMillisecondsOrSecondsPrecision(directoryInfo.LastWriteTimeUtc) ||
            dbFilesystemAttributes != directoryAttributes) // Update
            return new FilteredObject(directoryInfo, directoryAttributes, BackupAction.Update);

        return new FilteredObject(null, null, BackupAction.None);
    }

    private async Task<FilteredObject> FilterFileAsync(List<RulePair> includeRules, List<RulePair> excludeRules, FileSystemInfoFascade fileInfo,
                                                       CancellationToken cancellationToken)
    {
        if (fileInfo.IsFile == false)
            throw new InvalidOperationException("fileInfo is not FileInfo");

        FilesystemAttributes? fileAttributes;
        try
        {
            fileAttributes = _filesystemProvider.GetFilesystemAttributes(fileInfo);
        }
        catch (FileNotFoundException e)
        {
            // A file that vanished is skipped but keeps its info, so callers still see which
            // object it was.
            return new FilteredObject(fileInfo, null, BackupAction.None);
        }

        // Unsupported files are skipped before the rules are checked, and they carry their
        // attributes so the reason is visible.
        if (fileAttributes is { IsSupported: false })
            return new FilteredObject(fileInfo, fileAttributes, BackupAction.None);

        if (!ShouldFileProcessedMatchByPolicy(includeRules, excludeRules, fileInfo.FullName.ToUnixPath()))
            return new FilteredObject(fileInfo, fileAttributes, BackupAction.None);

        var dbBackupFile = await _taskContext.Database.GetFileInformationAsync(fileInfo.FullName, cancellationToken);

        if (dbBackupFile == null) // Add new
            return new FilteredObject(fileInfo, fileAttributes, BackupAction.Add);

        var dbFilesystemAttributes = dbBackupFile.AttributesMetadata
            .ToFilesystemAttributes();

        // Only the comparison is guarded: on failure, both the stored and current values are
        // logged before the exception is rethrown with its stack intact.
        try
        {
            if (!dbBackupFile.LastModificationUtc.EqualsMillisecondsOrSecondsPrecision(fileInfo.LastWriteTimeUtc) ||
                dbFilesystemAttributes != fileAttributes) // Update
                return new FilteredObject(fileInfo, fileAttributes, BackupAction.Update);

            return new FilteredObject(fileInfo, fileAttributes, BackupAction.None);
        }
        catch (Exception e)
        {
            _taskContext.Logger.Error(nameof(FilterBackup), nameof(FilterFileAsync),
                e,
                "Can't filter object '{Path}'. Objects: '{@DbBackupFile}', '{@FileInfo}', '{@DbAttributes}', '{@FileAttributes}'",
                fileInfo.FullName, dbBackupFile, fileInfo, dbFilesystemAttributes, fileAttributes);
            throw;
        }
    }

    public bool ShouldDirectoryProcessMatchByPolicy(List<RulePair> includeRules, List<RulePair> excludeRules, string path)
    {
        // A slash is appended to both the rule directory and the path. For example, rule "/dev"
        // and path "/dev" are compared as "/dev/" and "/dev/".
        return ShouldFilesystemObjectProcessMatchByPolicy(includeRules, excludeRules,
            p => p.Directory + "/",
            path.ToUnixPath() + "/", // Add / to match /dev vs /dev/
            true);
    }

    public bool ShouldFileProcessedMatchByPolicy(List<RulePair> includeRules, List<RulePair> excludeRules, string path)
    {
        return ShouldFilesystemObjectProcessMatchByPolicy(includeRules, excludeRules,
            p => p.Directory + "/" + p.Extension,
            path.ToUnixPath(),
            false);
    }

    private bool ShouldFilesystemObjectProcessMatchByPolicy(List<RulePair> includeRules, List<RulePair> excludeRules,
        Func<RulePair, string> patternSelector, string path, bool isDirectory)
    {
        // At least one include rule must match, so an empty include list rejects every path. Any
        // matching exclude rule then overrides the include.
        if (!includeRules.Any(include => _patternMatcher.Match(patternSelector(include), path, isDirectory)))
            return false;

        if (excludeRules.Any(exclude => _patternMatcher.Match(patternSelector(exclude), path, isDirectory)))
            return false;

        return true;
    }
}
