/*
 * Runs one backup task. It prepares the filesystem provider and the local database, works out the
 * root directories and the include and exclude rules from the policy, then runs one or more
 * scan-and-send rounds. In each round, RunBackup runs two Akka.Streams pipelines at once: one
 * scans the filesystem into a send channel, and the other reads that channel, creates missing
 * parent directories on the server, hashes files and sends metadata and content. Directory guids
 * live in a per-round cache that starts with the root guid and is filled from the database or from
 * server replies. Directories the server reports as missing can add paths for a further round, and
 * the shared Flows object is reset between rounds.
 */
using System.Diagnostics;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Supervision;
using Microsoft.FeatureManagement;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Infrastructure.Streams;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;
using Tallatix.Sbr.OsAgent.Providers.FeatureToggle;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.Hash;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Services.BackupService.DataSources;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

internal class BackupService : IBackupService
{
    private readonly IFilesystemProvider _fileSystemProvider;
    private readonly IServerService _serverService;
    private readonly ITaskProcessingContext _taskContext;
    /// <summary>
    /// Shared stream stages plus the channel between scanning and sending; it holds per-round state
    /// such as the no-more-files signal, hence the Reset after every round in BackupAsync.
    /// </summary>
    private readonly Flows _flows;
    private readonly ActorSystem _actor;
    private readonly IBackupProgressProvider _progressProvider;
    private readonly IChecksumCalculator _checksumCalculator;
    /// <summary>
    /// Receives parent guids the server answered ObjectNotFound for, and after each round works out
    /// which paths still need scanning.
    /// </summary>
    private readonly IMissingParentProcessor _missingParentProcessor;
    private readonly IRuleChangedProcessor _ruleChangedProcessor;
    private readonly IFeatureManager _featureManager;
    private readonly IMetadataRecoveryProcessor _metadataRecoveryProcessor;
    private readonly IBackupDataSourceFactory _backupDataSourceFactory;
    
    public BackupService(IServerService serverService, IFilesystemProvider fileSystemProvider, ActorSystem actor, Flows flows, ITaskProcessingContext taskContext, IBackupProgressProvider progressProvider, IChecksumCalculator checksumCalculator,
        IMissingParentProcessor missingParentProcessor, IRuleChangedProcessor ruleChangedProcessor, IFeatureManager featureManager, IMetadataRecoveryProcessor metadataRecoveryProcessor, IBackupDataSourceFactory backupDataSourceFactory)
    {
        _serverService = serverService;
        _fileSystemProvider = fileSystemProvider;
        _actor = actor;
        _flows = flows;
        _taskContext = taskContext;
        _progressProvider = progressProvider;
        _checksumCalculator = checksumCalculator;
        _missingParentProcessor = missingParentProcessor;
        _ruleChangedProcessor = ruleChangedProcessor;
        _featureManager = featureManager;
        _metadataRecoveryProcessor = metadataRecoveryProcessor;
        _backupDataSourceFactory = backupDataSourceFactory;
    }

    public TaskStateType DefaultTaskStateType => TaskStateType.PartialSuccess;

    /// <summary>
    /// Steps run in a fixed order: init, optional database wipe or metadata recovery, planning,
    /// rule-change handling, deletions, then the backup rounds. Exceptions propagate to the caller,
    /// but the finally block still records a timestamp when recovery is enabled.
    /// </summary>
    public async Task BackupAsync(BackupTask backupTask, CancellationToken cancellationToken)
    {
        try
        {
            // The provider is initialised with the task before any filesystem call below uses it.
            await _fileSystemProvider.InitializeAsync(backupTask, cancellationToken);

            // A forced full backup empties the local database, so the next condition skips
            // metadata recovery in that case.
            if (backupTask.ForceFullBackup)
            {
                await BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(BackupService), nameof(BackupAsync),
                    "cleaning database", () => _taskContext.Database.CleanDatabaseAsync(cancellationToken));
            }

            if (!backupTask.ForceFullBackup && await _featureManager.IsEnabledAsync(FeatureToggleId.MetadataRecovery))
            {
                await BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(BackupService), nameof(BackupAsync),
                    "Processing metadata recovery", () => _metadataRecoveryProcessor.RecoverIfNeededAsync(backupTask, cancellationToken));
            }

            // get directories to backup from include rules and mounted filesystems
            var pathToBackup = Helpers.GetDirectoriesToScan(backupTask.BackupPolicy);

            // The plan holds two sources: Initial serves the first round and deletion handling,
            // and Subsequent serves every later round.
            var dataSourcePlan = await _backupDataSourceFactory.CreateAsync(pathToBackup, cancellationToken);
            // Only the Windows provider gets its shadow-copy drives set up, from the root
            // directories of every path to back up.
            if (_fileSystemProvider is WindowsFilesystemProvider windowsFileSystemProvider)
            {
                windowsFileSystemProvider.VssSetupDrives(pathToBackup.Select(s => s.Directory).ToList());
            }

            // Without full disk access on macOS the error is recorded, but the backup still
            // continues.
            if (OperatingSystem.IsMacOS() && !MacFilesystemProvider.HasFullDiskAccess())
            {
                _taskContext.Logger.Error(nameof(BackupService), nameof(BackupAsync), "Do not have full access to the disk");
                _taskContext.ErrorHandler.SetError("FULL_DISK_ACCESS", ErrorCode.ConfigurationNoFullDiskAccess);
            }

            var excludes = Helpers.ExtractExcludesFromBackupPolicy(backupTask.BackupPolicy);

            // Flattens the include rules of every root into one list. For example, roots with two
            // and three rules give five entries.
            var allIncludes = pathToBackup.Select(s => s.IncludeRules).SelectMany(s => s).ToList();
            
            // Rule-change processing runs before deletions and scanning, using the same flattened
            // includes, the excludes and the root directories.
            if (await _featureManager.IsEnabledAsync(FeatureToggleId.ChangesRuleProcessing))
            {
                await BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(BackupService), nameof(BackupAsync),
                    "Processing rule change",
                    () => _ruleChangedProcessor.ProcessRuleChangeAsync(backupTask, allIncludes, excludes, pathToBackup.Select(s => s.Directory).ToList(), cancellationToken));
            }

            
            // Deletions are handled once, through the Initial source, before any round starts.
            await BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(BackupService), nameof(BackupAsync),
                "processing objects to delete", () => dataSourcePlan.Initial.ProcessDeletedObjectsAsync(allIncludes, excludes, cancellationToken));
            
            // The counter is incremented before the check in the while condition, so rounds 1 to 6
            // can run: after round 5 the test 5 <= 5 still passes, and after round 6 it fails.
            var roundCount = 0;
            do
            {
                roundCount++;
                if (roundCount > 1)
                {
                    _taskContext.Logger.Warning(nameof(BackupService), nameof(BackupAsync),
                        "Found missing parents. Run backup again #{Count}", roundCount);
                }
                
                // Only the first round uses the Initial source; retry rounds scan the narrower
                // path list returned by the missing-parent processor.
                var backupDataSource = roundCount == 1 ? dataSourcePlan.Initial : dataSourcePlan.Subsequent;
                var filesToBackup = backupDataSource.CreateSource(pathToBackup, cancellationToken);
                await RunBackup(backupTask, filesToBackup, excludes, backupDataSource.Description, cancellationToken);
            
                // The missing parents reported during this round are processed before new paths
                // are asked for, so the next round sees their results.
                await _missingParentProcessor.ProcessAsync(backupTask.RootGuid, cancellationToken);
                pathToBackup = _missingParentProcessor.GetNewPathsToBackup(pathToBackup);
            
                // Flows must be reset before another round, because RunBackup has already marked
                // its scan as finished.
                _flows.Reset();
            }
            while (pathToBackup.Count > 0 && roundCount <=5 );
            
            // This sits inside the try block, so the rule modification date is stored only when
            // every round completed without an exception.
            await _taskContext.Database.SetPropertyAsync(PropertyKey.BackupRuleModifiedAt, backupTask.RuleModificationDate, cancellationToken);
        }
        finally
        {
            // Runs even when the backup fails or is cancelled, so a recovery timestamp is always
            // stored while the toggle is on.
            if (await _featureManager.IsEnabledAsync(FeatureToggleId.MetadataRecovery))
            {
                var backupTimeStamp = DateTimeOffset.UtcNow;
                // Not the task's token: after a cancel it would throw here and hide the original
                // exception.
                await _taskContext.Database.SetPropertyAsync(PropertyKey.BackupTimestamp, backupTimeStamp,
                    CancellationToken.None);
                // The same value is also kept on the task context.
                _taskContext.TimeStamp = backupTimeStamp;
            }
        }
    }


    /// <summary>
    /// One root to scan: its directory, whether mounted filesystems below it are included, and the
    /// include rules that apply to it.
    /// </summary>
    internal record DirectoryWithIncludes(string Directory, bool IncludeMountedFilesystems, List<RulePair> IncludeRules);

    /// <summary>
    /// Runs one round as two concurrent tasks: a scan task that filters entries and adds them to
    /// the send channel, and a send task that drains the channel. The directory cache is created
    /// here, so each round starts over from the root guid.
    /// </summary>
    private async Task RunBackup(BackupTask backupTask,
        Source<(FileSystemInfoFascade FileSystemInfo, List<RulePair> IncludeRules), NotUsed> filesToBackup,
        List<RulePair> excludes, string sourceDescription, CancellationToken cancellationToken)
    {
        // The empty-string key stands for the backup root. A directory whose parent joins to ""
        // (for example "/home") resolves straight to RootGuid.
        var directoriesCache = new Dictionary<string, string>
            { { "", backupTask.RootGuid } }; // key is the full path on the os-client, value is the object's guid


        // The task starts running here and is not awaited yet, so scanning overlaps with sending.
        var scanTask = BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(BackupService),
            nameof(BackupAsync), sourceDescription, async () =>
            {
                try
                {
                    // Each stage gets supervision attributes carrying its own name, so a failure
                    // can be traced to the stage it came from.
                    await filesToBackup
                        .WithAttributes(CreateNamedFailSupervisionStrategy(sourceDescription))
                        .Via(_flows.FilterFlow(excludes, cancellationToken))
                        .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "FilterFlow"))
                        .Via(_flows.AddToSendChannelFlow(cancellationToken))
                        .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "AddToSendChannelFlow"))
                        .RunWith(Sink.Ignore<FilteredObject>(), _actor.Materializer());
                }
                finally
                {
                    // trigger the task to infer that no more files will be added to the backup (needed by the flows),
                    // also when the scan fails, so the sending stream ends rather than waiting forever
                    _flows.SetFilesystemScanned();
                    // Signals the send side that the channel gets no more files; without it
                    // GetObjectsToSendAsync would keep waiting.
                    _flows.TrySetNoMoreFiles();
                    _progressProvider.SetFilesystemScanned();
                }
            });


        // Consumes what the scan task adds, and ends after the channel is marked complete and
        // drained.
        var sendToServerTask = BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(BackupService),
            nameof(BackupAsync), "sending files to the server", async () =>
            {
                // Stage order matters: parent directory guids must exist before checksums,
                // metadata and file content are sent, and confirmation comes last.
                await Source
                    .From(() => _flows.GetObjectsToSendAsync(cancellationToken))
                    .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "GetObjectsToSendAsync"))
                    .Via(_flows.ProcessParentDirectoriesFlow(InterruptTaskIfNeeded,
                        current => ProcessParentDirectoriesAsync(directoriesCache, current, cancellationToken)))
                    .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "ProcessParentDirectoriesFlow"))
                    .Via(_flows.CalculateFileChecksumFlow(
                        transferObject => CalculateChecksum(transferObject, backupTask.ChecksumComparison,
                            cancellationToken), cancellationToken))
                    .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "CalculateFileChecksumFlow"))
                    .Via(_flows.SendMetadataFlow(InterruptTaskIfNeeded, cancellationToken))
                    .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "SendMetadataFlow"))
                    .Via(_flows.SendFileFlow(InterruptTaskIfNeeded, cancellationToken))
                    .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "SendFileFlow"))
                    .Via(_flows.ConfirmBackupFlow(cancellationToken))
                    .WithAttributes(CreateNamedFailSupervisionStrategy(flowName: "ConfirmBackupFlow"))
                    .RunWith(Sink.Ignore<TransferObject>(), _actor.Materializer());

                // Logged only when the send pipeline ends normally, with the queue statistics held
                // by Flows.
                _taskContext.Logger.Debug(nameof(BackupService), nameof(BackupAsync),
                    "Finish sending files to the server. Queue stats: {@Queue}",
                    _flows.NoMoreFilesDebugData);
            });


        // Awaiting the first task to finish rethrows its failure at once. A failed scan still sets
        // the scan-complete signals, so the sending pipeline drains and ends on its own.
        // WhenAll then waits for the other task to end.
        await await Task.WhenAny(scanTask, sendToServerTask);
        // Reached only if the first task to finish succeeded; it then waits for the other one and
        // surfaces its failure if it has one.
        await Task.WhenAll(scanTask, sendToServerTask);
    }

    /// <summary>
    /// Handles one batch from the send channel. It makes sure every ancestor directory of each item
    /// has a server guid, creating directories where needed. It returns one result per input in
    /// input order: an empty placeholder for a directory, a TransferObject carrying the parent guid
    /// for a file, or the item with its exception on failure.
    /// </summary>
    private async Task<List<NullObject<TransferObject, FilteredObject>>> ProcessParentDirectoriesAsync(
        Dictionary<string, string> directoriesCache, IEnumerable<FilteredObject> filteredObjects, CancellationToken cancellationToken)
    {
        // For a directory the path is its own full name; for a file it is the containing
        // directory, so both are resolved against the same ancestor chain.
        List<(FilteredObject filteredObject, string path, bool isDirectory)> paths = new();
        foreach (var filteredObject in filteredObjects)
        {
            ArgumentNullException.ThrowIfNull(filteredObject.FileSystemInfo, "filteredObject.FileSystemInfo");
            if (filteredObject.FileSystemInfo.IsDirectory)
            {
                paths.Add((filteredObject, filteredObject.FileSystemInfo.FullName, true));
            }
            else
            {
                var directoryName = Path.GetDirectoryName(filteredObject.FileSystemInfo.FullName)
                                    ?? throw new InvalidOperationException($"Can't get directory name' for file '{filteredObject.FileSystemInfo.FullName}'");
                paths.Add((filteredObject, directoryName, false));
            }
        }

        // On Windows, trailing separators are stripped (for example "C:\" becomes "C:"), so
        // splitting and joining below give the same keys for root and non-root paths.
        if (OperatingSystem.IsWindows())
        {
            for (var index = 0; index < paths.Count; index++)
            {
                var item = paths[index];
                if (item.path.EndsWith(Path.DirectorySeparatorChar))
                {
                    item.path = item.path.TrimEnd(Path.DirectorySeparatorChar);
                    paths[index] = item;
                }
            }
        }
        
        // Directories are queued here and sent in batches, so siblings under one parent go out in
        // a single server call.
        List<(string Path, string ParentGuid)> pathsToCreate = new();
        string? parentPath = null;
        var results = new List<NullObject<TransferObject, FilteredObject>>();
        foreach (var item in paths)
        {
            ArgumentNullException.ThrowIfNull(item.filteredObject.FileSystemInfo, "item.FilteredObject.FileSystemInfo");
            
            try
            {
                // Empty parts are dropped, so a leading separator disappears. For directory
                // "/home/user/docs" the parts are home, user, docs, and the parent joins to
                // "home/user"; for a file in "/home/user" the whole path joins to "home/user".
                var itemPathParts = item.path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                var itemParentPath = item.isDirectory
                    ? string.Join(Path.DirectorySeparatorChar, itemPathParts.Take(itemPathParts.Length - 1))
                    : string.Join(Path.DirectorySeparatorChar, itemPathParts.Take(itemPathParts.Length));

                if (!directoriesCache.ContainsKey(itemParentPath))
                {
                    var subsetParents = itemParentPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.None);
                    var currentPath = string.Empty;
                    foreach (var subParent in subsetParents)
                    {
                        // Path.Combine restarts at a rooted segment. For parent "home/user" the
                        // loop builds "/home", then Combine("/", "/home", "user") gives
                        // "/home/user", so each ancestor is visited from the root downward.
                        currentPath = Path.Combine($"{Path.DirectorySeparatorChar}", currentPath, subParent)
                            .TrimEnd(Path.DirectorySeparatorChar);
                        if (!directoriesCache.ContainsKey(currentPath))
                        {
                            // An ancestor is first looked up in the local database; only if it is
                            // still not cached is it created on the server under the guid of its
                            // nearest cached ancestor.
                            await UpdateDirectoryCacheAsync(currentPath, directoriesCache, cancellationToken);
                            if (!directoriesCache.TryGetValue(currentPath, out _))
                            {
                                var parentGuid = Helpers.GetParentProtectedObjectGuid(currentPath, directoriesCache);
                                await CreateDirectoriesAsync(new List<string>(1) { currentPath },
                                    parentGuid, directoriesCache, cancellationToken);
                            }
                        }
                    }
                }

                // Only directories being added or updated are queued for creation; other actions
                // need no server call for the directory itself.
                if (item.isDirectory && item.filteredObject is { BackupAction: BackupAction.Add or BackupAction.Update })
                {
                    var parentGuid = Helpers.GetParentProtectedObjectGuid(item.path, directoriesCache);
                    pathsToCreate.Add((item.path, parentGuid));
                }

                // The queue is flushed whenever the parent changes. The first item always triggers
                // this because parentPath starts as null, and the flushed batch includes a
                // directory queued just above.
                if (itemParentPath != parentPath)
                {
                    try
                    {
                        await ProcessBatch(pathsToCreate);
                    }
                    catch (Exception ex)
                    {
                        // A batch failure is charged to the current item's path.
                        // InterruptTaskIfNeeded may throw here, which the outer catch then records
                        // for this item.
                        var errorCode = _taskContext.ErrorHandler.SetError(item.filteredObject.FileSystemInfo.FullName, ex);
                        InterruptTaskIfNeeded(errorCode, ex);
                        _taskContext.Logger.Error(nameof(BackupService), nameof(ProcessParentDirectoriesAsync), ex, "Processing last batch error when changing directory");
                    }

                    pathsToCreate.Clear();
                    parentPath = itemParentPath;
                }

                // Directories yield an empty placeholder, so the result list stays aligned with
                // the input order.
                if (item.isDirectory)
                {
                    results.Add(new NullObject<TransferObject, FilteredObject>(null));
                    continue;
                }
                
                // A file that vanished since scanning is reported per item through the catch below
                // instead of being sent.
                if (!_fileSystemProvider.IsFileExists(item.filteredObject.FileSystemInfo.FullName))
                {
                    throw new ObjectRemovedException(item.filteredObject.FileSystemInfo.FullName);
                }
                
                // The guid of the file's directory, taken from the cache filled above.
                var guid = Helpers.GetParentProtectedObjectGuid(item.filteredObject.FileSystemInfo.FullName, directoriesCache);
                results.Add(new NullObject<TransferObject, FilteredObject>(new TransferObject(item.filteredObject.BackupAction,
                    item.filteredObject.FileSystemInfo, item.filteredObject.Attributes, guid, item.filteredObject.ShouldRetry,
                    item.filteredObject.RetryCount)));
            }
            catch (Exception ex)
            {
                // Each failure is recorded against its own item, and the loop moves on to the next
                // one unless the error code interrupts the task.
                var errorCode = _taskContext.ErrorHandler.SetError(item.filteredObject.FileSystemInfo.FullName, ex);
                InterruptTaskIfNeeded(errorCode, ex);
                _taskContext.Logger.Error(nameof(BackupService), nameof(ProcessParentDirectoriesAsync), ex);
                results.Add(new NullObject<TransferObject, FilteredObject>(item.filteredObject, ex));
                // Only a failed directory's own entry is dropped; the directories queued for other
                // items are still created with their group.
                if (item.isDirectory)
                    pathsToCreate.RemoveAll(p => p.Path == item.path);
            }
        }

        // Flushes whatever is still queued after the last item.
        await ProcessBatch(pathsToCreate);

        return results;

        // Groups queued paths by parent guid, making one CreateDirectoriesAsync call per parent.
        async Task ProcessBatch(List<(string Path, string ParentGuid)> itemsToCreate)
        {
            var values = itemsToCreate.GroupBy(x => x.ParentGuid)
                .ToDictionary(g => g.Key, g => g.Select(i => i.Path).ToList());
            foreach (var directories in values)
            {
                await CreateDirectoriesAsync(directories.Value,
                    directories.Key, directoriesCache, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Reads local details for each path, sends them to the server in one call, then matches each
    /// reply to its directory by name and parent guid. Matched directories are confirmed in the
    /// local database and their guids stored in the cache.
    /// </summary>
    private async Task CreateDirectoriesAsync(List<string> paths, string parentGuid, Dictionary<string, string> directoriesCache, CancellationToken cancellationToken)
    {
        var directories = new List<(string Path, string Name, string? ParentGuid, string? FilesystemAttributes, DateTime LastWriteTimeUtc)>();
        foreach (var path in paths)
        {
            // Windows paths get a trailing separator, so a bare drive such as "C:" is read as its
            // root. Unix paths lose trailing separators, except "/" itself.
            var directoryPath = System.OperatingSystem.IsWindows()
                ? path.EndsWith(Path.DirectorySeparatorChar) ? path : $"{path}{Path.DirectorySeparatorChar}"
                : path == "/"
                    ? path
                    : path.TrimEnd(Path.DirectorySeparatorChar);

            try
            {

                // A directory removed since scanning is skipped with a warning and is left out of
                // the server call.
                var directoryInfo = _fileSystemProvider.GetDirectoryInfo(directoryPath);
                var directoryName = directoryInfo.Name.TrimEnd(Path.DirectorySeparatorChar);
                var attributes = _fileSystemProvider.GetFilesystemAttributes(directoryInfo)?.GetMetadata();
                directories.Add((path, directoryName, parentGuid, attributes, directoryInfo.LastWriteTimeUtc));
            }
            catch (DirectoryNotFoundException)
            {
                _taskContext.Logger.Warning(nameof(BackupService), nameof(CreateDirectoriesAsync),
                    "Directory is removed during backup: '{Directory}'", path);
            }
        }

        var createdDirectories =
            directories.Select(s => (s.Name, s.ParentGuid, s.FilesystemAttributes, s.LastWriteTimeUtc)).ToList();
        // Only name, parent guid, attributes and write time are sent; the full path stays local
        // for matching and caching.
        var metadataGuids = await _serverService.SendDirectoriesAsync(createdDirectories, cancellationToken);
        foreach (var item in directories)
        {
            // When no reply matches, LastOrDefault returns the default tuple with every field
            // null, which the next check treats as a missing response.
            var metadata = metadataGuids.LastOrDefault(s => s.Path == item.Name && s.ParentGuid == item.ParentGuid);

            if (metadata is { Path: null, ParentGuid: null, ProtectedObjectGuid: null, Error: null })
            {
                throw new InvalidOperationException($"Missing response for object '{item.Path}'");
            }
                    
            if (metadata.Error != null)
            {
                _taskContext.Logger.Error(nameof(BackupService), nameof(CreateDirectoriesAsync), 
                    "Fail send directory for folder '{FolderPath}', Error: '{Error}'", item.Path, metadata.Error);
                if (metadata.Error == MetadataError.ObjectNotFound)
                {
                    _missingParentProcessor.SetMissingDirectory(metadata.ParentGuid);
                }
                return;
            }

            // A reply without an error must carry a guid, since that guid becomes the cache value
            // for this path.
            if (metadata.ProtectedObjectGuid == null)
            {
                throw new InvalidOperationException("Missing ProtectedObjectGuid");
            }

            // The local database is updated before the cache, so the next database lookup of this
            // path returns the same guid.
            await _taskContext.Database.ConfirmDirectoryServerBackupAsync(item.Path, metadata.ProtectedObjectGuid,
                item.LastWriteTimeUtc,
                item.FilesystemAttributes, cancellationToken);
            // An existing entry is overwritten, so the newest server guid wins for a path that was
            // already cached.
            if (directoriesCache.TryAdd(item.Path, metadata.ProtectedObjectGuid))
            {
                _taskContext.Logger.Verbose(nameof(BackupService), nameof(ProcessParentDirectoriesAsync),
                    "Add folder '{folder}' to cache", item.Path);
            }
            else
            {
                directoriesCache[item.Path] = metadata.ProtectedObjectGuid;
                _taskContext.Logger.Verbose(nameof(BackupService), nameof(ProcessParentDirectoriesAsync),
                    "Update folder '{folder}' in cache", item.Path);
            }
        }
    }

    /// <summary>
    /// Adds a path to the cache only if the local database already knows it; when it is unknown the
    /// cache is left unchanged for the caller to create it. Callers check the key first, since Add
    /// throws on a duplicate.
    /// </summary>
    private async Task UpdateDirectoryCacheAsync(string currentPath, Dictionary<string, string> directoriesCache, CancellationToken cancellationToken)
    {
        var directory = await _taskContext.Database.GetDirectoryInformationAsync(currentPath, cancellationToken);
        if (directory != null)
        {
            if (directory.ProtectedObjectGuid == null)
            {
                throw new ArgumentNullException(directory.ProtectedObjectGuid,
                    $"Field {nameof(BackupDirectory.ProtectedObjectGuid)} is not set for object with path '{currentPath}'");
            }

            directoriesCache.Add(currentPath, directory.ProtectedObjectGuid);
            _taskContext.Logger.Debug(nameof(BackupService), nameof(ProcessParentDirectoriesAsync),
                "Add folder '{folder}' to cache", currentPath);
        }
    }

    /// <summary>
    /// With checksum comparison off, the object keeps no checksum and the method returns at once.
    /// Otherwise the hash is computed and stored on the transfer object for the later stages.
    /// </summary>
    private async Task CalculateChecksum(TransferObject transferObject, bool checksumComparison,
        CancellationToken cancellationToken)
    {
        if (!checksumComparison)
        {
            return;
        }

        try
        {
            string hash;
            // Links are hashed from an empty in-memory stream, so the linked file's content is
            // never read here.
            if (transferObject.FileInfo.IsLink())
            {
                await using var fileStream = new MemoryStream();
                hash = await _checksumCalculator.CalculateAsync(fileStream, cancellationToken);
            }
            else
            {
                await using var fileStream = new WatchableFileStream(_fileSystemProvider, transferObject.FileInfo);
                hash = await _checksumCalculator.CalculateAsync(fileStream, cancellationToken);
            }
            transferObject.Checksum = hash;
        }
        catch (IOException ex) when (ex.HResult is -2147024863 or -2146233088 or 35)
        {
            // Only IOExceptions with the listed HResult values reach this point and are reported
            // as a changed file; any other IOException passes through unchanged.
            throw new FileChangedException(transferObject.FileInfo.FullName);
        }
        catch (FileNotFoundException)
        {
            // A file deleted between scan and hashing is reported as removed instead.
            throw new ObjectRemovedException(transferObject.FileInfo.FullName);
        }
    }

    /// <summary>
    /// Only the five listed codes stop the whole task by throwing; every other code returns, so the
    /// failure stays limited to its item.
    /// </summary>
    private void InterruptTaskIfNeeded(ErrorCode errorCode, Exception exception)
    {
        switch (errorCode)
        {
            case ErrorCode.SystemServerUnavailable:
            case ErrorCode.SystemNoSpace:
            case ErrorCode.ServerTaskNotFound:
            case ErrorCode.ServerTaskNotRunning:
            case ErrorCode.ServerNoSpaceOnStagging:
                throw new InterruptTaskException(errorCode, exception);
        }
    }

    /// <summary>
    /// Builds the attributes with this class and RunBackup as the logging context, plus the given
    /// stage name.
    /// </summary>
    private Attributes CreateNamedFailSupervisionStrategy(string flowName)
    {
        return _taskContext.Logger.CreateNamedFailSupervisionStrategy(nameof(BackupService), nameof(RunBackup), flowName);
    }
}
